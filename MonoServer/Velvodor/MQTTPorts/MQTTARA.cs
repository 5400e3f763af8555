/*
 * Maps one MQTT input to a JSON message holding a station id, a timestamp and an array of
 * readings, each with id, value and unit. MQTTARA supplies the subscribe topic and an
 * MQTT_ARAClient, and its Received stores the parsed message in Root and then calls
 * OnDataReceived.
 */
using Newtonsoft.Json;
using Velvodor.MQTTBase;
using System;

namespace Velvodor.MQTTPorts
{
    public class MQTTARA : MQTTInputBase
    {
        public MQTTARAmatic Root { get; private set; }

        public MQTTARA() : base() { }

        public override string GetSubscribeTopic()
        {
            // A null Topic comes back as an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            return Topic;
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_ARAClient(connectInfos, clientInfos);

        public void Received(MQTTARAmatic root)
        {
            // Root is assigned before OnDataReceived runs, so anything reached from that call that
            // reads Root sees this message.
            Root = root;
            OnDataReceived();
        }
    }

    public class MQTTARAdata
    {
        [JsonProperty("unit")]
        public string Unit { get; set; }

        [JsonProperty("id")]
        public int MeterId { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

    }
    public class MQTTARAmatic
    {
        [JsonProperty("timestamp")]
        public DateTime UtcTime { get; set; }

        [JsonProperty("stationId")]
        public string DeviceID { get; set; }

        [JsonProperty("data")]
        public MQTTARAdata[] Data { get; set; }
    }
}
