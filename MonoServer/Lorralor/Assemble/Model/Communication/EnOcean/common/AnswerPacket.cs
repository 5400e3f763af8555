using System;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
	/// <summary>
	/// User data of a telegram sent to a device, with its radio type; SendSMACK sends it as the
	/// reply to the device's smart-acknowledge request instead of at once.
	/// </summary>
	public class AnswerPacket
	{
		public EnoceanRadioTypes RadioType;
		public Byte[] UserData = new Byte[0];
		public bool SendSMACK;

		public AnswerPacket(EnoceanRadioTypes radioType)
		{
			RadioType = radioType;
		}
	}

}
