/*
 * Wraps a four-byte payload, mapping DB3 through DB0 onto array indexes 0 through 3 in reverse
 * order, and exposes bit 3 of DB0 as a flag.
 */
using System;

using static Lorralor.Assemble.Model.Common.Bits;

using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
	public class AnswerPacket4BS : AnswerPacket
	{
		public AnswerPacket4BS(EnoceanRadioTypes radioType) : base(radioType)
		{
			// Sized at four so that every Db property index, 0 to 3, stays in range.
			UserData = new Byte[4];
		}

		// 4BS telegram UserData	
		public byte Db0 { get => UserData[3]; set => UserData[3] = value; }
		public byte Db1 { get => UserData[2]; set => UserData[2] = value; }
		public byte Db2 { get => UserData[1]; set => UserData[1] = value; }
		public byte Db3 { get => UserData[0]; set => UserData[0] = value; }

		// D0.3,Bit ,DB0.3
		// Teach-In=0: 0=Teach-in Signal

		// Teach-In=1: 1=Normal event contains data
		public bool IsData { get => IsBitSet(Db0, 3); set => Db0 = SetBit(Db0, 3, value); }
	}
}
