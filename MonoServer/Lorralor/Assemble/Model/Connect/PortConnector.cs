using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public delegate void PortConnectorEventHandler(object sender);

	/// <summary>
	/// One pin of a port: its value with type and limits, its connections (SinkConnectionList:
	/// the connections that bring it a value; SourceConnectionList: those it feeds) and its
	/// flash and history settings. A new value is handed to the connected sinks and queued for
	/// the logic processor, which calls the port's ConnectorValueChanged.
	/// </summary>
	public partial class PortConnector : ISerializeMfc, IDisposable
	{
		private PortBaseMfc port;
		private byte conID;
		private bool isInput;
		private bool isOutput;
		private PortConnectorValues values;
		private PortConnectorValuesList modusValues;
		private byte version = 1;

		public PortConnectorValueTypes[] AlternateValueTypes = new PortConnectorValueTypes[0];
		public bool Send2Flash;
		public bool IsImportantForLogic;
		public bool IsInLogicQueue;
		public bool IgnoreEmptyValues;
		public bool IsExternChangeable = true;
		public bool SetNull;
		public bool SendImmediately;
		public bool CanScale;
		public double Scale = 1;
		public uint GetHistoryInterval1;
		public uint GetHistoryInterval2;
		public uint GetVisualInterval;
		/// <summary>When the value next goes into the online history (ticks).</summary>
		public long NextHistoryTicks;
		public long LastModifiedTicks;
		public CommandItem SetCommandItem;
		public CommandItem GetCommandItem;
		public PortConnectionMfcList SinkConnectionList;
		public PortConnectionMfcList SourceConnectionList;

		public event PortConnectorEventHandler ValueTypeChanged;
		public event PortConnectorEventHandler LimitsChanged;

		public PortConnector(PortBaseMfc port, byte conID, bool isService, bool readOnly, PortConnectorValues values)
		{
			this.port = port;
			this.conID = conID;
			this.isInput = isService;
			this.isOutput = readOnly;
			this.values = values;
			// The own type is the first one offered; ports replace or overwrite it.
			AlternateValueTypes = new PortConnectorValueTypes[] { values.ValueType };
		}

		public PortConnector(PortBaseMfc port, byte conID, bool isService, bool readOnly, PortConnectorValueTypes valueType)
			: this(port, conID, isService, readOnly, new PortConnectorValues(valueType))
		{
		}

		public PortBaseMfc Port
		{
			get { return port; }
		}

		public byte ConID
		{
			get { return conID; }
		}

		public bool IsInput
		{
			get { return isInput; }
			set { isInput = value; }
		}

		public bool IsOutput
		{
			get { return isOutput; }
			set { isOutput = value; }
		}

		/// <summary>
		/// A pin that is neither only an input nor only an output: set by the user or the config.
		/// </summary>
		public bool IsParameter
		{
			get { return isInput == isOutput; }
		}

		public int SinkConnectionsCount
		{
			get { return SinkConnectionList == null ? 0 : SinkConnectionList.Count; }
		}

		public int SourceConnectionsCount
		{
			get { return SourceConnectionList == null ? 0 : SourceConnectionList.Count; }
		}

		public bool IsConnected
		{
			get { return SinkConnectionsCount > 0 || SourceConnectionsCount > 0; }
		}

		public PortConnectorValueTypes ValueType
		{
			get { return values.ValueType; }
		}

		public double Min
		{
			get { return values.Min; }
		}

		public double Max
		{
			get { return values.Max; }
		}

		public byte DecimalPlaces
		{
			get { return values.DecimalPlaces; }
		}

		public bool CanChangeLimits
		{
			get { return values.CanChangeLimits; }
			set { values.CanChangeLimits = value; }
		}

		public NullReasons NullReason
		{
			get { return values.Value.NullReason; }
		}

		/// <summary>
		/// The value last read from or written to the device pin.
		/// </summary>
		public DoubleN PinValue { get; set; }

		/// <summary>
		/// The value that the first incoming connection brings, or the own value without one.
		/// </summary>
		public DoubleN ConnValue
		{
			get
			{
				if (SinkConnectionsCount > 0)
				{
					return SinkConnectionList.Value(0).GetSinkValue();
				}
				return values.Value;
			}
		}

		public DoubleN Value
		{
			get { return values.Value; }
			set { ChangeValue(value, DateTime.Now.Ticks); }
		}

		/// <summary>
		/// Sets the value; an empty value is dropped when IgnoreEmptyValues is set. A change is
		/// passed on to the connected sinks and queued for the port: always when it came through
		/// a connection, else when the connector is an input or a parameter. The same value again
		/// keeps its time, unless SignalUnchangedValues passes it on as new.
		/// </summary>
		public void ChangeValue(DoubleN value, long ticks, bool fromConnection = false)
		{
			if (IgnoreEmptyValues && !value.HasValue && !value.IsString)
			{
				return;
			}
			bool changed = !values.Value.Equals(value) || values.Value.IsString != value.IsString;
			ChangeValueWithoutSignal(value, changed || SignalUnchangedValues ? ticks : LastModifiedTicks);
			if (changed || SignalUnchangedValues)
			{
				SignalValueChanged(fromConnection);
			}
		}

		public void ChangeValueWithoutSignal(DoubleN value, long ticks)
		{
			values.Value = value;
			LastModifiedTicks = ticks;
		}

		/// <summary>
		/// A value set by the configuration (flash, server or tool): the port sees it whatever
		/// the connector's direction.
		/// </summary>
		public void SetValueFromFlash(DoubleN value, long ticks)
		{
			ChangeValue(value, ticks);
			if (port != null && Processor.LogicQueue != null)
			{
				Processor.LogicQueue.Enqueue(this);
			}
		}

		/// <summary>
		/// A value read from the device pin. A connector that the logic writes to the device
		/// (an input) takes it only with acceptValue; sendMessage reports an empty value.
		/// </summary>
		public void SetValueFromPin(DoubleN value, bool sendMessage, bool acceptValue = false)
		{
			PinValue = value;
			if (sendMessage && !value.HasValue && port != null)
			{
				MsgMfc.SendMessage(port, SystemMessageId.PortGetValueFailed, conID.ToString(), value.NullReason.ToString());
			}
			if (IsOutput || acceptValue || !IsInput)
			{
				ChangeValue(value, DateTime.Now.Ticks);
			}
		}

		public void SetHistoryIntervalFromFlash(uint interval)
		{
			GetHistoryInterval1 = interval;
		}

		private void SignalValueChanged(bool fromConnection)
		{
			if (SourceConnectionList != null)
			{
				for (int i = 0; i < SourceConnectionList.Count; i++)
				{
					PortConnectionMfc connection = SourceConnectionList.Value(i);
					if (connection.Sink != null && connection.Sink != this)
					{
						connection.Sink.ChangeValue(connection.GetSinkValue(), LastModifiedTicks, true);
					}
				}
			}
			if (port != null && (fromConnection || IsInput || !IsOutput) && Processor.LogicQueue != null)
			{
				Processor.LogicQueue.Enqueue(this);
			}
		}

		/// <summary>
		/// The values kept for another operating mode of the function block.
		/// </summary>
		public PortConnectorValues GetModusValue(byte modus)
		{
			if (modusValues == null)
			{
				modusValues = new PortConnectorValuesList();
			}
			if (modusValues.Values.Length < modus)
			{
				modusValues.AdjustCountClone(modus, values, -1);
			}
			return modusValues.Values[modus - 1];
		}

		public void SetValueTypeOrLimits(PortConnectorValueTypes valueType, double min, double max, byte decimalPlaces, bool signal)
		{
			bool typeChanged = values.ValueType != valueType;
			bool limitsChanged = values.Min != min || values.Max != max || values.DecimalPlaces != decimalPlaces;
			values.ValueType = valueType;
			values.Min = min;
			values.Max = max;
			values.DecimalPlaces = decimalPlaces;
			if (typeChanged && ValueTypeChanged != null)
			{
				ValueTypeChanged(this);
			}
			if (limitsChanged && LimitsChanged != null)
			{
				LimitsChanged(this);
			}
		}

		public void SetValueTypeAndInitialLimits(PortConnectorValueTypes valueType, bool signal)
		{
			PortConnectorValues initial = new PortConnectorValues(valueType);
			SetValueTypeOrLimits(valueType, initial.Min, initial.Max, initial.DecimalPlaces, signal);
		}

		public void SetValueTypeAndLimitsLike(PortConnector other)
		{
			SetValueTypeAndLimitsLike(other, true);
		}

		public void SetValueTypeAndLimitsLike(PortConnector other, bool signal)
		{
			if (other != null)
			{
				SetValueTypeOrLimits(other.ValueType, other.Min, other.Max, other.DecimalPlaces, signal);
			}
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(version);
			stream.WriteByte(conID);
			values.Serialize(serializer, stream);
			stream.WriteByte(serializer.SerializeBoolToByte(Send2Flash));
			stream.WriteByte(serializer.SerializeBoolToByte(IsExternChangeable));
			stream.Write(serializer.SerializeUint(GetHistoryInterval1));
			stream.Write(serializer.SerializeUint(GetHistoryInterval2));
			stream.Write(serializer.SerializeUint(GetVisualInterval));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("PortConnector - Version: " + b.ToString());
			}
			byte id = (byte)stream.ReadByte();
			if (id != conID)
			{
				throw new NotSupportedException("PortConnector - ID " + id.ToString() + " read for " + conID.ToString());
			}
			values.DeSerialize(serializer, stream);
			Send2Flash = serializer.DeSerializeBool(stream);
			IsExternChangeable = serializer.DeSerializeBool(stream);
			GetHistoryInterval1 = serializer.DeSerializeUint(stream);
			GetHistoryInterval2 = serializer.DeSerializeUint(stream);
			GetVisualInterval = serializer.DeSerializeUint(stream);
		}

		public void Dispose()
		{
			ValueTypeChanged = null;
			LimitsChanged = null;
			SinkConnectionList = null;
			SourceConnectionList = null;
			port = null;
		}

		public override string ToString()
		{
			return conID.ToString() + ": " + values.Value.ToString();
		}
	}
}
