namespace Lorralor.Assemble.Model.Communication.Modbus
{
	/// <summary>
	/// How the Modbus driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		TCP = 0,
		RTU = 1,
		IP = 2,
	}
}
