namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// Oblerio SRC extension driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class OblerioSrcExtComPort : NoComPort
	{
		public Modbus.ConnectionTypes ConnectionType;
	}
}
