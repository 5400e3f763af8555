using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Address
{
	/// <summary>
	/// 32-bit EnOcean device id; FFFFFFFF addresses every device.
	/// </summary>
	public class EnoceanId
	{
		public static readonly EnoceanId Broadcast = new EnoceanId(0xFFFFFFFF);

		public uint Value;

		public EnoceanId(uint value)
		{
			Value = value;
		}

		public static EnoceanId FromUint(uint value)
		{
			return new EnoceanId(value);
		}

		public static EnoceanId FromBytes(byte[] data, int offset)
		{
			return new EnoceanId(ByteArray.GetUint(data, offset));
		}

		public byte[] ToBytes()
		{
			// Big-endian: 0x0180A1B2 gives 01 80 A1 B2.
			return new byte[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value };
		}

		public override bool Equals(object obj)
		{
			EnoceanId other = obj as EnoceanId;
			return other != null && other.Value == Value;
		}

		public override int GetHashCode()
		{
			// Unchecked cast: 0xFFFFFFFF hashes to -1.
			return (int)Value;
		}

		public override string ToString()
		{
			return Value.ToString("X8");
		}
	}
}
