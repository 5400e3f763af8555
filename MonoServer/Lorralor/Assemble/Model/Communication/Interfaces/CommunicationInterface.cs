/*
 * Holds the configuration of one bus connection: an id, a name, a type and a byte-keyed settings
 * dictionary. The typed getters return a default when a setting is missing or null. The class
 * collects the ports of the schema's function-block tree whose module com port points back at this
 * interface id, and derives the StartConnect setting from their enable flags. The three Execute
 * methods are the bodies run by the polling threads; each first checks that the schema is running,
 * then polls its port list and reports exceptions as polling errors instead of throwing. Serialize
 * and DeSerialize share a versioned layout, where the write version decides whether the active
 * flag is written and the read version decides whether timeout defaults are added and the flag is
 * read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
	public partial class CommunicationInterface : ISerializeMfc, IDisposable
	{
        #region fields

        /// <summary>
        /// Renamed by the ID setter and taken by Dispose. Start, Stop and the polling loops lock
        /// _lock instead, which is a separate instance created with the same name.
        /// </summary>
        public TraceLockObject LockObject;
        private static TraceLockObject _staticLockObject = new TraceLockObject("CommunicationInterface");
        private TraceLockObject _lockObject;
        /// <summary>
        /// Refers to the same instance as _lockObject (set in the constructor) and serialises
        /// Start, Stop and every poll cycle of both threads.
        /// </summary>
        private TraceLockObject _lock;
        private Thread _inputThread;
        private Thread _fastInputThread;
        /// <summary>
        /// Counts consecutive normal-poll cycles that ran longer than RepeatMS; a cycle that fits
        /// resets it to 0.
        /// </summary>
        private int _overload;
        /// <summary>
        /// Shared by ExecuteInputsComplex and ExecuteInputsSimple; on every 61st call it is reset
        /// and a "still polling" line is logged.
        /// </summary>
        private int _pollCounter;
        private System.Threading.Timer _hartBeatTimer; //Hartbeat des normalen PollingThreads, um Blockieraden zu erkennen
		private System.Threading.Timer _hartBeatTimerFast; //Hartbeat des schnellen PollingThreads, um Blockieraden zu erkennen
		/// <summary>
		/// UTC ticks taken right after the normal loop acquires _lock. CheckInputResult measures
		/// how long the current cycle has run from this value.
		/// </summary>
		private long _commandExecTime; //Hartbeat des normalen PollingThreads, um Blockieraden zu erkennen
		/// <summary>
		/// Same as _commandExecTime, but for the fast loop and CheckInputResultFast.
		/// </summary>
		private long _commandFastExecTime; //Hartbeat des schnellen PollingThreads, um Blockieraden zu erkennen
		/// <summary>
		/// UTC ticks before which ExecuteInputsComplex skips output checks. Start sets it to now
		/// plus 600,000,000 ticks, which is 60 s at 100 ns per tick.
		/// </summary>
		private long _nextResetTimer;
		private List<BasicPortBaseMfc> _ports;
		/// <summary>
		/// Makes Initialize collect ports only once until Stop clears this flag.
		/// </summary>
		private bool _instanceIsInitializedByStart;
		private bool _isRunning;
		private TimedCommandItem _inputCommand;
		private TimedCommandItem _fastInputCommand;
		private bool _useTestConnection;
		private CommunicationInterfaceTypes _type;
		/// <summary>
		/// Latch used by GetComPort so that the "missing" and "exists again" trace messages are
		/// sent only when the state changes.
		/// </summary>
		private bool _nocomPortError;
		/// <summary>
		/// Keys are InterfaceSettingIndex values cast to byte. Values can be any object when set in
		/// memory, but after DeSerialize they are all strings, which the typed getters convert with
		/// Convert.
		/// </summary>
		private Dictionary<byte, object> _settingsDictionary = new Dictionary<byte, object>();
		private string _name;
		private ushort _ID;
		private SchemaMfc _schema;
		public PortBaseMfcList FastInputPorts; //Für die Kommunikationsschnittstellen
		public PortBaseMfcList InputPorts;//Für die Kommunikationsschnittstellen
		public PortBaseMfcList OutputPorts;//Für die Kommunikationsschnittstellen

		#endregion

        /// <summary>
        /// Takes its id from schema.NextInterfaceId, or 1 when there is no schema; this constructor
        /// reads that counter but does not advance it.
        /// </summary>
        public CommunicationInterface(SchemaMfc schema) : this(schema, schema == null ? (ushort) 1 : schema.NextInterfaceId)
        {
        }

        /// <summary>
        /// Is empty unless IDFromFileSystem is true. In that case a positive IDFromFileSystemID is
        /// used, for example "7"; a missing or non-positive one makes GetIntSetting return
        /// int.MinValue or a value of 0 or less, so the interface ID is returned instead.
        /// </summary>
        public string FileId
        {
            get
            {
                if (GetBoolSetting(InterfaceSettingIndex.IDFromFileSystem))
                {
                    int i = GetIntSetting(InterfaceSettingIndex.IDFromFileSystemID);
                    if (i > 0)
                    {
                        return i.ToString();
                    }
                    return ID.ToString();
                }

                return "";
            }
        }

		private bool _isActive = true;
		public bool IsActive
		{
			get { return _isActive; }
			set { _isActive = value; }
		}

        private bool _instanceIsLockedByProzessAbbild;
        /// <summary>
        /// Set to true by the Type setter for three types; after construction nothing shown sets it
        /// back to false.
        /// </summary>
        public bool ProzessAbbildLock
        {
            get { return _instanceIsLockedByProzessAbbild; }
        }

        private void SetInstanceIsLockedByProzessAbbild(bool b)
        {
            _instanceIsLockedByProzessAbbild = b;
        }

        private bool _wasCheckedAllOutputPortsAtOnce;
        /// <summary>
        /// Set by the Type setter. It makes ExecuteInputsComplex check all output ports in one call
        /// instead of one port per call.
        /// </summary>
        public bool CheckAllOutputPortsAtOnce
        {
            get { return _wasCheckedAllOutputPortsAtOnce; }
        }

        private void SetIsCheckedAllOutputsAtOnce(bool b)
        {
            _wasCheckedAllOutputPortsAtOnce = b;
        }

        private bool _checkAllOutputsOncePerMinute;
        /// <summary>
        /// Turned on only as a side effect of GetConnectionSettingIndex for many types. It makes
        /// ExecuteInputsComplex advance _nextResetTimer by a minute after a finished check.
        /// </summary>
        public bool CheckAllOutputsOncePerMinute
        {
            get { return _checkAllOutputsOncePerMinute; }
        }

        private void SetCheckAllOutputsOncePerMinute(bool b)
        {
            _checkAllOutputsOncePerMinute = b;
        }

        public List<BasicPortBaseMfc> Ports
        {
            get { return _ports; }
            set { _ports = value; }
        }

        /// <summary>
        /// Walks the function-block tree depth first and adds each port whose module's com port has
        /// a ConnectInfo id equal to this id. Nothing checks for duplicates, so callers clear Ports
        /// first. The catch means an exception stops only the block where it was raised, including
        /// that block's remaining children; the parent's loop goes on.
        /// </summary>
        private void AddPorts(FunctionBlockMfc fb)
        {
            try
            {
                foreach (BasicPortBaseMfc port in fb.PortListMfc.Values.OfType<BasicPortBaseMfc>())
                {
                    if ((port != null) &&
                        (port.Modul != null) &&
                        (port.Modul.ComPort != null) &&
                        (port.Modul.ComPort.ConnectInfo != null) &&
                        port.Modul.ComPort.ConnectInfo.ID == this.ID)
                    {
                        Ports.Add(port);
                    }
                }

                foreach (FunctionBlockMfc fbI in fb.FunctionBlockList.Values)
                {
                    AddPorts(fbI);
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Rebuilds Ports from the schema root and stores HasActivePorts() as a boolean under
        /// StartConnect. If anything throws, for example with no schema, the exception is
        /// swallowed, Ports stays cleared and StartConnect keeps its previous value.
        /// </summary>
        public void SetStartConnectBehavior()
        {
            try
            {
                if (Ports == null)
                {
                    Ports = new List<BasicPortBaseMfc>();
                }

                _ports.Clear();
                AddPorts(Schema.FunctionBlock);
                this.AddOrUpdateSetting(InterfaceSettingIndex.StartConnect, HasActivePorts());
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Returns true at the first port whose FreigabeEuI is set and whose function block has
        /// FreigabeInt set or FreigabeIntDisableEA cleared. Example: FreigabeEuI true, FreigabeInt
        /// false and FreigabeIntDisableEA true is not active. An empty list logs zero counts and
        /// returns false.
        /// </summary>
        public bool HasActivePorts()
        {
            int disabled = 0;
            int disabledEA = 0;
            int disabledInt= 0;
            foreach (BasicPortBaseMfc port in Ports)
            {
                if ((port != null) &&
                    port.FreigabeEuI &&
                    (port.FunctionBlock.FreigabeInt || !port.FunctionBlock.FreigabeIntDisableEA))
                {
                    return true;
                }

                // These counters only feed the debug line below, and one port can add to more than
                // one of them.
                if (!port.FreigabeEuI)
                {
                    disabled++;
                }
                if (!port.FunctionBlock.FreigabeInt)
                {
                    disabledInt++;
                }

                if (port.FunctionBlock.FreigabeIntDisableEA)
                {
                    disabledEA++;
                }
            }
            LogMfc.Debug(DateTime.Now.ToString() + " - " + DetailName + " keine konfigurierten Ports? Anzahl freigebenenPorts=" + this.Ports.Count.ToString() + ", davon disabled: " + disabled.ToString() + ", disabledInt: " + disabledInt.ToString() + ", disabledInt_EA: " + disabledEA.ToString());
            return false;
        }
        
		/// <summary>
		/// Type is not set here, so no timed commands exist until Type is assigned; Start then has
		/// no threads to create.
		/// </summary>
		public CommunicationInterface(SchemaMfc schema, ushort id)
		{
            _lockObject = new TraceLockObject("CommunicationInterface_" + id.ToString());
            LockObject = new TraceLockObject("CommunicationInterface_" + id.ToString());
            _lock = _lockObject;
			SetInstanceIsLockedByProzessAbbild(false);
			_schema = schema;
			ID = id;
			FastInputPorts = new PortBaseMfcList();
			InputPorts = new PortBaseMfcList();
			OutputPorts = new PortBaseMfcList();
			SetIsCheckedAllOutputsAtOnce(false);
            SetCheckAllOutputsOncePerMinute(false);
			// A due time and period of -1 create both watchdog timers disarmed. Only the polling
			// loops arm them, each for a single 40 s shot.
			_hartBeatTimer = new System.Threading.Timer(CheckInputResult, this, -1, -1);
			_hartBeatTimerFast = new System.Threading.Timer(CheckInputResultFast, this, -1, -1);
		}

		public Dictionary<byte, Object> Settings
		{
			get { return _settingsDictionary; }
		}

		public ushort ID
		{
			get { return _ID; }
			// Renames only LockObject, not _lockObject. DeSerialize writes _ID directly and
			// bypasses this setter.
			set
			{
				_ID = value;
                LockObject.Name = "CommunicationInterface_" + _ID;
            }
		}

		public SchemaMfc Schema
		{
			get { return _schema; }
		}
		public string Name
		{
			get { return _name; }
			// Renames the existing timed commands. Thread names are copied from the command names
			// only when Start creates the threads, so threads already running keep their old
			// names.
			set
			{
				_name = value;
				if (_inputCommand != null)
				{
					_inputCommand.Name = "Polling Eingaenge:" + DetailName;
				}
				if (_fastInputCommand != null)
				{
					_fastInputCommand.Name = "Polling Eingaenge Schnell:" + DetailName;
				}
			}
		}

		/// <summary>
		/// Shows the first value in the dictionary's enumeration in brackets, and for ModbusIP it
		/// also shows IDFromFileSystemID when that key exists. Example: ID 3, Name "Modbus-TCP/IP",
		/// first value x and file id 5 give "3 - Modbus-TCP/IP [x ID=5]".
		/// </summary>
		public string DetailName
		{
			get
			{
				if (Settings.Count > 0)
				{
					if (Type == CommunicationInterfaceTypes.ModbusIP)
					{
						if (Settings.ContainsKey((byte) InterfaceSettingIndex.IDFromFileSystemID))
						{
							return string.Format("{0} - {1} [{2} ID={3}]", this.ID, this.Name, Settings.Values.FirstOrDefault(), Settings[(byte) InterfaceSettingIndex.IDFromFileSystemID]);
						}
						return string.Format("{0} - {1} [{2}]", this.ID, this.Name, Settings.Values.FirstOrDefault());
					}
					return string.Format("{0} - {1} [{2}]", this.ID, this.Name, Settings.Values.FirstOrDefault());
				}
				return string.Format("{0} - {1}", this.ID, this.Name);
			}
		}

		/// <summary>
		/// Overwrites any existing value for the key and stores the object as given, without
		/// converting it.
		/// </summary>
		public void AddOrUpdateSetting(InterfaceSettingIndex index, Object value)
        {
            Settings[(byte)index] = value;
        }

		/// <summary>
		/// In test-connection mode it reads the TestConnection slot instead of COM, and instead of
		/// ID (except for EnoceanESP3) and IP (except for OpcUa). A missing or null value gives an
		/// empty string. A COM value gets a prefix, so a stored 2 comes back as "COM-2".
		/// </summary>
		public string GetStringSetting(InterfaceSettingIndex index)
		{
			if (UseTestConnection)
			{
                if ((index == InterfaceSettingIndex.COM)
                    || (index == InterfaceSettingIndex.ID && Type != CommunicationInterfaceTypes.EnoceanESP3)
                    || (index == InterfaceSettingIndex.IP && Type != CommunicationInterfaceTypes.OpcUa)
                    )
                {
                    index = InterfaceSettingIndex.TestConnection;
                }

                if (!this.Settings.ContainsKey((byte)index))
				{
					return string.Empty;
				}

				Object value = this.Settings[(byte)index];

				if (value == null)
				{
					return string.Empty;
				}

				if (index == InterfaceSettingIndex.COM)
				{
					value = "COM-" + value;
				}

				return value.ToString();
			}
			else
			{
				if (!Settings.ContainsKey((byte)index))
				{
					return string.Empty;
				}

				Object value = this.Settings[(byte)index];

				if (value == null)
				{
					return string.Empty;
				}

				if (index == InterfaceSettingIndex.COM)
				{
					value = "COM-" + value;
				}

				return value.ToString();
			}
		}

		/// <summary>
		/// Returns missing, which is int.MinValue by default, when the key is absent or its value
		/// is null; CheckSettings relies on that value. A stored string such as "250" converts to
		/// 250, while a non-numeric string throws FormatException to the caller.
		/// </summary>
		public int GetIntSetting(InterfaceSettingIndex index, int missing = int.MinValue)
		{
			if (!Settings.ContainsKey((byte)index))
			{
				return missing;
			}

			Object value = this.Settings[(byte)index];

			if (value == null)
			{
				return missing;
			}

			return Convert.ToInt32(value);
		}

		/// <summary>
		/// Absent or null gives false. Serialize writes a bool as "True" or "False", and
		/// Convert.ToBoolean reads those strings back after loading.
		/// </summary>
		public bool GetBoolSetting(InterfaceSettingIndex index)
		{
			if (!Settings.ContainsKey((byte)index))
			{
				return false;
			}

			Object value = this.Settings[(byte)index];

			if (value == null)
			{
				return false;
			}

			return Convert.ToBoolean(value);
		}

		/// <summary>
		/// Polls the input ports, then the output ports once the time in _nextResetTimer has
		/// passed, and lights the green LED while it works. The running check is repeated inside
		/// the try, and it returns OK on every path so that the loop keeps going.
		/// </summary>
		public ResultInfo ExecuteInputsComplex(object argument)
		{
			if (!CanRunThreadCommand())
			{
				return ResultInfo.OK;
			}

			try
			{
				if (!CanRunThreadCommand())
				{
					return ResultInfo.OK;
				}

				LED.ActivateGreen();
				if (InputPorts != null && InputPorts.Count > 0)
				{
					InputPorts.ExecuteInputComplex();
				}
				if (OutputPorts != null && OutputPorts.Count > 0)
				{
					// Example: Start at T sets T+60 s, so no output checks run before that. Once
					// checking is reset and CheckAllOutputsOncePerMinute is on, the next limit
					// becomes T+120 s, counted from the old limit and not from now. With the flag
					// off the limit stays in the past, so outputs are checked on every call.
					if ((DateTime.UtcNow.Ticks) > _nextResetTimer)
					{
						bool reset = true;
						if (CheckAllOutputPortsAtOnce)
						{
							OutputPorts.CheckAllOutputPorts();
						}
						else
						{
							// In one-port-per-call mode, the list's return value decides whether
							// the minute limit may move on.
							reset = OutputPorts.CheckNextOutputPort();
						}
                        if (reset && CheckAllOutputsOncePerMinute)
                        {
                            _nextResetTimer += 600000000;
                        }
					}
				}

                _pollCounter++;
                // With the usual 1000 ms repeat this logs about once a minute.
                if (_pollCounter > 60)
                {
                    _pollCounter = 0;
                    LogMfc.Debug(DateTime.Now.ToString() + " - " + DetailName + " still polling...");
                }
				LED.DeactivateGreen();
			}
			catch (Exception ex)
			{
				MsgMfc.SendMessage(Schema, SystemMessageId.PollingError, ex);
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Same pattern as ExecuteInputsComplex, but it only polls inputs: it does no output checks
		/// and does not use the LED.
		/// </summary>
		public ResultInfo ExecuteInputsSimple(object argument)
		{
			if (!CanRunThreadCommand())
			{
				return ResultInfo.OK;
			}

			try
			{
				if (!CanRunThreadCommand())
				{
					return ResultInfo.OK;
				}

				if (InputPorts != null && InputPorts.Count > 0)
				{
					InputPorts.ExecuteInputSimple();
				}

				_pollCounter++;
				if (_pollCounter > 60)
				{
					_pollCounter = 0;
					LogMfc.Debug(DateTime.Now.ToString() + " - " + DetailName + " still polling...");
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendMessage(Schema, SystemMessageId.PollingError, ex);
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Polls only FastInputPorts and does not touch the poll counter.
		/// </summary>
		public ResultInfo ExecuteInputsFast(object argument)
		{
			if (!CanRunThreadCommand())
			{
				return ResultInfo.OK;
			}

			try
			{
				if (!CanRunThreadCommand())
				{
					return ResultInfo.OK;
				}

				if (FastInputPorts != null && FastInputPorts.Count > 0)
				{
					FastInputPorts.ExecuteInputFast();
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendMessage(Schema, SystemMessageId.PollingError, ex);
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Without a schema nothing is polled; otherwise polling follows the schema's IsRunning
		/// state.
		/// </summary>
		private bool CanRunThreadCommand()
		{
			if (_schema == null)
			{
				return false;
			}
			return _schema.IsRunning;
		}

		/// <summary>
		/// The layout is: version byte, ushort id, type byte, name, count, then a key byte and a
		/// string for each setting, with null written as an empty string. Values are written with
		/// ToString, so all types become strings when the data is loaded again.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.Write(serializer.SerializeByte(_serializerCompatibilityVersion));
			stream.Write(serializer.SerializeUshort(_ID));
			stream.Write(serializer.SerializeByte((byte) Type));
            stream.Write(serializer.SerializeString(Name));
			stream.Write(serializer.SerializeCount((ushort) Settings.Count));
			foreach (KeyValuePair<byte, object> keyValuePair in Settings)
			{
				byte index = keyValuePair.Key;
				string value;
				object obj = keyValuePair.Value;
				if (obj == null)
				{
					value = string.Empty;
				}
				else
				{
					value = obj.ToString();
				}
				stream.Write(serializer.SerializeByte(index));
				stream.Write(serializer.SerializeString(value));
			}

            // The active flag is only written for compatibility version 3, the version that
            // DeSerialize checks before reading it.
            if (_serializerCompatibilityVersion > 2)
            {
                stream.Write(serializer.SerializeBool(_isActive));
            }
		}

		/// <summary>
		/// Reads fields in the order Serialize wrote them. Assigning Type runs its setter, which
		/// builds the timed commands and may set a default Name, before the stored Name replaces
		/// it. Settings is replaced, and a duplicate key in the stream makes Add throw.
		/// </summary>
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{

			byte VersionOfStreamData = (byte)stream.ReadByte();
			//Deserialize Index
			_ID = serializer.DeSerializeUshort(stream);
			Type = (CommunicationInterfaceTypes)(byte)stream.ReadByte();
			Name = serializer.DeSerializeString(stream);
			//Deserialize Dictionary
			ushort settingsCount = (ushort)serializer.DeSerializeCount(stream);
			this._settingsDictionary = new Dictionary<byte, object>();
			for (ushort i = 0; i < settingsCount; i++)
			{
				byte index = (byte)stream.ReadByte();
				string value = serializer.DeSerializeString(stream);
				Settings.Add(index, value);
			}
            if (_schema != null)
            {

                // Keeps later ids unique; for example, a loaded id 7 with NextInterfaceId 5 raises
                // NextInterfaceId to 8.
                if (_ID >= _schema.NextInterfaceId)
                {
                    _schema.NextInterfaceId = (ushort)(_ID + 1);
                }
            }
            // Runs after the type and settings are loaded, because CheckSettings depends on both.
            if (VersionOfStreamData > 1)
            {
                CheckSettings();
            }
            // Streams of version 1 or 2 carry no flag, so IsActive keeps its current value, which
            // is true for a new instance.
            if (VersionOfStreamData > 2)
            {
                IsActive = serializer.DeSerializeBool(stream);
            }
        }

        /// <summary>
        /// Adds default timeouts only where none are stored: 1000 ms for BACnet and 250 ms for the
        /// listed Modbus, Oblerio and MBus types.
        /// </summary>
        private void CheckSettings()
        {
            if(Type == CommunicationInterfaceTypes.BacnetIP)
            {
                if (GetIntSetting(InterfaceSettingIndex.ReceiveTimeout) == int.MinValue)
                {
                    AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 1000);
                }
                if (GetIntSetting(InterfaceSettingIndex.SendTimeout) == int.MinValue)
                {
                    AddOrUpdateSetting(InterfaceSettingIndex.SendTimeout, 1000);
                }
            }
            if ((Type == CommunicationInterfaceTypes.Oblerio)
                || (Type == CommunicationInterfaceTypes.OblerioModbus)
                || (Type == CommunicationInterfaceTypes.PhoenixModbus)
                || (Type == CommunicationInterfaceTypes.ModbusIP)
                || (Type == CommunicationInterfaceTypes.ModbusRTU)
                || (Type == CommunicationInterfaceTypes.MBus)
                )
            {
                if (GetIntSetting(InterfaceSettingIndex.ReceiveTimeout) == int.MinValue)
                {
                    AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 250);
                }
                if (GetIntSetting(InterfaceSettingIndex.SendTimeout) == int.MinValue)
                {
                    AddOrUpdateSetting(InterfaceSettingIndex.SendTimeout, 250);
                }
            }
        }

        /// <summary>
        /// Defaults to 3. SetSerializeCompatiblity lowers it to 1 or 2 for the older formats so
        /// that Serialize leaves out the active flag; unknown versions use 3.
        /// </summary>
        private byte _serializerCompatibilityVersion = 3;
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            switch (version)
            {
                case SerializeVersion.V312:
                case SerializeVersion.V32x:
                    _serializerCompatibilityVersion = 1;
                    break;
                case SerializeVersion.V33x:
                case SerializeVersion.V400:
                    _serializerCompatibilityVersion = 2;
                    break;
                case SerializeVersion.V410:
                    _serializerCompatibilityVersion = 3;
                    break;
                default:
                    _serializerCompatibilityVersion = 3;
                    break;
            }
        }


        #region DisposeSupport
        /// <summary>
        /// Disposes the three port lists while holding LockObject, entered together with the schema
        /// through Enter2. It does not touch the polling threads or the watchdog timers.
        /// </summary>
        public void Dispose()
        {
            MonitorExt.Enter2(LockObject, Schema);
            try
            {
                FastInputPorts.Dispose();
                InputPorts.Dispose();
                OutputPorts.Dispose();
            }
            finally
            {
                MonitorExt.Exit2(LockObject, Schema);
            }
        }
        #endregion
    }
}
