namespace Lorralor.Assemble.Model.Communication.Consolinno
{
	/// <summary>
	/// Consolinno Modbus TCP driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class ConsolinnoModbusTcpComPort : NoComPort
	{
	}
}
