namespace Lorralor.Assemble.Model.Communication.MecMeter
{
	/// <summary>
	/// MEC meter driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class MecMeterComPort : NoComPort
	{
	}
}
