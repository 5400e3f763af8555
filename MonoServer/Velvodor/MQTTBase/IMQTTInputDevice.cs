using Newtonsoft.Json.Linq;

namespace Velvodor.MQTTBase
{
    /// <summary>
    /// A device fed by an MQTT client: the manager keys it by DeviceID in its client and pushes
    /// status texts to it.
    /// </summary>
    public abstract class IMQTTInputDevice
    {
        public abstract string StatusInfo { get; set; }
        public abstract MQTT_ClientBase Client { get; set; }
        public abstract string DeviceID { get; set; }

        public abstract void OnStatusChanged();
        public abstract void Dispose();
        public abstract MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos);

        /// <summary>
        /// LoRa messages routed by device EUI; devices that take none ignore them.
        /// </summary>
        public virtual void HandleIncomingLoRaMessage(JObject message)
        {
        }
    }
}
