namespace Lorralor.Assemble.Model.Communication.Modbus
{
	/// <summary>
	/// Stands for ModbusComPort (in ModbusComPort.cs) until that file builds; then this file goes.
	/// It reports that it cannot connect.
	/// </summary>
	public class ModbusComPort : NoComPort
	{
		public ConnectionTypes ConnectionType;
	}
}
