namespace Lorralor.Assemble.Model.Communication.Eap
{
	/// <summary>
	/// EAP Modbus TCP driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class EapModbusTcpComPort : NoComPort
	{
	}
}
