namespace Lorralor.Assemble.Model.Communication.KNX
{
	/// <summary>
	/// KNX driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class KNXComPort : NoComPort
	{
		public ConnectionTypes ConnectionType;
	}
}
