/*
 * Parses a message holding a devices array and forwards each entry's data token to the running
 * MQTTEnergyRadarMeter registered under that entry's name. Nothing is caught, so invalid JSON or a
 * missing devices array throws to the caller.
 */
using Velvodor.MQTTBase;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Linq;

namespace Velvodor.MQTTPorts
{
    public class MQTT_ERMClient : MQTT_ClientBase
    {
        public MQTT_ERMClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {
        }

        #region Message handling client -> device  

        public override void Received(string jsonMessage, string topic)
        {
            var obj = JObject.Parse(jsonMessage);
            var dev = obj["devices"];

            // An unknown name doesn't stop the loop; StatusInfo ends up naming the last unknown
            // one.
            for (int i = 0; i < dev.Count(); i++)
            {
                string name = (string)dev[i]["name"];
                if(RunningDevices.ContainsKey(name))
                {
                    var data = dev[i]["data"];
                    ((MQTTEnergyRadarMeter)RunningDevices[name]).Received(data);
                }
                else
                {
                    StatusInfo = "Device " + name + " not defined";
                }

            }
        }
        #endregion
    }
}
