using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports
{
	public delegate void PortEventHandler(object sender);

	/// <summary>
	/// Base of all ports: a block at an address of its function block with connectors. Current
	/// (ID 1) is the port's value; FreigabeIntern (ID 2) is its enable input. The port runs only
	/// while FreigabeEuI holds: enabled by configuration (FreigabeExt), by the enable input and by
	/// its function block.
	/// </summary>
	public abstract partial class PortBaseMfc : ISerializeMfc, IDisposable
	{
		private byte version = 1;
		private bool trace;
		private byte configType;
		private readonly object portMonitor = new object();

		public PortConnector Current;
		public PortConnector FreigabeIntern;
		public PortConnectorList ConnectorList;
		public string Name = string.Empty;
		public bool FreigabeExt = true;
		public bool FreigabeErr;
		public uint GetValueInterval = ConstMfc.DefaultGetValueInterval;
		public double OutOfRangeToleranceUp;
		public double OutOfRangeToleranceDown;
		public bool VisibleBacnet;
		public Communication.Bacnet.BacnetObjectConfig BacnetConfig;
		public string DescendingOrder;
		public long NextGetValueTicks;

		public event PortEventHandler ConfigChanged;

		protected PortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
		{
			FunctionBlock = fb;
			FBAddress = iFBAddress;
			PortType = portType;
			ConnectorList = new PortConnectorList(this);
			FreigabeIntern = new PortConnector(this, 2, true, false, PortConnectorValueTypes.Boolean);
			ConnectorList.Add(FreigabeIntern);
		}

		public FunctionBlockMfc FunctionBlock { get; set; }

		public ushort FBAddress { get; set; }

		public PortTypes PortType { get; protected set; }

		/// <summary>
		/// Module address of a hardware port; logic ports have none.
		/// </summary>
		public virtual ushort MAddress
		{
			get { return 0; }
		}

		public virtual bool Trace
		{
			get { return trace || (FunctionBlock != null && FunctionBlock.Trace); }
			set { trace = value; }
		}

		public byte ConfigType
		{
			get { return configType; }
			set
			{
				configType = value;
				OnConfigChanged();
			}
		}

		public bool FreigabeEuI
		{
			get
			{
				if (!FreigabeExt)
				{
					return false;
				}
				if (FreigabeIntern != null && FreigabeIntern.Value.HasValue && FreigabeIntern.Value.Value <= 0)
				{
					return false;
				}
				return FunctionBlock == null || FunctionBlock.FreigabeInt;
			}
		}

		/// <summary>
		/// Number of the port's dynamic connectors; a change raises ConnectorCountChanged, whose
		/// handlers rebuild them.
		/// </summary>
		public virtual ushort ConnectorCount
		{
			get { return _connectorCount; }
			set
			{
				if (value != _connectorCount)
				{
					_connectorCount = value;
					SignalConnectorCountChanged();
				}
			}
		}

		protected void OnConfigChanged()
		{
			if (ConfigChanged != null)
			{
				ConfigChanged(this);
			}
		}

		public string GetModulInfo()
		{
			return (FunctionBlock != null ? FunctionBlock.Name : string.Empty) + " " + FBAddress.ToString() + " " + Name + " (" + PortType.ToString() + ")";
		}

		public void PortMonitorEnter()
		{
			Monitor.Enter(portMonitor);
		}

		public void PortMonitorExit()
		{
			if (Monitor.IsEntered(portMonitor))
			{
				Monitor.Exit(portMonitor);
			}
		}

		public PortConnector FindConnector(byte conID)
		{
			return ConnectorList.FindConnectorByConID(conID);
		}

		/// <summary>
		/// Called by the logic processor when a value reached one of the port's connectors.
		/// </summary>
		public virtual void ConnectorValueChanged(PortConnector connector)
		{
			if (connector != null && connector == FreigabeIntern)
			{
				OnFreigabeChanged();
			}
		}

		public virtual void SinkConnectionListChanged(PortConnector connector)
		{
		}

		public virtual void OnFreigabeChanged()
		{
		}

		public virtual void ComputeResult()
		{
		}

		/// <summary>
		/// Reads the port's value; true when a value was produced.
		/// </summary>
		public virtual bool GetPortValue()
		{
			return false;
		}

		/// <summary>
		/// Called every GetValueInterval seconds for ports that implement ITimedGetValue.
		/// </summary>
		public virtual bool TimedGetValue()
		{
			return GetPortValue();
		}

		public virtual void ResetValues(bool complete)
		{
		}

		public void InitializePort()
		{
			OnInitializePort();
		}

		public virtual void OnInitializePort()
		{
		}

		public virtual void SchemaStarted()
		{
		}

		public virtual void SchemaStopping()
		{
		}

		public virtual void LoadConfig(byte[] pConfig)
		{
		}

		public void SetCurrentPortMode(byte modus)
		{
		}

		public virtual void SetSerializeCompatiblity(SerializeVersion version)
		{
		}

		/// <summary>
		/// Takes a connector that an older schema version does not know out of the list.
		/// </summary>
		public void RemoveNewFeatureConnector(ref PortConnector connector)
		{
			if (connector != null)
			{
				ConnectorList.Remove(connector);
				connector.Dispose();
				connector = null;
			}
		}

		public void DisposeConnector(ref PortConnector connector)
		{
			if (connector != null)
			{
				ConnectorList.Remove(connector);
				connector.Dispose();
				connector = null;
			}
		}

		/// <summary>
		/// Layout: version byte, name, enable flag, BACnet visibility, config type, value interval, connector count,
		/// then each connector by ID in list order with its entry.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(version);
			stream.Write(serializer.SerializeString(Name));
			stream.WriteByte(serializer.SerializeBoolToByte(FreigabeExt));
			stream.WriteByte(serializer.SerializeBoolToByte(VisibleBacnet));
			stream.WriteByte(configType);
			stream.Write(serializer.SerializeUint(GetValueInterval));
			stream.Write(serializer.SerializeUshort(ConnectorCount));
			stream.Write(serializer.SerializeCount((uint)ConnectorList.Count));
			for (int i = 0; i < ConnectorList.Count; i++)
			{
				PortConnectorEntry entry = ConnectorList.Get(i);
				entry.Connector.Serialize(serializer, stream);
				entry.Serialize(serializer, stream);
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("PortBaseMfc - Version: " + b.ToString());
			}
			Name = serializer.DeSerializeString(stream);
			FreigabeExt = serializer.DeSerializeBool(stream);
			VisibleBacnet = serializer.DeSerializeBool(stream);
			ConfigType = (byte)stream.ReadByte();
			GetValueInterval = serializer.DeSerializeUint(stream);
			// The dynamic connectors are rebuilt before the list is read.
			ConnectorCount = serializer.DeSerializeUshort(stream);
			uint count = serializer.DeSerializeCount(stream);
			if (count != ConnectorList.Count)
			{
				throw new NotSupportedException("PortBaseMfc - " + count.ToString() + " connectors read, " + ConnectorList.Count.ToString() + " expected: " + GetModulInfo());
			}
			for (int i = 0; i < count; i++)
			{
				PortConnectorEntry entry = ConnectorList.Get(i);
				entry.Connector.DeSerialize(serializer, stream);
				entry.DeSerialize(serializer, stream);
			}
		}

		public virtual void Dispose()
		{
			ConfigChanged = null;
			DisposeConnector(ref Current);
			DisposeConnector(ref FreigabeIntern);
			if (ConnectorList != null)
			{
				ConnectorList.Dispose();
			}
			FunctionBlock = null;
		}

		public override string ToString()
		{
			return GetModulInfo();
		}
	}
}
