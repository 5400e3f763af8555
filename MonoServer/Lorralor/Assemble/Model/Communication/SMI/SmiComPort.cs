namespace Lorralor.Assemble.Model.Communication.SMI
{
	/// <summary>
	/// SMI driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class SmiComPort : NoComPort
	{
	}
}
