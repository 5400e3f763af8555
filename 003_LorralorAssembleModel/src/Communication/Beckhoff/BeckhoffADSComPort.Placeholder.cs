namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
	/// <summary>
	/// Stands for BeckhoffADSComPort (in BeckhoffADSComPort.cs) until that file builds; then this file goes.
	/// It reports that it cannot connect.
	/// </summary>
	public class BeckhoffADSComPort : NoComPort
	{
	}
}
