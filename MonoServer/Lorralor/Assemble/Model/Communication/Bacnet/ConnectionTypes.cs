namespace Lorralor.Assemble.Model.Communication.Bacnet
{
	/// <summary>
	/// How the Bacnet driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		IP = 0,
	}
}
