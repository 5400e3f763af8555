namespace Lorralor.Assemble.Model.Communication.Dali
{
	/// <summary>
	/// How the Dali driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		TCP = 0,
		RS232 = 1,
	}
}
