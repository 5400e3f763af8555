using System.IO;
using Lorralor.Assemble.Model.Common;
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
}
