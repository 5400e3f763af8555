using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	/// <summary>
	/// One-byte telegram; bit 3 of Db0 clear marks a teach-in telegram.
	/// </summary>
	public class RadioPacket1BS : RadioPacket
	{
		public byte Db0;
		public bool IsData;

		public RadioPacket1BS(ESP3RawPacket rawPacket) : base(rawPacket)
		{
		}

		public RadioPacket1BS(EnoceanId senderId, EnoceanRadioTypes radioType, EnoceanId destinationId) : base(senderId, destinationId)
		{
			RadioType = radioType;
		}

		/// <summary>
		/// Only subclasses set Db0 and IsData; this class reads nothing beyond the base layout.
		/// </summary>
		protected internal override void ParseData()
		{
			base.ParseData();
		}
	}
}
