/*
 * Base classes for devices that receive data over MQTT through MQTTDeviceManager. A device holds
 * its connection info and ClientInfos and derives its topics. Through
 * SetSubscribeTopicAndAddClient it obtains a shared client from AddClient, restarting itself on
 * the new client when already started. SchemaStarted and SchemaStopping set the started flag and
 * call Start or Stop. IsConnected combines the broker connection with a receive deadline that
 * OnDataReceived pushes forward. MQTTIODevice adds a publish topic; MQTTLoRaBase subscribes to a
 * slash-terminated topic and decodes JSON uplinks with a hex payload.
 */
using Newtonsoft.Json.Linq;
using Velvodor.MQTTPorts;
using System;

namespace Velvodor.MQTTBase
{
    public abstract class MQTTInputBase : IMQTTInputDevice
    {
        protected bool _started = false;
        private string m_statusInfo;
        string m_deviceId = string.Empty;
        string m_dateTimestamp;
        string m_deviceTopic;
        MQTT_ClientBase m_mqttClient;
        /// <summary>
        /// Deadline until which the device counts as receiving: MinValue (not yet) when it
        /// subscribes, MaxValue when it only publishes, otherwise set by OnDataReceived.
        /// </summary>
        DateTime m_IsReceiving = DateTime.MinValue;
        MQTT_ConnectInfos m_connectInfos;
        protected MQTT_ClientInfos _clientInfos;
        public override string StatusInfo
        {
            get { return m_statusInfo; }
            set
            {
                // Same rule as the client's status: an empty value clears without an event, and a
                // changed value raises StatusChanged.
                if (string.IsNullOrEmpty(value)) m_statusInfo = string.Empty;
                else if (string.IsNullOrEmpty(m_statusInfo) || !m_statusInfo.Equals(value))
                {
                    m_statusInfo = value;
                    OnStatusChanged();
                }
            }
        }
        public override MQTT_ClientBase Client
        {
            get { return m_mqttClient; }
            set { m_mqttClient = value; }
        }

        public override string DeviceID
        {
            get { return m_deviceId; }
            set
            {
                try
                {
                    // Before the schema starts, any value, empty included, is stored as is.
                    if (!_started)
                        m_deviceId = value;
                    else if (!string.IsNullOrEmpty(value))
                    {
                        // After start, empty values are ignored, and a changed id moves the
                        // device's RunningDevices entry via DeviceIdChanged.
                        if (string.IsNullOrEmpty(m_deviceId) || (value != m_deviceId))
                        {
                            string oldDeviceID = m_deviceId;
                            m_deviceId = value;
                            if (Client != null)
                            {
                                MQTTDeviceManager.DeviceIdChanged(this, oldDeviceID);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The new id is kept even when re-registering it failed.
                    StatusInfo = MQTTDeviceManager.GetExceptionInfo("Failed SetId!", ex); m_deviceId = value;
                }
            }
        }
        public bool IsConnected
        {
            // Needs a client whose connection reports connected and a receive deadline still
            // ahead, so a subscribing device is not connected until its first data arrives.
            get { return m_mqttClient != null && m_mqttClient.ConnectInfo != null && m_mqttClient.ConnectInfo.IsConnected && DateTime.UtcNow < m_IsReceiving; }
        }
        public bool Subscribed
        {
            get
            {
                if (m_mqttClient == null) return false;
                return m_mqttClient.Subscribed;
            }
        }
        public string DateTimestamp
        {
            get { return m_dateTimestamp; }
            protected set { m_dateTimestamp = value; }
        }
        public string Version
        {
            get
            {
                return "5.0.2";
            }
        }
        public string Topic
        {
            get { return m_deviceTopic; }
            set
            {
                // Empty topics are ignored; a changed one re-derives the subscribe topic and may
                // rebind or restart the client.
                if (!string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_deviceTopic) || !value.Equals(m_deviceTopic))
                    {
                        m_deviceTopic = value;
                        SetSubscribeTopicAndAddClient();
                    }
                }
            }
        }

        /// <summary>
        /// Needs a registered connection info that has a Connection (see RegisterConnection); it
        /// stores both infos and binds the device to a client.
        /// </summary>
        public bool SetClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos)
        {
            if (connectInfos.Connection == null)
            {
                StatusInfo = "Set Client First!";
                return false;
            }
            m_connectInfos = connectInfos;
            _clientInfos = clientInfos;
            return SetSubscribeTopicAndAddClient();
        }
        protected virtual bool SetSubscribeTopicAndAddClient()
        {
            try
            {
                if (_clientInfos == null) return false;
                // Subclasses derive the subscribe topic; an empty one marks the device as
                // publish-only, which IsConnected treats as always receiving.
                _clientInfos.SetSubscribeTopic(GetSubscribeTopic());

                if (string.IsNullOrEmpty(_clientInfos.GetSubscribeTopic()))
                {
                    m_IsReceiving = DateTime.MaxValue;
                }
                else
                {
                    m_IsReceiving = DateTime.MinValue;
                }

                if (string.IsNullOrEmpty(_clientInfos.CreateClientInfos()))
                {
                    StatusInfo = "Missing PUBLISH or SUBSCRIBE path!";
                    return false;
                }

                MQTT_ClientBase ret = MQTTDeviceManager.AddClient(m_connectInfos, _clientInfos);
                // Rebinds when there is no client yet, the manager returned a different one, or
                // the shared client is already connected. A started device is stopped first, so
                // Stop removes it from the old client.
                if (m_mqttClient == null || m_mqttClient != ret || ret.ConnectInfo.IsConnected)
                {
                    if (_started)
                    {
                        MQTTDeviceManager.Stop(this);
                        // Assigned after Stop, which clears Client in its finally, and before
                        // Start, which needs a client.
                        m_mqttClient = ret;
                        MQTTDeviceManager.Start(this);
                    }
                    else
                    {
                        m_mqttClient = ret;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("Failed SetSubscribeTopic!", ex);
                return false;
            }
        }
        public virtual void SchemaStarted()
        {
            _started = true;
            MQTTDeviceManager.Start(this);
        }
        public virtual void SchemaStopping()
        {
            _started = false;
            MQTTDeviceManager.Stop(this);
        }

        public abstract string GetSubscribeTopic();
        
        public event EventHandler DataReceived;
        protected void OnDataReceived()
        {
            DateTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The receive deadline is extended only when a DataReceived handler is attached.
            if (DataReceived != null)
            {
                // With a heartbeat, the device stays receiving for ConnectTimeout plus
                // HeartbeatDelay seconds, so 10 + 30 gives 40 s after each message; without a
                // heartbeat the deadline never expires.
                if (m_mqttClient.ConnectInfo.HeartbeatDelay > 0)
                {
                    m_IsReceiving = DateTime.UtcNow.AddSeconds(m_mqttClient.ConnectInfo.ConnectTimeout + m_mqttClient.ConnectInfo.HeartbeatDelay);
                }
                else
                {
                    m_IsReceiving = DateTime.MaxValue;
                }

                DataReceived(this, EventArgs.Empty);
            }
        }

        public event EventHandler StatusChanged;
        public override void OnStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Detaches handlers, stops the device and disposes its whole connection info, which also
        /// stops the connection and clears every client registered on it.
        /// </summary>
        public override void Dispose()
        {
            DataReceived = null;
            StatusChanged = null;
            if (Client != null)
            {
                _started = false;
                MQTTDeviceManager.Stop(this);
                MQTTDeviceManager.DisposeConnection(m_connectInfos);
            }
        }
    }
    public abstract class MQTTIODevice : MQTTInputBase
    {
        public abstract string SubscribePath { get; set; }
        public abstract string PublishPath { get; set; }
        public abstract DateTime LastReceivedTime { get; protected set; }

        public abstract void SendAllItems();
        public abstract void SendItem(IMQTTIOItem item);

        public abstract System.Collections.Generic.Dictionary<string, IMQTTIOItem> InputProperties { get; set; }
        public abstract System.Collections.Generic.Dictionary<string, IMQTTIOItem> OutputProperties { get; set; }
        public abstract string GetPublishTopic();

        protected MQTTIODevice() : base()
        {
        }
        /// <summary>
        /// The publish topic is set before the base call so that CreateClientInfos and the client
        /// lookup in AddClient see both topics.
        /// </summary>
        protected override bool SetSubscribeTopicAndAddClient()
        {
            if (_clientInfos == null) return false;

            _clientInfos.SetPublishTopic(GetPublishTopic());
            return base.SetSubscribeTopicAndAddClient();
        }
    }
    public abstract class MQTTLoRaBase : MQTTInputBase
    {
        protected MQTTLoRaBase() : base()
        {
        }
        /// <summary>
        /// Setting Topic first may run SetSubscribeTopicAndAddClient with any earlier ClientInfos.
        /// SetClient then binds to fresh infos whose subscribe topic is rewritten in
        /// slash-terminated form, so "app/up" becomes "app/up/".
        /// </summary>
        public virtual bool SetClientForPlugins(MQTT_ConnectInfos connectionInfos, string topic)
        {
            Topic = topic;
            MQTT_ClientInfos clientInfos = new MQTT_ClientInfos();
            clientInfos.SetSubscribeTopic(topic);
            var ret = clientInfos;
            ret.SetDevice(this);
            MQTT_ClientBase client = new MQTT_LoRaClient(connectionInfos, ret);
            return SetClient(connectionInfos, ret);
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos)
        {
            return new MQTT_LoRaClient(connectInfos, clientInfos);
        }
        public override string GetSubscribeTopic()
        {
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            string retTopic = Topic;
            if (!Topic.EndsWith("/")) retTopic += "/";
            return retTopic;
        }
        protected abstract void Received(DateTime timstamp, byte port, byte[] payload);
        public void Received(JObject msg)
        {
            try
            {
                // An unparsable timestamp leaves DateTime.MinValue because the TryParse result is
                // not checked; a missing field throws and ends in the catch.
                DateTime.TryParse(msg["timestamp"].ToString(), out DateTime timestamp);
                // f_port must fit a byte (0 to 255), otherwise the conversion throws.
                byte port = Convert.ToByte(msg["f_port"]);

                string payloadStr = msg["frm_payload"].ToString();

                // frm_payload must be an even-length hex string; "0A1F" gives two bytes.
                Received(timestamp, port, MQTTTools.HexStringToByteArray(payloadStr));

                // Reached only when decoding and the subclass's Received both succeed, so a failed
                // message does not extend the receive deadline.
                OnDataReceived();
            }
            catch(Exception ex)
            {
                StatusInfo = "FAILED Received @ " + ex.Message + "\n" + ex.StackTrace;
            }
        }
    }
}
