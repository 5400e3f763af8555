using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public delegate void SchemaEventHandler(object sender);

	/// <summary>
	/// A loaded schema: its settings, communication interfaces, modules, the tree of function
	/// blocks with their ports, and the connections between connectors. Start connects the
	/// interfaces, starts the logic processor, the command queue and the ports; Stop ends them.
	/// </summary>
	public partial class SchemaMfc : ISerializeMfc, IDisposable
	{
		private byte version = 1;
		private readonly TraceLockObject lockObject = new TraceLockObject("SchemaMfc");
		private TimedCommandItem timedGetValueCommand;
		private Communication.Bacnet.BacnetServer bacnetServer;
		/// <summary>
		/// Shared by all schemas. Start counts a schema once when it starts running and Stop counts
		/// it down; the shared logic processor stops at 0.
		/// </summary>
		private static int runningSchemas;

		public FunctionBlockMfc FunctionBlock;
		public PortFactoryMfc PortFactory;
		public SerializeMfc Serializer = new SerializeMfc(true);
		public string ControlSystemGuid = string.Empty;
		public int VersionNumber = 30;
		public int LoadedVersionNumber;
		public List<CommunicationInterface> Interfaces = new List<CommunicationInterface>();
		public List<IComPortMfc> ComPorts = new List<IComPortMfc>();
		public Dictionary<string, AnyModulMfc> ModulesMfc = new Dictionary<string, AnyModulMfc>();
		public SchemaConnectionList Connections = new SchemaConnectionList();
		public SchemaConfiguration Configuration = new SchemaConfiguration();
		public ConfigPack FlashConfigPack = new ConfigPack();
		public TimedCommandQueue CommandQueue;
		public NetworkConfiguration LocalNetworkConfig;
		/// <summary>
		/// When set, every interface of the schema gets a SimulatorComPort (values kept in
		/// memory) instead of its driver.
		/// </summary>
		public bool SimulateInterfaces;
		public ushort NextInterfaceId = 1;
		public IComPortMfc ModbusSlave;

		public bool IsRunning;
		public bool IsLoading;
		public bool IsStarting;
		public bool StartCompleted;
		public bool Trace;
		public bool TraceComPorts;
		public bool HasEnoughPoints = true;
		public bool RuntimeActivated;
		public bool LoadConfigurationFromFlash;
		public bool SaveFlashConfigPack;
		public byte[] Points = new byte[0];

		public bool IsOnline;
		public string ClientHostname = string.Empty;
		public ushort ClientPort;
		public uint ClientRequestInterval = uint.MaxValue;
		public uint OnlineHistoryInterval;
		public uint OnlineMessageInterval;
		public uint OnlineVisualInterval;
		public uint ReactivateInterval;
		public int RetriesUntilError;
		public int RetriesUntilWarning;
		public ushort ErrorLimit;
		public uint SchemaLoadInterval;
		public bool ActivateWatchdog;
		public uint ActivateWatchdogInterval;
		public bool ActivateNtp;
		public string NtpServer = string.Empty;
		public double Longitude;
		public double Latitude;
		public uint BacnetDeviceId;
		public ushort BacnetNetworkId;
		public ulong ModbusSlaveAddress;
		public uint ModbusSlaveBaudRate;
		public string ModbusSlaveComPort = string.Empty;
		public bool ModbusSlaveManualRTS;
		public bool SendHistory2Online;
		public bool SendHistory2Offline;
		public bool SendMessage2Online;
		public bool SendMessage2Offline;
		public bool SendVisual2Online;
		public bool SendVisual2Offline;
		public bool SendPortMessage2Offline;
		public bool SendFullVisualizationPack;
		public bool SendRemoteDataNow;
		public bool SendStatisticAtRestart;
		public bool HasRemoteData;
		public bool HasImportantLiveData;
		public bool HistoryIsFull;

		public event SchemaEventHandler InterfacesLoaded;
		public event SchemaEventHandler BeforeChangeTime;
		public event SchemaEventHandler AfterChangeTime;

		public SchemaMfc(PortFactoryMfc portFactory)
		{
			PortFactory = portFactory;
			CommandQueue = new TimedCommandQueue(this, "Schema", 10);
			// The logic queue and processor are static. The first schema creates them and later
			// schemas reuse them.
			if (Processor.LogicQueue == null)
			{
				Processor.LogicQueue = new LogicItemQueue("Logic");
			}
			if (Processor.LogicProcessor == null)
			{
				Processor.LogicProcessor = new LogicProcessor(Processor.LogicQueue);
			}
		}

		private PacksMfc packs;

		public PacksMfc Packs
		{
			get
			{
				// Built on first use from ControlSystemGuid. DeSerialize clears it so the next use
				// takes the loaded guid.
				if (packs == null)
				{
					packs = new PacksMfc(ControlSystemGuid, ControlSystemGuid);
				}
				return packs;
			}
		}

		public CommunicationInterface FindInterface(ushort id)
		{
			return Interfaces.Find(i => i.ID == id);
		}

		public AnyModulMfc FindModul(ushort interfaceID, ulong address)
		{
			AnyModulMfc modul;
			return ModulesMfc.TryGetValue(AnyModulMfc.GetKey(interfaceID, address), out modul) ? modul : null;
		}

		public AnyModulMfc FindModul(PortBaseMfc port)
		{
			BasicPortBaseMfc basic = port as BasicPortBaseMfc;
			return basic == null ? null : basic.Modul;
		}

		public void AddModul(AnyModulMfc modul)
		{
			ModulesMfc[AnyModulMfc.GetKey(modul.ConnectionObject.ID, modul.Address)] = modul;
		}

		/// <summary>
		/// Connects two connectors with a new connection.
		/// </summary>
		public PortConnectionMfc Connect(PortConnector source, PortConnector sink)
		{
			// The ID is the count plus one, cast to ushort. With 4 connections, the new one gets
			// 5.
			PortConnectionMfc connection = new PortConnectionMfc((ushort)(Connections.Connections.Count + 1), source, sink);
			AddConnection(connection);
			return connection;
		}

		private void AddConnection(PortConnectionMfc connection)
		{
			int index = 0;
			// The connection joins the lists before its connectors are resolved. A connection
			// naming a missing connector is therefore already listed when the exception is thrown.
			Connections.Connections.Add(connection);
			Connections.GetSourceConnectionList(connection.SourceFBGuid, connection.SourceFBAddress, connection.SourceConID, ref index).Add(connection);
			// The lookup index is passed by ref, so it is reset to 0 before the second lookup.
			index = 0;
			Connections.GetSinkConnectionList(connection.SinkFBGuid, connection.SinkFBAddress, connection.SinkConID, ref index).Add(connection);
			connection.Source = FindConnector(connection.SourceFBGuid, connection.SourceFBAddress, connection.SourceConID);
			connection.Sink = FindConnector(connection.SinkFBGuid, connection.SinkFBAddress, connection.SinkConID);
			if (connection.Source == null || connection.Sink == null)
			{
				throw new NotSupportedException("SchemaMfc - Connection " + connection.ConnectionID.ToString() + " names a missing connector");
			}
			connection.Source.SourceConnectionList = Connections.Get(connection.SourceFBGuid, connection.SourceFBAddress, connection.SourceConID).SourceConnectionList;
			connection.Sink.SinkConnectionList = Connections.Get(connection.SinkFBGuid, connection.SinkFBAddress, connection.SinkConID).SinkConnectionList;
		}

		private PortConnector FindConnector(string fbGuid, ushort fbAddress, byte conID)
		{
			// FunctionBlock must be set. A missing block, port or connector gives null.
			FunctionBlockMfc fb = FunctionBlock.FindFBGuid(fbGuid);
			PortBaseMfc port = fb == null ? null : fb.FindFBAddress(fbAddress);
			return port == null ? null : port.FindConnector(conID);
		}

		/// <summary>
		/// Layout: version byte, schema version, control system guid, settings (online client,
		/// BACnet device), interfaces,
		/// modules, the root function block, then the connections.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// DeSerialize reads these fields in this order, so any change here must be made there
			// too.
			stream.WriteByte(version);
			stream.Write(serializer.SerializeInt(VersionNumber));
			stream.Write(serializer.SerializeString(ControlSystemGuid));
			stream.WriteByte(serializer.SerializeBoolToByte(IsOnline));
			stream.Write(serializer.SerializeString(ClientHostname));
			stream.Write(serializer.SerializeUshort(ClientPort));
			stream.Write(serializer.SerializeUint(ClientRequestInterval));
			stream.Write(serializer.SerializeUint(BacnetDeviceId));
			stream.Write(serializer.SerializeUshort(BacnetNetworkId));
			serializer.SerializeCount(stream, (uint)Interfaces.Count);
			foreach (CommunicationInterface communicationInterface in Interfaces)
			{
				communicationInterface.Serialize(serializer, stream);
			}
			serializer.SerializeCount(stream, (uint)ModulesMfc.Count);
			foreach (AnyModulMfc modul in ModulesMfc.Values)
			{
				modul.Serialize(serializer, stream);
			}
			// The function block comes before the connections, because loading a connection looks
			// up its connectors in the loaded blocks.
			FunctionBlock.Serialize(serializer, stream);
			serializer.SerializeCount(stream, (uint)Connections.Connections.Count);
			for (int i = 0; i < Connections.Connections.Count; i++)
			{
				Connections.Connections.Value(i).Serialize(serializer, stream);
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			IsLoading = true;
			try
			{
				// ReadByte returns -1 at the end of the stream, which the cast makes 255, so an
				// empty stream fails the version check.
				byte b = (byte)stream.ReadByte();
				if (b != version)
				{
					throw new NotSupportedException("SchemaMfc - Version: " + b.ToString());
				}
				VersionNumber = serializer.DeSerializeInt(stream);
				LoadedVersionNumber = VersionNumber;
				ControlSystemGuid = serializer.DeSerializeString(stream);
				packs = null;
				IsOnline = serializer.DeSerializeBool(stream);
				ClientHostname = serializer.DeSerializeString(stream);
				ClientPort = serializer.DeSerializeUshort(stream);
				ClientRequestInterval = serializer.DeSerializeUint(stream);
				BacnetDeviceId = serializer.DeSerializeUint(stream);
				BacnetNetworkId = serializer.DeSerializeUshort(stream);
				uint count = serializer.DeSerializeCount(stream);
				// Interfaces load before modules, since each module is bound to its interface by
				// ID. Loading stops with an exception when none matches.
				for (uint i = 0; i < count; i++)
				{
					CommunicationInterface communicationInterface = new CommunicationInterface(this, 0);
					communicationInterface.DeSerialize(serializer, stream);
					Interfaces.Add(communicationInterface);
				}
				count = serializer.DeSerializeCount(stream);
				for (uint i = 0; i < count; i++)
				{
					AnyModulMfc modul = new AnyModulMfc();
					modul.DeSerialize(serializer, stream);
					modul.ConnectionObject = FindInterface(modul.InterfaceID);
					if (modul.ConnectionObject == null)
					{
						throw new NotSupportedException("SchemaMfc - Module " + modul.Address.ToString() + " names the missing interface " + modul.InterfaceID.ToString());
					}
					AddModul(modul);
				}
				FunctionBlock.DeSerialize(serializer, stream);
				count = serializer.DeSerializeCount(stream);
				for (uint i = 0; i < count; i++)
				{
					PortConnectionMfc connection = new PortConnectionMfc();
					connection.DeSerialize(serializer, stream);
					AddConnection(connection);
				}
				// The configuration is reset unless it comes from flash. Either way the flash pack
				// is rebuilt around it.
				if (!LoadConfigurationFromFlash)
				{
					Configuration = new SchemaConfiguration();
				}
				FlashConfigPack = new ConfigPack(FunctionBlock.Guid, ControlSystemGuid);
				FlashConfigPack.SchemaConfiguration = Configuration;
				if (InterfacesLoaded != null)
				{
					InterfacesLoaded(this);
				}
			}
			finally
			{
				// Cleared also when loading throws.
				IsLoading = false;
			}
		}

		/// <summary>
		/// Creates a driver for each interface (a SimulatorComPort each with SimulateInterfaces),
		/// hands it to the interface's modules, connects it and then initializes the modules over
		/// the open link.
		/// </summary>
		public void InitializeAndConnectComPorts()
		{
			// Drops the drivers of any previous call first, so calling this again does not keep
			// old ones.
			DisconnectComPorts();
			foreach (CommunicationInterface communicationInterface in Interfaces)
			{
				if (!communicationInterface.IsActive)
				{
					continue;
				}
				IComPortMfc comPort = communicationInterface.ToComPort(SimulateInterfaces);
				if (comPort == null)
				{
					continue;
				}
				comPort.Trace = TraceComPorts;
				ComPorts.Add(comPort);
				comPort.Initialize(this);
				List<AnyModulMfc> moduls = new List<AnyModulMfc>();
				foreach (AnyModulMfc modul in ModulesMfc.Values)
				{
					if (modul.ConnectionObject == communicationInterface)
					{
						// Modules get the driver before Connect, and are initialized only after
						// it, over the open link.
						modul.ComPort = comPort;
						moduls.Add(modul);
					}
				}
				ResultInfo result = comPort.Connect(communicationInterface);
				// A failed connect is reported, but its modules are still initialized and the
				// remaining interfaces still connect.
				if (!result.CanContinue)
				{
					MsgMfc.SendResult(this, result);
				}
				foreach (AnyModulMfc modul in moduls)
				{
					comPort.InitializeModul(modul);
				}
			}
		}

		/// <summary>
		/// Sorts the hardware ports of each interface into the polled input ports and the
		/// written output ports.
		/// </summary>
		public void InitializeIndexComPorts()
		{
			foreach (CommunicationInterface communicationInterface in Interfaces)
			{
				communicationInterface.InputPorts.Dispose();
				communicationInterface.OutputPorts.Dispose();
				communicationInterface.Initialize();
				foreach (BasicPortBaseMfc port in communicationInterface.Ports)
				{
					// A port whose Current connector is an input takes its value from the schema
					// and is written. Every other port, including one without Current, is polled.
					if (port.Current != null && port.Current.IsInput)
					{
						communicationInterface.OutputPorts.Add(port);
					}
					else
					{
						communicationInterface.InputPorts.Add(port);
					}
				}
			}
		}

		/// <summary>
		/// Reconnects drivers that lost their connection. True when a serial interface that got a
		/// NoComPort (device file missing) now finds its device: the runtime restarts to use it.
		/// </summary>
		public bool CheckInterfacesAndGetRestart()
		{
			foreach (IComPortMfc comPort in ComPorts)
			{
				if (comPort.GetType() == typeof(NoComPort))
				{
					// Builds the real driver again to see whether the device is now there. With
					// SimulateInterfaces set, no restart is asked.
					if (!SimulateInterfaces && comPort.ConnectInfo != null && comPort.ConnectInfo.ToComPort(false).GetType() != typeof(NoComPort))
					{
						return true;
					}
				}
				else if (!comPort.IsConnected)
				{
					comPort.ReConnect();
				}
			}
			return false;
		}

		public void DisconnectComPorts()
		{
			foreach (IComPortMfc comPort in ComPorts)
			{
				try
				{
					// Each disconnect is caught on its own, so one failing driver does not keep
					// the others connected.
					comPort.Disconnect();
				}
				catch (Exception ex)
				{
					MsgMfc.SendExceptionMessage(this, "DisconnectComPorts", ex);
				}
			}
			ComPorts.Clear();
			foreach (AnyModulMfc modul in ModulesMfc.Values)
			{
				modul.ComPort = null;
			}
		}

		public void HandleBertCommunication()
		{
		}

		public void StartModbusSlave()
		{
		}

		public void Start()
		{
			IsStarting = true;
			try
			{
				// Drivers that are already connected are kept.
				if (ComPorts.Count == 0)
				{
					InitializeAndConnectComPorts();
				}
				InitializeIndexComPorts();
				// Before it runs, every port sees its loaded parameters, as when they are loaded, so
				// a port that takes an input at its start (Delay: its delay time) has them.
				FunctionBlock.ForEachPort(port =>
				{
					for (int i = 0; i < port.ConnectorList.Count; i++)
					{
						// Only connectors owned by this port count, since a function block's list
						// also holds other ports' connectors.
						PortConnector connector = port.ConnectorList.Get(i).Connector;
						if (connector.Port == port && connector.IsParameter)
						{
							port.ConnectorValueChanged(connector);
						}
					}
				});
				// Counted only on the move to running, so a second Start does not count the schema
				// twice.
				if (!IsRunning)
				{
					Interlocked.Increment(ref runningSchemas);
				}
				IsRunning = true;
				// The shared logic queue serves the schema started last.
				Processor.LogicQueue.Schema = this;
				Processor.LogicProcessor.Start();
				CommandQueue.Start();
				// Inputs take the values of their connections; then every port sees its inputs
				// and parameters once, so it starts from the loaded values.
				FunctionBlock.ForEachPort(port => port.ConnectorList.RefreshInputValues());
				FunctionBlock.ForEachPort(port => port.SchemaStarted());
				FunctionBlock.ForEachPort(port =>
				{
					for (int i = 0; i < port.ConnectorList.Count; i++)
					{
						PortConnector connector = port.ConnectorList.Get(i).Connector;
						// Everything except output-only connectors is queued, once per connector
						// owned by the port.
						if (connector.Port == port && (connector.IsInput || !connector.IsOutput))
						{
							Processor.LogicQueue.Enqueue(connector);
						}
					}
				});
				foreach (CommunicationInterface communicationInterface in Interfaces)
				{
					communicationInterface.Start();
				}
				timedGetValueCommand = new TimedCommandItem(1000, 1000, TimedGetValues, null) { Name = "TimedGetValue" };
				CommandQueue.EnqueueWithDelay(timedGetValueCommand);
				// The BACnet server runs only with a device ID above 0.
				if (BacnetDeviceId > 0)
				{
					bacnetServer = new Communication.Bacnet.BacnetServer();
					bacnetServer.Start(this);
				}
				StartCompleted = true;
				MsgMfc.SendMessage(this, SystemMessageId.SchemaStarted);
			}
			catch (Exception ex)
			{
				// Errors are reported, not thrown. IsRunning may already be true while
				// StartCompleted stays false, and Stop then runs normally.
				MsgMfc.SendMessage(this, SystemMessageId.SchemaStartError, ex);
			}
			finally
			{
				IsStarting = false;
			}
		}

		/// <summary>
		/// Once a second: every enabled ITimedGetValue port whose interval is due gets
		/// TimedGetValue, and connectors whose history interval is due record their value.
		/// </summary>
		private ResultInfo TimedGetValues(object argument)
		{
			// Local ticks, the same clock NextGetValueTicks is set from.
			long now = DateTime.Now.Ticks;
			FunctionBlock.ForEachPort(port =>
			{
				if (port is ITimedGetValue && port.GetValueInterval > 0 && now >= port.NextGetValueTicks)
				{
					// Set half a second early so the once-a-second tick meets it on time. Example:
					// interval 60 makes the next run due 59.5 s later, caught by the 60th tick
					// rather than the 61st.
					port.NextGetValueTicks = now + port.GetValueInterval * TimeSpan.TicksPerSecond - TimeSpan.TicksPerSecond / 2;
					try
					{
						// PortMonitorExit runs in finally, even when TimedGetValue throws.
						port.PortMonitorEnter();
						port.TimedGetValue();
					}
					catch (Exception ex)
					{
						MsgMfc.SendCRException(port, ex);
					}
					finally
					{
						port.PortMonitorExit();
					}
				}
			});
			FunctionBlock.GetHistoryOnline(now);
			return ResultInfo.OK;
		}

		public void Stop()
		{
			// Returns when not running, so the running count falls once per started schema.
			if (!IsRunning)
			{
				return;
			}
			MsgMfc.SendMessage(this, SystemMessageId.SchemaStopping);
			IsRunning = false;
			if (bacnetServer != null)
			{
				bacnetServer.Stop();
				bacnetServer = null;
			}
			StartCompleted = false;
			if (timedGetValueCommand != null)
			{
				CommandQueue.Cancel(timedGetValueCommand);
			}
			foreach (CommunicationInterface communicationInterface in Interfaces)
			{
				communicationInterface.Stop();
			}
			FunctionBlock.ForEachPort(port => port.SchemaStopping());
			CommandQueue.Stop();
			// The logic processor is the process's: it stops with the last running schema.
			if (Interlocked.Decrement(ref runningSchemas) == 0)
			{
				Processor.LogicProcessor.Stop();
				Processor.LogicQueue.Clear();
			}
		}

		/// <summary>Receivers of values sent over the network (NetSnd).</summary>
		public NetRcvPortList NetRcvPorts => new NetRcvPortList(this);

		/// <summary>True while the online client is connected to its server.</summary>
		public bool ServerIsConnected;

		/// <summary>Called by the online client; a change of the connection is reported as a message.</summary>
		public void OnServerIsConnected(bool connected)
		{
			// Only a change is reported, so repeated calls send one message.
			if (ServerIsConnected != connected)
			{
				ServerIsConnected = connected;
				MsgMfc.SendMessage(this, connected ? SystemMessageId.ControlSystemConnected : SystemMessageId.ControlSystemNotConnected);
			}
		}

		/// <summary>Sends the current values of all function blocks to the online server.</summary>
		public bool SendVisualizationDataOnline(IProcessDataClient client, bool trace, SerializeMfc serializer, string remoteAddress)
		{
			CollectVisualization(FunctionBlock, Packs.OnlineVisualizationPack, true, false);
			return Packs.OnlineVisualizationPack.SendToDataClient(MessageType.OnlineVisualizationDataRequest, serializer, client, remoteAddress);
		}

		/// <summary>Sends the current values of all function blocks to the engineering tool.</summary>
		public bool SendVisualizationDataOffline(IProcessDataClient client, bool trace, SerializeMfc serializer, string remoteAddress, bool appDataOnly)
		{
			CollectVisualization(FunctionBlock, Packs.OfflineVisualizationPack, false, appDataOnly);
			return Packs.OfflineVisualizationPack.SendToDataClient(MessageType.OfflineVisualizationRequest, serializer, client, remoteAddress);
		}

		private static void CollectVisualization(FunctionBlockMfc fb, DataPack pack, bool online, bool appDataOnly)
		{
			if (online)
			{
				fb.GetVisualOnline();
				pack.Append(fb.Packs.OnlineVisualizationPack);
			}
			else
			{
				fb.GetVisualOffline(appDataOnly);
				pack.Append(fb.Packs.OfflineVisualizationPack);
			}
			// Depth first: each block's values come before those of its child blocks.
			for (int i = 0; i < fb.FunctionBlockList.Count; i++)
			{
				CollectVisualization(fb.FunctionBlockList.Values[i], pack, online, appDataOnly);
			}
		}

		/// <summary>Puts the flash data (the Send2Flash values) into the given pack.</summary>
		public void GetAllFlashData(ConfigPack configPack)
		{
			PackFlashData();
			for (int i = 0; i < FlashConfigPack.Count; i++)
			{
				// Every item is given the current time again.
				configPack.Enqueue((ConfigItem)FlashConfigPack.Peek(i), DateTime.Now.Ticks);
			}
		}

		/// <summary>
		/// Puts the current value of every Send2Flash connector into the flash config pack;
		/// LastModifiedTicks moves when a value changed.
		/// </summary>
		public void PackFlashData()
		{
			FunctionBlock.ForEachPort(port =>
			{
				for (int i = 0; i < port.ConnectorList.Count; i++)
				{
					PortConnector connector = port.ConnectorList.Get(i).Connector;
					if (connector.Send2Flash && connector.Port == port)
					{
						FlashConfigPack.Enqueue(new ConfigItem(0, ConfigProperties.Value, Serializer.Serialize(connector.Value), port.FunctionBlock.Guid, port.FBAddress, connector.ConID), DateTime.Now.Ticks);
					}
				}
			});
		}

		public bool LoadConfigPack(ConfigPack pack, ref bool bTraceNetwork, ref bool timeChanged, ref byte[] newSchema, ref byte[] newSchemaRSS, ref bool restart, ref bool modbusSlaveRestart)
		{
			using (ConfigPackLoader loader = new ConfigPackLoader(pack, this, Serializer, true))
			{
				return loader.LoadConfigPack(ref bTraceNetwork, ref timeChanged, ref newSchema, ref newSchemaRSS, ref restart, ref modbusSlaveRestart);
			}
		}

		public void LoadFlashConfigPack(ConfigPack pack, bool ignorePortConfigs)
		{
			using (ConfigPackLoader loader = new ConfigPackLoader(pack, this, Serializer, false))
			{
				loader.LoadFlashConfigPack(ignorePortConfigs);
			}
		}

		public void UpdateConfiguration(SchemaConfiguration configuration)
		{
			Configuration = configuration;
		}

		public void DoCommandQueueTask(CommandQueueTask task, object argument)
		{
			// Any task other than TraceOn turns tracing off.
			CommandQueue.Trace = task == CommandQueueTask.TraceOn;
		}

		public void ChangeTime(DateTime time)
		{
			if (BeforeChangeTime != null)
			{
				BeforeChangeTime(this);
			}
			SetOsTime(time);
			if (AfterChangeTime != null)
			{
				AfterChangeTime(this);
			}
		}

		/// <summary>
		/// The clock belongs to the host; here the request is only logged.
		/// </summary>
		public static void SetOsTime(DateTime time)
		{
			LogMfc.Debug("SetOsTime " + time.ToString("s"));
		}

		public void SendExceptionMessage(string text, Exception ex)
		{
			MsgMfc.SendExceptionMessage(this, text, ex);
		}

		public void Dispose()
		{
			// Stop comes first, so the running count and shared processor are settled before the
			// parts are disposed.
			Stop();
			DisconnectComPorts();
			foreach (CommunicationInterface communicationInterface in Interfaces)
			{
				communicationInterface.Dispose();
			}
			Interfaces.Clear();
			if (FunctionBlock != null)
			{
				FunctionBlock.Dispose();
			}
			Connections.Dispose();
			CommandQueue.Dispose();
			// The shared queue is cleared of this schema only if it still points here, since a
			// later schema may have taken it.
			if (Processor.LogicQueue != null && Processor.LogicQueue.Schema == this)
			{
				Processor.LogicQueue.Schema = null;
			}
		}
	}
}
