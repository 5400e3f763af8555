namespace Lorralor.Assemble.Model.Communication.Bacnet
{
	/// <summary>
	/// Stands for BacnetComPort (in BacnetComPort.cs) until that file builds; then this file goes.
	/// It reports that it cannot connect.
	/// </summary>
	public class BacnetComPort : NoComPort
	{
		public ConnectionTypes ConnectionType;
	}
}
