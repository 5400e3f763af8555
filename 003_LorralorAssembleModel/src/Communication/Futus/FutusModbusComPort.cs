namespace Lorralor.Assemble.Model.Communication.Futus
{
	/// <summary>
	/// Futus Modbus driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class FutusModbusComPort : NoComPort
	{
		public Modbus.ConnectionTypes ConnectionType;
	}
}
