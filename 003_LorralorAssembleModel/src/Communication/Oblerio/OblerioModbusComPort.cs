namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// Oblerio Modbus driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OblerioModbusComPort : NoComPort
	{
		public Modbus.ConnectionTypes ConnectionType;
	}
}
