namespace Lorralor.Assemble.Model.Communication.Eap
{
	/// <summary>
	/// EAP Modbus RTU driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class EapModbusComPort : NoComPort
	{
	}
}
