namespace Lorralor.Assemble.Model.Communication.Phoenix
{
	/// <summary>
	/// Phoenix AXL driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class PhoenixAxlComPort : NoComPort
	{
		public PhoenixAxlComPort(ushort interfaceID)
		{
		}
	}
}
