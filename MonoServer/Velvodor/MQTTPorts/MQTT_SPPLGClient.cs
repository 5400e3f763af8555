/*
 * Deserializes a plug status JSON into the nested Root type and hands it to the running
 * MQTTShellyPlusPlug registered under the message's numeric id as text. Messages lacking source,
 * aenergy or temperature are rejected, with a StatusInfo naming what is absent. Switch publishes
 * "on" or "off" on this client.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

using Velvodor.MQTTBase;


namespace Velvodor.MQTTPorts
{
    public class MQTT_SPPLGClient : MQTT_ClientBase
    {
        #region Construction 

        public MQTT_SPPLGClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
        }

        #endregion
        #region Message handling device -> client  

        public override void Received(string jsonMessage, string topic)
        {
            var json = JsonConvert.DeserializeObject<Root>(jsonMessage);

            // When both aenergy and temperature are null, the status reads "AenergyTemperature
            // empty!".
            if (json == null || string.IsNullOrEmpty(json.source)
                      || json.aenergy == null || json.temperature == null)
            {
                if (json == null || string.IsNullOrEmpty(json.source))
                {
                    StatusInfo = "Receive Message does not contain source info!";
                }
                else
                    StatusInfo = (json.aenergy == null ? $"Aenergy"    : string.Empty)
                               + (json.temperature == null ? $"Temperature" : string.Empty) 
                               + $" empty!";
                return;
            }

            // The id is a JSON number, so device keys must be its decimal text: id 0 looks up "0",
            // and a missing id deserializes to 0.
            var id = json.id.ToString();

            if (RunningDevices.ContainsKey(id))
            {
                // A running entry of another type is skipped without setting a status.
                if (RunningDevices[id] is MQTTShellyPlusPlug device)
                {
                    device.Received(json);
                }
            }
            else
            {
                StatusInfo = "Device " + id + " not defined";
            }
        }

        #endregion
        #region Functions

        public void Switch(bool onOff)
        {
            MQTTDeviceManager.PublishValues(this, onOff ? $"on" : "off");
        }

        #endregion

        #region Help functions
        /// <summary>
        /// Property names match the JSON keys as they stand, since no JsonProperty attributes are
        /// given.
        /// </summary>
        public class Aenergy
        {
            public double total { get; set; }
            public List<double> by_minute { get; set; }
            public int minute_ts { get; set; }
        }

        public class Root
        {
            public int id { get; set; }
            public string source { get; set; }
            public bool output { get; set; }
            public double apower { get; set; }
            public double voltage { get; set; }
            public double current { get; set; }
            public Aenergy aenergy { get; set; }
            public Temperature temperature { get; set; }
        }

        public class Temperature
        {
            public double tC { get; set; }
            public double tF { get; set; }
        }




        #endregion
    }
}
