namespace Lorralor.Assemble.Model.Communication.Phoenix
{
	/// <summary>
	/// Phoenix Modbus TCP driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class PhoenixModbusComPort : NoComPort
	{
		public Modbus.ConnectionTypes ConnectionType;
	}
}
