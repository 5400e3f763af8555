namespace Lorralor.Assemble.Model.Communication.OpcXml
{
	/// <summary>
	/// OPC XML driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OpcXmlComPort : NoComPort
	{
	}
}
