using System;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	/// <summary>
	/// ESP3 radio packet (type 1). Data: radio type, user data, sender id (4 bytes), status.
	/// Optional data: subtelegram count, destination id (4 bytes), dBm, security level.
	/// </summary>
	public class RadioPacket : ESP3BasicPacket
	{
		public EnoceanRadioTypes RadioType;
		public byte[] UserData = new byte[0];
		public EnoceanId SenderId;
		public byte Status4Bit;
		public byte SubTelNum = 3;
		public EnoceanId DestinationId = EnoceanId.Broadcast;
		public byte Dbm = 0xFF;
		public byte SecurityLevel;

		public RadioPacket(ESP3RawPacket rawPacket) : base(rawPacket)
		{
		}

		public RadioPacket(EnoceanId senderId, EnoceanId destinationId) : base(ESP3RawPacket.TypeRadio)
		{
			SenderId = senderId;
			DestinationId = destinationId;
		}

		public RadioPacket(EnoceanId senderId, byte subTelNum, EnoceanId destinationId, byte dBm, byte securityLevel)
			: this(senderId, destinationId)
		{
			SubTelNum = subTelNum;
			Dbm = dBm;
			SecurityLevel = securityLevel;
		}

		/// <summary>
		/// Data is laid out as radio type, user data, a 4-byte sender id, then status. For example,
		/// 10 bytes give user data at 1..4, the sender id at 5..8 and the status at 9. Fewer than 6
		/// bytes make the array size negative and throw.
		/// </summary>
		protected internal override void ParseData()
		{
			byte[] data = Payload.Data;
			RadioType = (EnoceanRadioTypes)data[0];
			UserData = new byte[data.Length - 6];
			Array.Copy(data, 1, UserData, 0, UserData.Length);
			SenderId = EnoceanId.FromBytes(data, data.Length - 5);
			Status4Bit = data[data.Length - 1];
		}

		/// <summary>
		/// Only the user data is stored here; FrameData wraps it with the radio type, sender id and
		/// status, 6 bytes more.
		/// </summary>
		protected internal override void FillData()
		{
			Payload.Data = UserData;
		}

		protected internal override byte[] FrameData(byte[] data)
		{
			byte[] framed = new byte[data.Length + 6];
			framed[0] = (byte)RadioType;
			Array.Copy(data, 0, framed, 1, data.Length);
			Array.Copy(SenderId.ToBytes(), 0, framed, data.Length + 1, 4);
			framed[framed.Length - 1] = Status4Bit;
			return framed;
		}

		protected internal override void ParseOptionalData()
		{
			byte[] opt = Payload.OptionalData;
			// Shorter optional data leaves all four fields at their current values, which are the
			// defaults on a received packet.
			if (opt.Length < 7)
				return;
			SubTelNum = opt[0];
			DestinationId = EnoceanId.FromBytes(opt, 1);
			Dbm = opt[5];
			SecurityLevel = opt[6];
		}

		protected internal override void FillOptionalData()
		{
			byte[] destination = DestinationId.ToBytes();
			Payload.OptionalData = new byte[] { SubTelNum, destination[0], destination[1], destination[2], destination[3], Dbm, SecurityLevel };
		}
	}
}
