using Newtonsoft.Json;
using Velvodor.MQTTBase;
using System;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// A SHRDZM MQTT Client
    /// </summary>
    public class MQTT_SHRDZMClient : MQTT_ClientBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MQTT_SHRDZMClient"/> class.
        /// </summary>
        /// <param name="connectInfos">The connect infos.</param>
        /// <param name="infos">The infos.</param>
        public MQTT_SHRDZMClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {
        }

        /// <summary>
        /// Received method for the DeviceManager (overwritten)
        /// </summary>
        /// <param name="jsonMessage">The json message.</param>
        /// <param name="topic">The topic.</param>
        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                MQTTSHRDZMRoot message;
                // A payload containing "1-0:" is read with full OBIS keys, anything else with
                // short keys. The match must come after position 0, which holds for JSON starting
                // with a brace.
                if (jsonMessage.IndexOf("1-0:") > 0)
                    message = JsonConvert.DeserializeObject<MQTTSHRDZMRootFullOBIS>(jsonMessage);
                else message = JsonConvert.DeserializeObject<MQTTSHRDZMRootShortOBIS>(jsonMessage);

                // Both shapes share the MQTTSHRDZMRoot base, so lookup and dispatch work the same
                // for either.
                if (RunningDevices.ContainsKey(message.DeviceID))
                    ((MQTTSHRDZM)RunningDevices[message.DeviceID]).Received(message);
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
