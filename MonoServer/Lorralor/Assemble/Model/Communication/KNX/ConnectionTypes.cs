namespace Lorralor.Assemble.Model.Communication.KNX
{
	/// <summary>
	/// How the KNX driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		IP = 0,
		TinySerial = 1,
	}
}
