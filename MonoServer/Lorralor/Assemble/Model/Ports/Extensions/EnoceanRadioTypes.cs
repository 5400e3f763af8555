namespace Lorralor.Assemble.Model.Ports.Extensions
{
	/// <summary>
	/// Radio telegram types (RORG), the first data byte of an ESP3 radio packet.
	/// </summary>
	public enum EnoceanRadioTypes : byte
	{
		RadioRPS_F6 = 0xF6,
		RadioBS1_D5 = 0xD5,
		RadioBS4_A5 = 0xA5,
		RadioVLD_D2 = 0xD2,
	}
}
