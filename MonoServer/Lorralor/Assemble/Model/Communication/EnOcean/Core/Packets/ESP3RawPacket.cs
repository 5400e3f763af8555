using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	/// <summary>
	/// One ESP3 frame: sync byte 0x55, data length (2 bytes), optional length, packet type, CRC8 of
	/// those four header bytes, data, optional data, CRC8 of data and optional data.
	/// </summary>
	public class ESP3RawPacket
	{
		public const byte SyncByte = 0x55;
		public const byte TypeRadio = 1;
		public const byte TypeResponse = 2;
		public const byte TypeEvent = 4;
		public const byte TypeCommonCommand = 5;
		public const byte TypeSmartAckCommand = 6;

		public byte PacketType;
		public byte[] Data;
		public byte[] OptionalData;

		public ESP3RawPacket(byte packetType, byte[] data, byte[] optionalData)
		{
			PacketType = packetType;
			Data = data;
			OptionalData = optionalData ?? new byte[0];
		}

		public byte[] ToBytes()
		{
			byte[] frame = new byte[7 + Data.Length + OptionalData.Length];
			frame[0] = SyncByte;
			frame[1] = (byte)(Data.Length >> 8);
			frame[2] = (byte)Data.Length;
			frame[3] = (byte)OptionalData.Length;
			frame[4] = PacketType;
			frame[5] = Crc8(frame, 1, 4);
			Array.Copy(Data, 0, frame, 6, Data.Length);
			Array.Copy(OptionalData, 0, frame, 6 + Data.Length, OptionalData.Length);
			frame[frame.Length - 1] = Crc8(frame, 6, Data.Length + OptionalData.Length);
			return frame;
		}

		/// <summary>
		/// Takes the next whole frame from the front of buffer. Bytes before a sync byte, and a sync
		/// byte whose header CRC does not match, are skipped; a frame whose data CRC does not match is
		/// removed and dropped (badFrames counts it). Returns null while no whole frame is there.
		/// </summary>
		public static ESP3RawPacket Take(List<byte> buffer, ref int badFrames)
		{
			while (buffer.Count > 0)
			{
				int sync = buffer.IndexOf(SyncByte);
				if (sync < 0)
				{
					buffer.Clear();
					return null;
				}
				buffer.RemoveRange(0, sync);
				if (buffer.Count < 6)
					return null;
				byte[] header = buffer.GetRange(0, 6).ToArray();
				if (Crc8(header, 1, 4) != header[5])
				{
					buffer.RemoveAt(0);
					continue;
				}
				int dataLength = (header[1] << 8) | header[2];
				int total = 7 + dataLength + header[3];
				if (buffer.Count < total)
					return null;
				byte[] frame = buffer.GetRange(0, total).ToArray();
				buffer.RemoveRange(0, total);
				if (Crc8(frame, 6, total - 7) != frame[total - 1])
				{
					badFrames++;
					continue;
				}
				byte[] data = new byte[dataLength];
				byte[] optionalData = new byte[header[3]];
				Array.Copy(frame, 6, data, 0, dataLength);
				Array.Copy(frame, 6 + dataLength, optionalData, 0, optionalData.Length);
				return new ESP3RawPacket(header[4], data, optionalData);
			}
			return null;
		}

		/// <summary>
		/// CRC8 with polynomial x^8 + x^2 + x + 1 (0x07), start value 0.
		/// </summary>
		public static byte Crc8(byte[] data, int offset, int count)
		{
			byte crc = 0;
			for (int i = offset; i < offset + count; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
			}
			return crc;
		}
	}
}
