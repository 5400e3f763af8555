namespace Lorralor.Assemble.Model.Communication.MBus
{
	/// <summary>
	/// M-Bus driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class MBus : NoComPort
	{
	}
}
