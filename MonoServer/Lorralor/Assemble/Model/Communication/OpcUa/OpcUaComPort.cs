namespace Lorralor.Assemble.Model.Communication.OpcUa
{
	/// <summary>
	/// OPC UA driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OpcUaComPort : NoComPort
	{
	}
}
