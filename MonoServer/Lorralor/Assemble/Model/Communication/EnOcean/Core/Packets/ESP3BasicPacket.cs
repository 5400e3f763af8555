namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	/// <summary>
	/// A typed ESP3 packet over its frame (Payload). A received frame is parsed at construction;
	/// GetBytes fills the frame from the fields and frames it.
	/// </summary>
	public abstract class ESP3BasicPacket
	{
		public ESP3RawPacket Payload;

		protected ESP3BasicPacket(byte packetType)
		{
			Payload = new ESP3RawPacket(packetType, new byte[0], new byte[0]);
		}

		protected ESP3BasicPacket(ESP3RawPacket rawPacket)
		{
			Payload = rawPacket;
			ParseData();
			ParseOptionalData();
		}

		public byte[] GetBytes()
		{
			FillData();
			FillOptionalData();
			return new ESP3RawPacket(Payload.PacketType, FrameData(Payload.Data), Payload.OptionalData).ToBytes();
		}

		/// <summary>
		/// The data block as sent; packets that add fields around what FillData writes do it here.
		/// </summary>
		protected internal virtual byte[] FrameData(byte[] data)
		{
			return data;
		}

		protected internal abstract void ParseData();

		protected internal abstract void FillData();

		protected internal abstract void ParseOptionalData();

		protected internal abstract void FillOptionalData();
	}
}
