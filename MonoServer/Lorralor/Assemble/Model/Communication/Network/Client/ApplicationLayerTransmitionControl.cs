using System;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Communication.Network.Client
{
	/// <summary>
	/// Framing of the TCP exchange: each frame is a 4-byte little-endian length, then that many
	/// bytes (the type byte and the data).
	/// </summary>
	public static class ApplicationLayerTransmitionControl
	{
		private const int PrefixLength = 4;

		public static bool SendPrefix(Socket socket, byte type, ref byte[] data)
		{
			int length = data == null ? 0 : data.Length;
			byte[] frame = new byte[PrefixLength + 1 + length];
			BitConverter.GetBytes((uint)(length + 1)).CopyTo(frame, 0);
			frame[PrefixLength] = type;
			if (length > 0)
				data.CopyTo(frame, PrefixLength + 1);
			return socket.Send(frame) == frame.Length;
		}

		/// <summary>True when the buffer holds a whole frame.</summary>
		public static bool IsIntegratedDataWaiting(byte[] buffer)
		{
			return buffer != null && buffer.Length >= PrefixLength
				&& buffer.Length - PrefixLength >= BitConverter.ToUInt32(buffer, 0);
		}

		/// <summary>Returns the first frame's type byte and data; the buffer keeps what follows it.</summary>
		public static byte[] ExtractIntegratedDataFromBuffer(ref byte[] buffer)
		{
			int length = (int)BitConverter.ToUInt32(buffer, 0);
			byte[] frame = new byte[length];
			Array.Copy(buffer, PrefixLength, frame, 0, length);
			byte[] rest = new byte[buffer.Length - PrefixLength - length];
			Array.Copy(buffer, PrefixLength + length, rest, 0, rest.Length);
			buffer = rest;
			return frame;
		}
	}
}
