using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	/// <summary>
	/// Repeated switch telegram: one data byte; the status byte carries the T21 and NU bits.
	/// </summary>
	public class RadioPacketRPS : RadioPacket
	{
		public byte Db0;

		public RadioPacketRPS(ESP3RawPacket rawPacket) : base(rawPacket)
		{
		}

		public RadioPacketRPS(EnoceanId senderId, EnoceanRadioTypes radioType, EnoceanId destinationId) : base(senderId, destinationId)
		{
			RadioType = radioType;
		}

		protected internal override void ParseData()
		{
			base.ParseData();
		}
	}
}
