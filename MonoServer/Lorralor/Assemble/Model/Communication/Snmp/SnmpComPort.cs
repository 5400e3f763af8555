namespace Lorralor.Assemble.Model.Communication.Snmp
{
	/// <summary>
	/// SNMP driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class SnmpComPort : NoComPort
	{
	}
}
