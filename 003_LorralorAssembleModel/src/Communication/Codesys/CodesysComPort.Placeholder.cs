namespace Lorralor.Assemble.Model.Communication.Codesys
{
	/// <summary>
	/// Stands for CodesysComPort (in CodesysComPort.cs) until that file builds; then this file goes.
	/// It reports that it cannot connect.
	/// </summary>
	public class CodesysComPort : NoComPort
	{
	}
}
