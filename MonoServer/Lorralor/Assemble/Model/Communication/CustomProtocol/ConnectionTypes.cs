namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// How the CustomProtocol driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		Ethernet = 0,
		Serial = 1,
	}
}
