using Velvodor.MQTTBase;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Shelly Plug: receives every value below its topic and switches its relay with "on"/"off"
    /// on the relay's command topic.
    /// </summary>
    public class MQTTShellyPlug : MQTTInputBase
    {
        private bool? _outputSwitch;
        private double? _activePower1;
        private double? _activeEnergyOutput1;

        public MQTTShellyPlug() : base() { }

        /// <summary>
        /// Relay state as last reported; null until the plug reported it.
        /// </summary>
        public bool? OutputSwitch
        {
            get { return _outputSwitch; }
            set { _outputSwitch = value; OnDataReceived(); }
        }
        public double? ActivePower1
        {
            get { return _activePower1; }
            set { _activePower1 = value; OnDataReceived(); }
        }
        public double? ActiveEnergyOutput1
        {
            get { return _activeEnergyOutput1; }
            set { _activeEnergyOutput1 = value; OnDataReceived(); }
        }

        public override string GetSubscribeTopic()
        {
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            return Topic.TrimEnd('/') + "/#";
        }
        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_SHPLGClient(connectInfos, clientInfos);

        protected override bool SetSubscribeTopicAndAddClient()
        {
            if (_clientInfos == null) return false;
            _clientInfos.SetPublishTopic(string.IsNullOrEmpty(Topic) ? string.Empty : Topic.TrimEnd('/') + "/relay/0/command");
            return base.SetSubscribeTopicAndAddClient();
        }

        public void Switch(bool onOff)
        {
            if (Client is MQTT_SHPLGClient client) client.Switch(onOff);
        }
    }
}
