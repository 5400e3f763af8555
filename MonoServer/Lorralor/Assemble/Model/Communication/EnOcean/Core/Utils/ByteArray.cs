using System;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils
{
	/// <summary>
	/// Fixed-size byte buffer filled from the front; multi-byte values are big-endian, as ESP3 sends them.
	/// </summary>
	public class ByteArray
	{
		private int _count;

		public byte[] Array { get; private set; }

		public ByteArray(int size)
		{
			Array = new byte[size];
		}

		public void AddByte(byte value)
		{
			Array[_count++] = value;
		}

		public void AddBytes(byte[] values)
		{
			System.Array.Copy(values, 0, Array, _count, values.Length);
			_count += values.Length;
		}

		public static uint GetUint(byte[] data, int offset)
		{
			return (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
		}
	}
}
