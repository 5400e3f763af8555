using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// A timetable sent by the configuration: where it is kept (prefix, device, method), when it
	/// was updated and the serialized Timetable.
	/// </summary>
	public class TimetablePack
	{
		public string Prefix = string.Empty;
		public string Device = string.Empty;
		public string Method = string.Empty;
		public DateTime UpdatedOnUtc;
		public byte[] Value = new byte[0];

		public static TimetablePack DeSerialize(SerializeMfc serializer, byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				byte b = (byte)stream.ReadByte();
				if (b != 1)
				{
					throw new NotSupportedException("TimetablePack - Version: " + b.ToString());
				}
				TimetablePack pack = new TimetablePack();
				pack.Prefix = serializer.DeSerializeString(stream);
				pack.Device = serializer.DeSerializeString(stream);
				pack.Method = serializer.DeSerializeString(stream);
				pack.UpdatedOnUtc = serializer.DeSerializeDateTime(stream);
				pack.Value = serializer.DeSerializeByteArray(stream);
				return pack;
			}
		}
	}
}
