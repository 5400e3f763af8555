using Newtonsoft.Json;
using Velvodor.MQTTBase;
using System;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// A ARA MQTT Client
    /// </summary>
    public class MQTT_ARAClient : MQTT_ClientBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MQTT_ARAClient"/> class.
        /// </summary>
        /// <param name="connectInfos">The connect infos.</param>
        /// <param name="infos">The infos.</param>
        public MQTT_ARAClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {
        }

        /// <summary>
        /// Received method for the DeviceManager (overwritten)
        /// </summary>
        /// <param name="jsonMessage">The json message.</param>
        /// <param name="topic">The topic.</param>
        public override void Received(string jsonMessage, string topic)
        {
            // Any failure, from unreadable JSON to a device of another type under this ID, only
            // sets StatusInfo and is never rethrown to the caller.
            try
            {
                MQTTARAmatic message = JsonConvert.DeserializeObject<MQTTARAmatic>(jsonMessage);
                // The topic is ignored, so the target device is chosen only by the DeviceID inside
                // the message.
                if (RunningDevices.ContainsKey(message.DeviceID))
                    ((MQTTARA)RunningDevices[message.DeviceID]).Received(message);
                else
                    StatusInfo = "Received DeviceID: " + message.DeviceID + " missing!";
            }
            catch (Exception ex)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("Received", ex);
            }
        }
    }
}
