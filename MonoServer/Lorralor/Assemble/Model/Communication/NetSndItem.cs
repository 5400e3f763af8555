using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// A value sent to a network receive port of the schema, named by the port's name and a hint
	/// (its index where the sender last found it).
	/// </summary>
	public class NetSndItem : ISerializeMfc
	{
		private const byte Version = 1;

		public NetRcvPortRef NetRcvPort = new NetRcvPortRef();

		public DoubleN Value;

		public bool Trace;

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(Version);
			stream.Write(serializer.SerializeString(NetRcvPort.Name));
			stream.Write(serializer.SerializeInt(NetRcvPort.Hint));
			Value.Serialize(serializer, stream);
			stream.Write(serializer.SerializeBool(Trace));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			stream.ReadByte();
			NetRcvPort.Name = serializer.DeSerializeString(stream);
			NetRcvPort.Hint = serializer.DeSerializeInt(stream);
			Value.DeSerialize(serializer, stream);
			Trace = serializer.DeSerializeBool(stream);
		}
	}

	public class NetRcvPortRef
	{
		public string Name = string.Empty;

		public int Hint;
	}

	/// <summary>
	/// The schema's ports as receivers of network values, found by name; the hint is the index
	/// where the name was found.
	/// </summary>
	public class NetRcvPortList
	{
		private readonly SchemaMfc _schema;

		public NetRcvPortList(SchemaMfc schema)
		{
			_schema = schema;
		}

		/// <summary>
		/// Returns the port of that name or null; a wrong hint is corrected and needWaitIdle set,
		/// so the corrected hint goes back to the sender.
		/// </summary>
		public PortBaseMfc FindNameHinted(string name, ref int hint, ref bool needWaitIdle)
		{
			List<PortBaseMfc> ports = new List<PortBaseMfc>();
			_schema.FunctionBlock.ForEachPort(ports.Add);
			if (hint >= 0 && hint < ports.Count && ports[hint].Name == name)
				return ports[hint];
			int index = ports.FindIndex(p => p.Name == name);
			if (index < 0)
				return null;
			hint = index;
			needWaitIdle = true;
			return ports[index];
		}
	}
}
