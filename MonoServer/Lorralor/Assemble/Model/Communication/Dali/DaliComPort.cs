namespace Lorralor.Assemble.Model.Communication.Dali
{
	/// <summary>
	/// DALI driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class DaliComPort : NoComPort
	{
		public ConnectionTypes ConnectionType;
	}
}
