using System.Collections.Generic;
using MQTTnet;
using MQTTnet.Implementations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Base for broker clients that route each incoming message to the device registered under its
    /// identifier; subclasses decide how the identifier is read from the message.
    /// </summary>
    public abstract class MQTT_Client
    {
        /// <summary>
        /// All connection settings are plain fields with no validation; null or zero values are
        /// stored as given.
        /// </summary>
        private string clientId;
        /// <summary>
        /// MQTT Client ID
        /// </summary>
        public string ClientId { get => clientId; set => clientId = value; }

        /// <summary>
        /// Unlike the Port property, this value is not checked against the port, so both must be
        /// set consistently by the caller.
        /// </summary>
        private string brokerUrl;
        /// <summary>
        /// URL of the MQTT Broker
        /// </summary>
        public string BrokerUrl { get => brokerUrl; set => brokerUrl = value; }

        private string user;
        /// <summary>
        /// MQTT User name
        /// </summary>
        public string User { get => user; set => user = value; }

        private int port;
        /// <summary>
        /// MQTT Connection Port
        /// </summary>
        public int Port { get => port; set => port = value; }

        private string topic;
        /// <summary>
        /// Topic of the MQTT Server
        /// </summary>
        public string Topic { get => topic; set => topic = value; }

        private string password;
        /// <summary>
        /// Password of the MQTT connectionen
        /// </summary>
        public string Password { get => password; set => password = value; }

        /// <summary>
        /// Only stored here; nothing in this class applies it to a connection.
        /// </summary>
        private bool withTLS;
        /// <summary>
        /// Does the MQTT Connection use TLS? True or False
        /// </summary>
        public bool WithTLS { get => withTLS; set => withTLS = value; }

        /// <summary>
        /// Overwritten rather than appended, so only the latest note is kept.
        /// </summary>
        private string statusInfo;
        /// <summary>
        /// General outputs of the client
        /// </summary>
        public string StatusInfo { get => statusInfo; set => statusInfo = value; }

        /// <summary>
        /// Not created by this class; it stays null until assigned from outside.
        /// </summary>
        private IMqttClient mqqtClient;
        /// <summary>
        /// Reference of the MQTT Client
        /// </summary>
        public IMqttClient MqttClient { get => mqqtClient; set => mqqtClient = value; }

        //-------------------------------------------------------------

        /// <summary>
        /// Ticks of the last Receive Event
        /// </summary>
        private long lastReceive;
        /// <summary>
        /// Ticks of the last Receive Event
        /// </summary>
        internal long GetLastReceive() { return lastReceive; }
        /// <summary>
        /// Ticks of the last Receive Event
        /// </summary>
        internal void SetLastReceive(long value) { lastReceive = value; }


        //-------------------------------------------------------------


        /// <summary>
        /// Flag and indicator for the status of the Connection retraial process
        /// </summary>
        private bool retryActiv;
        /// <summary>
        /// Flag and indicator for the status of the Connection retraial process
        /// </summary>
        internal bool RetryActiv() { return retryActiv; }
        /// <summary>
        /// Flag and indicator for the status of the Connection retraial process
        /// </summary>
        internal void SetRetryActiv(bool value) { retryActiv = value; }


        //-------------------------------------------------------------


        private Dictionary<string, IMQTTInputDevice> runningDevices;
        /// <summary>
        /// List all currently configured MQTT Devices
        /// </summary>
        public Dictionary<string, IMQTTInputDevice> RunningDevices { get => runningDevices; set => runningDevices = value; }


        /// <summary>
        /// Process of the received MQTT Messages
        /// </summary>
        public abstract void Received(string jsonMessage);
        

        /// <summary>
        /// Constructor for the MQTT Client
        /// </summary>
        public MQTT_Client()
        {
            // Created here so lookups in Received never see a null dictionary; replacing it
            // through the setter with null would break that. Keys are matched with the default
            // ordinal, case-sensitive string comparison.
            RunningDevices = new Dictionary<string, IMQTTInputDevice> { };
        }

    }
}
