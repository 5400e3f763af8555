namespace Lorralor.Assemble.Model.Communication.MQTT
{
	/// <summary>
	/// MQTT driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class MQTTComPort : NoComPort
	{
	}
}
