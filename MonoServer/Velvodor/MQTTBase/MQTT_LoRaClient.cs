using System;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Implementations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Class to handle Incoming MQTT Requests. Tailored to LoRa
    /// </summary>
    public class MQTT_LoRaClient : MQTT_Client
    {
        /// <summary>
        /// Constructor of the class
        /// </summary>
        public MQTT_LoRaClient() : base()
        {
        }

        /// <summary>
        /// Process the received MQTT Message
        /// </summary>
        public override void Received(string jsonMessage)
        {
            // Stamped before parsing, so a message that fails to parse still counts as received.
            // Ticks are UTC, 10,000 per millisecond.
            SetLastReceive(DateTime.UtcNow.Ticks);

            // Invalid JSON throws here; a missing end_device_ids or dev_eui gives a null reference
            // on the next line.
            JObject o = JObject.Parse(jsonMessage);
            string orgDevID = o["end_device_ids"]["dev_eui"].ToString();

            //Begin Send to Corresponding Device 
            if (RunningDevices.ContainsKey(orgDevID))
            {
                RunningDevices[orgDevID].HandleIncomingLoRaMessage(o);
            }
            else
            {
                // An unknown device does not throw; the message is dropped and only this note
                // records it.
                StatusInfo = "No device found for device eui \"" + orgDevID + "\" ... Doing nothing";
            }
            //End Send to Corresponding Device 

        }
    }
}
