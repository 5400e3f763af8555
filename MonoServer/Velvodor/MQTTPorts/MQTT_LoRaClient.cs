/*
 * Routes each LoRa sensor JSON object to the running MQTTLoRaBase device whose key matches its
 * Sensor_Name value, passing the whole parsed object; unknown names only set StatusInfo.
 */
using Velvodor.MQTTBase;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Linq;

namespace Velvodor.MQTTPorts
{
    public class MQTT_LoRaClient : MQTT_ClientBase
    {
        #region Construction 

        public MQTT_LoRaClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {
        }
        #endregion
        #region Message handling client -> device  

        public override void Received(string jsonMessage, string topic)
        {
            // SetEnergyMonitorValue (received as jsonMessage) data from LoRA contains
            //  { "Sensor_Name": "New Device  -  7A03","Temperature": 36.9,"Humidity": 46.0, "Voltage": 3.179, "LQI": 147  } 

            var data = JObject.Parse(jsonMessage);

            // Nothing is caught, so a message without Sensor_Name throws here, just as invalid
            // JSON throws at the parse above.
            string name = data["Sensor_Name"].ToString();

            if (RunningDevices.ContainsKey(name))
            {
                var dev = (MQTTLoRaBase)RunningDevices[name];
                dev.Received(data);
            }
            else
            {
                StatusInfo = "Device " + name + " not defined";
            }
        }


        #endregion
    }
}
