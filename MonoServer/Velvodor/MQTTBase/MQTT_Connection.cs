using MQTTnet;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Class for storing connection info used between broker and class / namespace
    /// </summary>
    public class MQTT_Connection
    {
        #region private content
        private IMqttClient _IMqttClient;
        /// <summary>
        /// Holds raw ticks and is written only through SetLastReceivedTicks, so outside code can
        /// read it but not change it.
        /// </summary>
        private long _lastReceivedTicks = 0;
        private bool _isStarted;
        private bool _isConnecting;
        /// <summary>
        /// Counted up by MQTT_ConnectInfos.CheckHeartbeat and set back to zero once it reaches
        /// HeartbeatDelay.
        /// </summary>
        private int _HeartbeatCount;
        /// <summary>
        /// Set through Certificate; kept with the connection so a reconnect can use it again.
        /// </summary>
        private X509Certificate2 _trustedCaCertificate;
        #endregion private content

        /// <summary>
        /// Constructor
        /// </summary>
        public MQTT_Connection()
        {
        }

        /// <summary>
        /// Get the IMqttClient, 2024-06-25
        /// </summary>
        public IMqttClient MqttClient
        {
            get { return _IMqttClient; }
            set { _IMqttClient = value; }
        }

        /// <summary>
        /// Get the LastReceivedTicks, 2020-02-28
        /// </summary>
        public long LastReceivedTicks
        {
            get { return _lastReceivedTicks; }
        }
        internal void SetLastReceivedTicks(long value)
        {
            _lastReceivedTicks = value;
        }
        /// <summary>
        /// Get the IsStarted state, 2020-02-28
        /// </summary>
        internal bool IsStarted()
        {
            return _isStarted;
        }
        /// <summary>
        /// Internal setter, so only this assembly can mark the connection as started.
        /// </summary>
        internal void SetIsStarted(bool value)
        {
            _isStarted = value;
        }
        /// <summary>
        /// Get the IsConnecting state, 2024-06-25
        /// </summary>
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set { _isConnecting = value; }
        }
        /// <summary>
        /// Get HearbeatCount, 2024-06-25
        /// </summary>
        public int HeartbeatCount
        {
            get { return _HeartbeatCount; }
            set { _HeartbeatCount = value; }
        }

        /// <summary>
        /// Get Certificate, 2024-06-25
        /// </summary>
        public X509Certificate2 Certificate
        {
            get { return _trustedCaCertificate; }
            set { _trustedCaCertificate = value; }
        }

        /// <summary>
        /// The connect infos this connection belongs to; set when it is assigned to them.
        /// </summary>
        internal MQTT_ConnectInfos ConnectInfos { get; set; }

        /// <summary>
        /// Stamps the ticks of the last traffic; 0 marks the connection stale.
        /// </summary>
        internal void UpdateLastReceived(long ticks)
        {
            SetLastReceivedTicks(ticks);
        }
        /// <summary>
        /// Marks the connection started (stamped now) or stopped.
        /// </summary>
        internal void UpdateLastReceived(bool started)
        {
            SetIsStarted(started);
            SetLastReceivedTicks(started ? DateTime.UtcNow.Ticks : 0);
        }
        /// <summary>
        /// Hands an incoming message to each client whose subscription matches its topic.
        /// </summary>
        internal void MessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            UpdateLastReceived(DateTime.UtcNow.Ticks);
            string topic = e.ApplicationMessage.Topic;
            string payload = e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty;
            foreach (MQTT_ClientBase client in ConnectInfos.Clients.ToArray())
            {
                string filter = client.ClientInfos.GetSubscribeTopic();
                if (string.IsNullOrEmpty(filter) || MqttTopicFilterComparer.Compare(topic, filter) != MqttTopicFilterCompareResult.IsMatch) continue;
                try
                {
                    client.Received(payload, topic);
                }
                catch (Exception ex)
                {
                    client.StatusInfo = MQTTDeviceManager.GetExceptionInfo("Failed to handle message of " + topic, ex);
                }
            }
        }
        internal void Connected(MqttClientConnectedEventArgs e)
        {
            IsConnecting = false;
            UpdateLastReceived(DateTime.UtcNow.Ticks);
        }
        /// <summary>
        /// A lost connection is marked stale, so the next check restarts it.
        /// </summary>
        internal void Disconnected(MqttClientDisconnectedEventArgs e)
        {
            IsConnecting = false;
            UpdateLastReceived(0);
            foreach (MQTT_ClientBase client in ConnectInfos.Clients.ToArray()) client.Subscribed = false;
        }
    }
}
