using Velvodor.MQTTBase;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Shelly Plus Plug: its DeviceID is the switch id; the switch status comes as JSON on
    /// Topic/status/switch:id, commands "on"/"off" go to Topic/command/switch:id.
    /// </summary>
    public class MQTTShellyPlusPlug : MQTTInputBase
    {
        public MQTTShellyPlusPlug() : base() { }

        public bool? OutputSwitch { get; private set; }
        public double? Voltage1 { get; private set; }
        public double? Current1 { get; private set; }
        public double? ActivePower1 { get; private set; }
        public double? ActiveEnergyOutput1 { get; private set; }
        public double? ActiveEnergyMinute1 { get; private set; }
        public double? ActiveEnergyMinute2 { get; private set; }
        public double? ActiveEnergyMinute3 { get; private set; }
        public double? TemperatureC { get; private set; }

        public override string GetSubscribeTopic()
        {
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            // DeviceID is appended as it stands, so Topic "plus/" with DeviceID 0 gives
            // "plus/status/switch:0". Only that exact topic matches.
            return Topic.TrimEnd('/') + "/status/switch:" + DeviceID;
        }
        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_SPPLGClient(connectInfos, clientInfos);

        protected override bool SetSubscribeTopicAndAddClient()
        {
            if (_clientInfos == null) return false;
            // Follows the same pattern: "plus/" with DeviceID 0 gives "plus/command/switch:0".
            _clientInfos.SetPublishTopic(string.IsNullOrEmpty(Topic) ? string.Empty : Topic.TrimEnd('/') + "/command/switch:" + DeviceID);
            return base.SetSubscribeTopicAndAddClient();
        }

        /// <summary>
        /// status, status.aenergy and status.temperature must not be null. Otherwise the readings
        /// assigned before the failure are already changed and no event is raised.
        /// </summary>
        public void Received(MQTT_SPPLGClient.Root status)
        {
            OutputSwitch = status.output;
            Voltage1 = status.voltage;
            Current1 = status.current;
            ActivePower1 = status.apower;
            ActiveEnergyOutput1 = status.aenergy.total;
            var minutes = status.aenergy.by_minute;
            // A by_minute list shorter than three sets the missing slots to null instead of
            // keeping their old values.
            ActiveEnergyMinute1 = minutes != null && minutes.Count > 0 ? minutes[0] : null;
            ActiveEnergyMinute2 = minutes != null && minutes.Count > 1 ? minutes[1] : null;
            ActiveEnergyMinute3 = minutes != null && minutes.Count > 2 ? minutes[2] : null;
            TemperatureC = status.temperature.tC;
            OnDataReceived();
        }

        public void Switch(bool onOff)
        {
            if (Client is MQTT_SPPLGClient client) client.Switch(onOff);
        }
    }
}
