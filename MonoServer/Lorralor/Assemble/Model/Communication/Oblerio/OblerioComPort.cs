namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// Oblerio driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OblerioComPort : NoComPort
	{
		public Modbus.ConnectionTypes ConnectionType;
	}
}
