using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// How a connection hands its value on: unchanged (DirectMove), or mapped from the
	/// From range to the To range; an empty value becomes EmptyValue when that is set.
	/// </summary>
	public class PortConnectionModeProp
	{
		/// <summary>
		/// Example: From 0..10 and To 0..100 turn 2.5 into 25.
		/// </summary>
		public bool DirectMove = true;
		public DoubleN EmptyValue = NullReasons.Initial;
		public DoubleN FromMinValue = NullReasons.Initial;
		public DoubleN FromMaxValue = NullReasons.Initial;
		public DoubleN ToMinValue = NullReasons.Initial;
		public DoubleN ToMaxValue = NullReasons.Initial;
	}

	/// <summary>
	/// A connection from a source connector to a sink connector, named by the function block
	/// guid, port address and connector ID of both ends.
	/// </summary>
	public class PortConnectionMfc : ISerializeMfc, IDisposable
	{
		public ushort ConnectionID;
		public string SourceFBGuid;
		public ushort SourceFBAddress;
		public byte SourceConID;
		public string SinkFBGuid;
		public ushort SinkFBAddress;
		public byte SinkConID;
		public PortConnector Source;
		public PortConnector Sink;
		public PortConnectionModeProp ModeProp = new PortConnectionModeProp();
		private byte version = 1;

		public PortConnectionMfc()
		{
		}

		public PortConnectionMfc(ushort connectionID, PortConnector source, PortConnector sink)
		{
			ConnectionID = connectionID;
			Source = source;
			Sink = sink;
			// Both connectors need a port in a function block. The names are kept so the
			// connection can be written and matched again.
			SourceFBGuid = source.Port.FunctionBlock.Guid;
			SourceFBAddress = source.Port.FBAddress;
			SourceConID = source.ConID;
			SinkFBGuid = sink.Port.FunctionBlock.Guid;
			SinkFBAddress = sink.Port.FBAddress;
			SinkConID = sink.ConID;
		}

		/// <summary>
		/// The source value as the sink receives it.
		/// </summary>
		public DoubleN GetSinkValue()
		{
			// Without a source the value is empty, with reason NoInput.
			DoubleN value = Source == null ? new DoubleN(NullReasons.NoInput) : Source.Value;
			if (!value.HasValue)
			{
				// If EmptyValue holds no value, the empty value passes on with its own reason.
				return ModeProp.EmptyValue.HasValue ? ModeProp.EmptyValue : value;
			}
			// Passed on unchanged when DirectMove is set, the value is a text, any limit is empty,
			// or the From range has zero width, which would divide by zero.
			if (ModeProp.DirectMove || value.IsString || !ModeProp.FromMinValue.HasValue || !ModeProp.FromMaxValue.HasValue
				|| !ModeProp.ToMinValue.HasValue || !ModeProp.ToMaxValue.HasValue || ModeProp.FromMaxValue.Value == ModeProp.FromMinValue.Value)
			{
				return value;
			}
			// A linear map, not clamped: From 0..10 to To 0..100 gives 25 for 2.5 and 120 for 12.
			// A To range with max below min reverses the direction.
			return ModeProp.ToMinValue.Value + (value.Value - ModeProp.FromMinValue.Value) * (ModeProp.ToMaxValue.Value - ModeProp.ToMinValue.Value) / (ModeProp.FromMaxValue.Value - ModeProp.FromMinValue.Value);
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The field order must match DeSerialize, which checks the version byte.
			stream.WriteByte(version);
			stream.Write(serializer.SerializeUshort(ConnectionID));
			stream.Write(serializer.SerializeString(SourceFBGuid));
			stream.Write(serializer.SerializeUshort(SourceFBAddress));
			stream.WriteByte(SourceConID);
			stream.Write(serializer.SerializeString(SinkFBGuid));
			stream.Write(serializer.SerializeUshort(SinkFBAddress));
			stream.WriteByte(SinkConID);
			stream.WriteByte(serializer.SerializeBoolToByte(ModeProp.DirectMove));
			ModeProp.EmptyValue.Serialize(serializer, stream);
			ModeProp.FromMinValue.Serialize(serializer, stream);
			ModeProp.FromMaxValue.Serialize(serializer, stream);
			ModeProp.ToMinValue.Serialize(serializer, stream);
			ModeProp.ToMaxValue.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("PortConnectionMfc - Version: " + b.ToString());
			}
			ConnectionID = serializer.DeSerializeUshort(stream);
			SourceFBGuid = serializer.DeSerializeString(stream);
			SourceFBAddress = serializer.DeSerializeUshort(stream);
			SourceConID = (byte)stream.ReadByte();
			SinkFBGuid = serializer.DeSerializeString(stream);
			SinkFBAddress = serializer.DeSerializeUshort(stream);
			SinkConID = (byte)stream.ReadByte();
			ModeProp.DirectMove = serializer.DeSerializeBool(stream);
			ModeProp.EmptyValue.DeSerialize(serializer, stream);
			ModeProp.FromMinValue.DeSerialize(serializer, stream);
			ModeProp.FromMaxValue.DeSerialize(serializer, stream);
			ModeProp.ToMinValue.DeSerialize(serializer, stream);
			ModeProp.ToMaxValue.DeSerialize(serializer, stream);
		}

		public void Dispose()
		{
			// Drops only the references. The connectors and their lists stay as they are.
			Source = null;
			Sink = null;
		}
	}

	/// <summary>
	/// Growable list of connections.
	/// </summary>
	public class PortConnectionMfcList : IDisposable
	{
		private PortConnectionMfc[] items;
		private int count;

		public PortConnectionMfcList(int capacity)
		{
			// At least 1, so doubling in Add never stays at 0: capacity 0 gives 1, then 2, 4, 8.
			items = new PortConnectionMfc[Math.Max(capacity, 1)];
		}

		public int Count
		{
			get { return count; }
		}

		public PortConnectionMfc Value(int index)
		{
			// Not checked against Count, so index must be below Count.
			return items[index];
		}

		public void Add(PortConnectionMfc connection)
		{
			if (count == items.Length)
			{
				Array.Resize(ref items, count * 2);
			}
			items[count++] = connection;
		}

		public PortConnectionMfc FindByConnectionId(ushort connectionID)
		{
			// With duplicate IDs the first connection wins.
			for (int i = 0; i < count; i++)
			{
				if (items[i].ConnectionID == connectionID)
				{
					return items[i];
				}
			}
			return null;
		}

		public void Dispose()
		{
			// Clears the references but keeps the array, so the list can be filled again.
			for (int i = 0; i < count; i++)
			{
				items[i] = null;
			}
			count = 0;
		}
	}

	/// <summary>
	/// Connections that the configuration adds to a schema, stored in the schema configuration.
	/// </summary>
	public class VirtualPortConnectionList : ISerializableList
	{
		public PortConnectionMfc[] Items = new PortConnectionMfc[0];

		public void Create(int iCount)
		{
			// Replaces Items with iCount new, empty connections for the reader to fill.
			Items = new PortConnectionMfc[iCount];
			for (int i = 0; i < iCount; i++)
			{
				Items[i] = new PortConnectionMfc();
			}
		}

		public Array Array
		{
			get { return Items; }
		}
	}

	/// <summary>
	/// Module settings of one interface in the schema configuration.
	/// </summary>
	public class InterfaceConfiguration : ISerializeMfc
	{
		public ushort ID;
		public System.Collections.Generic.List<ModulConfiguration> Modules = new System.Collections.Generic.List<ModulConfiguration>();

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(1);
			stream.Write(serializer.SerializeUshort(ID));
			serializer.SerializeCount(stream, (uint)Modules.Count);
			foreach (ModulConfiguration modul in Modules)
			{
				modul.Serialize(serializer, stream);
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("InterfaceConfiguration - Version: " + b.ToString());
			}
			ID = serializer.DeSerializeUshort(stream);
			// Modules that are read are added to those already in the list.
			uint count = serializer.DeSerializeCount(stream);
			for (uint i = 0; i < count; i++)
			{
				ModulConfiguration modul = new ModulConfiguration();
				modul.DeSerialize(serializer, stream);
				Modules.Add(modul);
			}
		}
	}

	/// <summary>
	/// Settings of one module (by address): setting index and value (text).
	/// </summary>
	public class ModulConfiguration : ISerializeMfc
	{
		public ulong Address;
		public System.Collections.Generic.Dictionary<byte, object> Settings = new System.Collections.Generic.Dictionary<byte, object>();

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(1);
			stream.Write(serializer.SerializeUlong(Address));
			serializer.SerializeCount(stream, (uint)Settings.Count);
			// Dictionary order is not defined, so the order of settings in the stream is not
			// fixed.
			foreach (System.Collections.Generic.KeyValuePair<byte, object> setting in Settings)
			{
				stream.WriteByte(setting.Key);
				// Values are written as invariant-culture text, and a null value writes an empty
				// string.
				stream.Write(serializer.SerializeString(Convert.ToString(setting.Value, System.Globalization.CultureInfo.InvariantCulture)));
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("ModulConfiguration - Version: " + b.ToString());
			}
			Address = serializer.DeSerializeUlong(stream);
			uint count = serializer.DeSerializeCount(stream);
			for (uint i = 0; i < count; i++)
			{
				byte key = (byte)stream.ReadByte();
				// Read back as strings whatever type was written, so 1.5 returns as "1.5". A
				// repeated key keeps the last value.
				Settings[key] = serializer.DeSerializeString(stream);
			}
		}
	}

	/// <summary>
	/// An object that keeps values per operating mode of its function block.
	/// </summary>
	public interface IModeObject
	{
	}
}
