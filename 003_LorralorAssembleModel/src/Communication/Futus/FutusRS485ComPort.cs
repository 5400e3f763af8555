namespace Lorralor.Assemble.Model.Communication.Futus
{
	/// <summary>
	/// Futus RS-485 driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class FutusRS485ComPort : NoComPort
	{
		public FutusRS485ComPort(Linux.IConnectRS485 connection)
		{
		}
	}
}
