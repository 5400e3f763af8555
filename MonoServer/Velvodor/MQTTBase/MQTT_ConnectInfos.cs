using System.Collections.Generic;
using MQTTnet;

namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Class for storing connection info used between broker and class / namespace
    /// </summary>
    public class MQTT_ConnectInfos
    {
        #region private
        private bool _ControllerHasTLSSupport;
        private bool _ControllerHasIPV6Support;
        private string _ClientId;
        private string _BrokerUrl;
        private string _UserName;
        private string _Password;
        private int _BrokerPort;
        private bool _WithTLS;
        private bool _AllowPublishClientState;
        private string _CertificateName;
        private int _ConnectTimeout;
        private int _HeartbeatDelay;
        private string _HeartbeatMessage;

        private List<MQTT_ClientBase> _clients;
        private MQTT_Connection _connection;
        private object _lockObject;

        private string _statusInfo;

        #endregion private

        /// <summary>
        /// Constructor
        /// </summary>
        public MQTT_ConnectInfos()
        {
            // Both values count in units whose meaning is set by the code that reads them;
            // HeartbeatDelay 0 leaves heartbeats off, because CheckHeartbeat needs it above zero.
            ConnectTimeout = 10;
            HeartbeatDelay = 0;
            _clients = new List<MQTT_ClientBase>();
            _statusInfo = "Initialized";
            // Callers share this object for locking, so replacing it while threads hold the old
            // one splits them onto two locks.
            LockObject = new object();
        }

        /// <summary>
        /// Get or set whether the controller has TLS support, 2020-02-28, 5.4.1.1
        /// </summary>
        public bool ControllerHasTLSSupport
        {
            get { return _ControllerHasTLSSupport; }
            set { _ControllerHasTLSSupport = value; }
        }
        /// <summary>
        /// Get or set whether the controller has IPV6 support, 2020-02-28, 5.4.1.1
        /// </summary>
		public bool ControllerHasIPV6Support
        {
            get { return _ControllerHasIPV6Support; }
            set { _ControllerHasIPV6Support = value; }
        }
        /// <summary>
        /// Get the ClientID, 2020-02-28
        /// </summary>
        public string ClientId
        {
            get { return _ClientId; }
            set { _ClientId = value; }
        }
        /// <summary>
        /// Get the BrokerUrl, 2020-02-28
        /// </summary>
        public string BrokerUrl
        {
            get { return _BrokerUrl; }
            set { _BrokerUrl = value; }
        }
        /// <summary>
        /// Get the UserName, 2020-02-28
        /// </summary>
        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }
        /// <summary>
        /// Get the Password, 2020-02-28
        /// </summary>
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        /// <summary>
        /// Get the Port, 2020-02-28
        /// </summary>
        public int Port
        {
            get { return _BrokerPort; }
            set { _BrokerPort = value; }
        }
        /// <summary>
        /// Get bool for WithTLS, 2020-02-28
        /// </summary>
        public bool WithTLS
        {
            get { return _WithTLS; }
            set { _WithTLS = value; }
        }
        /// <summary>
        /// Get bool for AllowPublishClientState, 2020-03-27
        /// </summary>
        public bool AllowPublishClientState
        {
            get { return _AllowPublishClientState; }
            set { _AllowPublishClientState = value; }
        }
        /// <summary>
        /// Get the CertificateName, 2020-02-28
        /// </summary>
        public string CertificateName
        {
            get { return _CertificateName; }
            set { _CertificateName = value; }
        }
        /// <summary>
        /// Get the ConnectTimeout, 2024-06-25
        /// </summary>
        public int ConnectTimeout
        {
            get { return _ConnectTimeout; }
            set { _ConnectTimeout = value; }
        }
        /// <summary>
        /// Get the HeartbeatDelay, 2024-06-25
        /// </summary>
        public int HeartbeatDelay
        {
            get { return _HeartbeatDelay; }
            set { _HeartbeatDelay = value; }
        }
        /// <summary>
        /// Get the HeartbeatMessage, 2024-06-25
        /// </summary>
        public string HeartbeatMessage
        {
            get { return _HeartbeatMessage; }
            set { _HeartbeatMessage = value; }
        }

        /// <summary>
        /// Get the device clients, 2020-02-28
        /// </summary>
        public List<MQTT_ClientBase> Clients
        {
            get { return _clients; }
        }
        /// <summary>
        /// Get the MQTT connection, 2020-02-28
        /// </summary>
        public MQTT_Connection Connection
        {
            get { return _connection; }
            set { _connection = value; if (value != null) value.ConnectInfos = this; }
        }
        /// <summary>
        /// Get the lock object, 2020-02-28
        /// </summary>
        public object LockObject
        {
            get { return _lockObject; }
            set { _lockObject = value; }
        }

        /// <summary>
        /// Get some status info, 2024-06-25
        /// </summary>
        public string StatusInfo
        {
            get { return _statusInfo; }
        }

        /// <summary>
        /// Set the status info, 2024-06-25
        /// </summary>
        /// <param name="statusInfo"></param>
        public void SetStatusInfo(string statusInfo)
        {
            // The status is copied to every client before publishing, so the published Info and
            // each client's StatusInfo agree.
            _statusInfo = statusInfo;
            foreach (var client in Clients)
            {
                client.StatusInfo = statusInfo;
            }
            // Publishing happens on every status change but does nothing unless
            // AllowPublishClientState is set and the client is connected.
            PublishConnectedState();
        }
        /// <summary>
        /// Send the connected state of the modules
        /// </summary>
        public void PublishConnectedState()
        {
            // IsConnected checks the connection and its client for null first, so
            // Connection.MqttClient can be read below without a null guard.
            if (AllowPublishClientState && IsConnected)
            {
                var mqttClient = Connection.MqttClient;
                try
                {
                    // The topic is built from the client id in the live client options, not from
                    // ClientId on this object.
                    var sendTopic = mqttClient.Options.ClientId + "/ConnectedState";
                    // The payload is built by string joining, so a quote in StatusInfo ends up
                    // unescaped in the JSON, and Time uses the current culture's date format.
                    var sendPayload = "{" +
                        "\"Time\": \"" + System.DateTime.UtcNow.ToString() +"\"," +
                        "\"ClientCount\": " + Clients.Count.ToString() + "," +
                        "\"Info\": \"" + StatusInfo + "\"" +
                        "}";
                    // The publish task is not awaited, so the catch below only sees errors thrown
                    // before the task is returned.
                    mqttClient.PublishStringAsync(sendTopic, sendPayload);
                }
                catch
                {
                }         
            }
        }

        /// <summary>
        /// Get the IsConnected state, 2020-02-28
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // All three checks are needed: before connecting, either the connection or its
                // client can still be null.
                return (_connection != null) && 
                    (_connection.MqttClient != null) && 
                        _connection.MqttClient.IsConnected;
            }
        }
        /// <summary>
        /// Get the IsStartConnect state, 2020-02-28
        /// </summary>
        public bool IsStarted
        {
            get { return ((_connection != null) && _connection.IsStarted()); }
        }
        /// <summary>
        /// Check if hearbeat must be sent, 2024-06-25
        /// </summary>
        public void CheckHeartbeat()
        {
            // Each call is one tick; with HeartbeatDelay 3, publishing happens on every third call
            // that passes these checks.
            if (!string.IsNullOrEmpty(HeartbeatMessage) &&
                IsStarted && 
                    IsConnected && 
                        (HeartbeatDelay > 0))
            {
                // The counter is stored on the connection, so it starts again at zero when a new
                // connection object is assigned.
                _connection.HeartbeatCount++;
                if (_connection.HeartbeatCount >= HeartbeatDelay)
                {
                    foreach (var client in Clients)
                    {
                        // A client with an empty heartbeat topic is skipped and does not stop the
                        // others.
                        if (client.EnableHeartbeat && 
                            !string.IsNullOrEmpty(client.ClientInfos.GetHeartbeatTopic()))
                        {
                            // Not awaited, so publish failures are not reported here.
                            Connection.MqttClient.PublishStringAsync(
                                client.ClientInfos.GetHeartbeatTopic(),
                                HeartbeatMessage);
                        }
                    }
                    // The reset happens after the loop even if no client published, so the next
                    // round again waits HeartbeatDelay ticks.
                    _connection.HeartbeatCount = 0;
                }
            }
        }
    }
}
