namespace Lorralor.Assemble.Model.Communication.Raspberry
{
	/// <summary>
	/// Raspberry I/O driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class RaspberryComPort : NoComPort
	{
	}
}
