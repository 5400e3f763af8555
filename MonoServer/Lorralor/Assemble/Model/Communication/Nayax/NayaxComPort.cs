namespace Lorralor.Assemble.Model.Communication.Nayax
{
	/// <summary>
	/// Nayax payment terminal driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class NayaxComPort : NoComPort
	{
	}
}
