namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// Oblerio SRC driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class SRCComPort : NoComPort
	{
	}
}
