using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>
	/// Data of a vehicle port sent to the server: the vehicle number from its readiness
	/// connector, -1 when there is none.
	/// </summary>
	public class VehiclePortData : ISerializeMfc
	{
		private const byte DataVersion = 1;

		public int ID = -1;

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(DataVersion);
			stream.Write(serializer.SerializeInt(ID));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			int dataVersion = stream.ReadByte();
			if (dataVersion != DataVersion)
			{
				throw new NotSupportedException("DataVersion != 1:" + dataVersion.ToString());
			}
			ID = serializer.DeSerializeInt(stream);
		}
	}
}
