namespace Lorralor.Assemble.Model.Communication.OCPP
{
	/// <summary>
	/// OCPP driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OCPPComPort : NoComPort
	{
	}
}
