namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// Custom protocol driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class CustomComPort : NoComPort
	{
		public ConnectionTypes ConnectionType;
	}
}
