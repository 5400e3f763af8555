using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// Child function blocks of a function block; Values holds exactly Count blocks.
	/// </summary>
	public class FunctionBlockMfcList
	{
		public FunctionBlockMfc[] Values = new FunctionBlockMfc[0];

		public int Count
		{
			get { return Values.Length; }
		}

		public void Add(FunctionBlockMfc fb)
		{
			FunctionBlockMfc[] values = Values;
			Array.Resize(ref values, values.Length + 1);
			values[values.Length - 1] = fb;
			Values = values;
		}
	}

	/// <summary>
	/// A block of the schema (identified by Guid) with its ports (by address) and child blocks.
	/// Its ports run while FreigabeInt holds: the block and its parents are enabled.
	/// </summary>
	public class FunctionBlockMfc : ISerializeMfc, IDisposable
	{
		private byte version = 1;
		private bool trace;

		public string Guid = System.Guid.NewGuid().ToString("N").ToUpperInvariant();
		public string Name = string.Empty;
		public string ExternalID = string.Empty;
		public byte Modus;
		public bool FreigabeExt = true;
		public bool FreigabeIntDisableEA;
		public FunctionBlockMfc Parent;
		public PortBaseMfcList PortListMfc = new PortBaseMfcList();
		public FunctionBlockMfcList FunctionBlockList = new FunctionBlockMfcList();
		public PortConnectorList FreeConnectors;
		private PacksMfc packs;

		public FunctionBlockMfc(SchemaMfc schema)
		{
			Schema = schema;
		}

		public FunctionBlockMfc(SchemaMfc schema, FunctionBlockMfc parent)
			: this(schema)
		{
			Parent = parent;
		}

		public SchemaMfc Schema { get; private set; }

		public SerializeMfc Serializer
		{
			get { return Schema != null ? Schema.Serializer : new SerializeMfc(true); }
		}

		public PacksMfc Packs
		{
			get
			{
				if (packs == null)
				{
					packs = new PacksMfc(Guid, Schema != null ? Schema.ControlSystemGuid : string.Empty);
				}
				return packs;
			}
		}

		public bool Trace
		{
			get { return trace || (Schema != null && Schema.Trace); }
			set { trace = value; }
		}

		public bool FreigabeInt
		{
			get { return FreigabeExt && (Parent == null || Parent.FreigabeInt); }
		}

		/// <summary>
		/// Adds a port created for this block (address = FBAddress).
		/// </summary>
		public void AddPort(PortBaseMfc port)
		{
			port.FunctionBlock = this;
			PortListMfc.Add(port);
		}

		public FunctionBlockMfc AddFunctionBlock()
		{
			FunctionBlockMfc fb = new FunctionBlockMfc(Schema, this);
			FunctionBlockList.Add(fb);
			return fb;
		}

		public FunctionBlockMfc FindFBGuid(string guid)
		{
			if (Guid == guid)
			{
				return this;
			}
			foreach (FunctionBlockMfc child in FunctionBlockList.Values)
			{
				FunctionBlockMfc found = child.FindFBGuid(guid);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public PortBaseMfc FindFBAddress(ushort fbAddress)
		{
			foreach (PortBaseMfc port in PortListMfc.Values)
			{
				if (port.FBAddress == fbAddress)
				{
					return port;
				}
			}
			return null;
		}

		public void OnFreeConnectorAdded(PortConnector connector)
		{
		}

		public void OnFreeConnectorRemoved(PortConnector[] connectors)
		{
		}

		/// <summary>Puts the current value of each connector of the block's ports into its online visualization pack.</summary>
		public void GetVisualOnline()
		{
			GetVisual(Packs.OnlineVisualizationPack);
		}

		/// <summary>
		/// Puts the current value of each connector of the block's ports into its offline
		/// visualization pack (values only, so appOnly sends the same).
		/// </summary>
		public void GetVisualOffline(bool appOnly)
		{
			GetVisual(Packs.OfflineVisualizationPack);
		}

		private void GetVisual(DataPack pack)
		{
			long ticks = DateTime.Now.Ticks;
			PortBaseMfc[] ports = PortListMfc.Values;
			for (int p = 0; p < ports.Length; p++)
			{
				for (int i = 0; i < ports[p].ConnectorList.Count; i++)
				{
					PortConnector connector = ports[p].ConnectorList.Get(i).Connector;
					pack.Enqueue(new DataItem(ConfigProperties.Value, Serializer.Serialize(connector.Value), Guid, ports[p].FBAddress, connector.ConID), ticks);
				}
			}
		}

		/// <summary>
		/// Puts the value of each connector whose history interval (seconds) has passed into the
		/// block's online history pack, every value kept; then the same in the child blocks.
		/// </summary>
		public void GetHistoryOnline(long ticks)
		{
			PortBaseMfc[] ports = PortListMfc.Values;
			for (int p = 0; p < ports.Length; p++)
			{
				for (int i = 0; i < ports[p].ConnectorList.Count; i++)
				{
					PortConnector connector = ports[p].ConnectorList.Get(i).Connector;
					if (connector.GetHistoryInterval1 > 0 && ticks >= connector.NextHistoryTicks)
					{
						connector.NextHistoryTicks = ticks + connector.GetHistoryInterval1 * TimeSpan.TicksPerSecond - TimeSpan.TicksPerSecond / 2;
						Packs.OnlineHistoryPack.Enqueue(new DataItem(ConfigProperties.Value, Serializer.Serialize(connector.Value), Guid, ports[p].FBAddress, connector.ConID), ticks, false);
					}
				}
			}
			foreach (FunctionBlockMfc child in FunctionBlockList.Values)
			{
				child.GetHistoryOnline(ticks);
			}
		}

		/// <summary>
		/// Calls action for every port of this block and its children.
		/// </summary>
		public void ForEachPort(Action<PortBaseMfc> action)
		{
			foreach (PortBaseMfc port in PortListMfc.Values)
			{
				action(port);
			}
			foreach (FunctionBlockMfc child in FunctionBlockList.Values)
			{
				child.ForEachPort(action);
			}
		}

		/// <summary>
		/// Layout: version byte, guid, name, external ID, mode, enable flags, the ports (each its
		/// type and address, then its own data) and the child blocks.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(version);
			stream.Write(serializer.SerializeString(Guid));
			stream.Write(serializer.SerializeString(Name));
			stream.Write(serializer.SerializeString(ExternalID));
			stream.WriteByte(Modus);
			stream.WriteByte(serializer.SerializeBoolToByte(FreigabeExt));
			stream.WriteByte(serializer.SerializeBoolToByte(FreigabeIntDisableEA));
			serializer.SerializeCount(stream, (uint)PortListMfc.Count);
			foreach (PortBaseMfc port in PortListMfc.Values)
			{
				stream.Write(serializer.SerializeUshort((ushort)port.PortType));
				stream.Write(serializer.SerializeUshort(port.FBAddress));
				serializer.Serialize(stream, port);
			}
			serializer.SerializeCount(stream, (uint)FunctionBlockList.Count);
			foreach (FunctionBlockMfc child in FunctionBlockList.Values)
			{
				child.Serialize(serializer, stream);
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != version)
			{
				throw new NotSupportedException("FunctionBlockMfc - Version: " + b.ToString());
			}
			Guid = serializer.DeSerializeString(stream);
			packs = null;
			Name = serializer.DeSerializeString(stream);
			ExternalID = serializer.DeSerializeString(stream);
			Modus = (byte)stream.ReadByte();
			FreigabeExt = serializer.DeSerializeBool(stream);
			FreigabeIntDisableEA = serializer.DeSerializeBool(stream);
			uint portCount = serializer.DeSerializeCount(stream);
			for (uint i = 0; i < portCount; i++)
			{
				PortTypes portType = (PortTypes)serializer.DeSerializeUshort(stream);
				ushort fbAddress = serializer.DeSerializeUshort(stream);
				PortBaseMfc port = Schema.PortFactory.CreatePort(this, portType, fbAddress);
				if (port == null)
				{
					throw new NotSupportedException("FunctionBlockMfc - Port type " + portType.ToString() + " at " + fbAddress.ToString() + " in " + Name);
				}
				AddPort(port);
				serializer.DeSerialize(stream, port);
			}
			uint fbCount = serializer.DeSerializeCount(stream);
			for (uint i = 0; i < fbCount; i++)
			{
				AddFunctionBlock().DeSerialize(serializer, stream);
			}
		}

		public void Dispose()
		{
			foreach (FunctionBlockMfc child in FunctionBlockList.Values)
			{
				child.Dispose();
			}
			foreach (PortBaseMfc port in PortListMfc.Values)
			{
				port.Dispose();
			}
			PortListMfc.Dispose();
			FunctionBlockList = new FunctionBlockMfcList();
		}
	}
}
