namespace Lorralor.Assemble.Model.Communication.DundH
{
	/// <summary>
	/// D+H driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class DundHComPort : NoComPort
	{
	}
}
