/*
 * Creates a packet fixed to RadioVLD_D2 whose UserData array takes the caller's length; the
 * one-argument constructor chains with SendSMACK set to false.
 */
using System;

using static Lorralor.Assemble.Model.Common.Bits;

using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
	public class AnswerPacketVLD : AnswerPacket
	{       
		public AnswerPacketVLD(Int32 length ,bool sendSMACK ) : base(EnoceanRadioTypes.RadioVLD_D2)
		{
			UserData = new Byte[length];
			this.SendSMACK = sendSMACK;
		}
		public AnswerPacketVLD(Int32 length) : this(length,  false)
		{          
        }
    }       
}
