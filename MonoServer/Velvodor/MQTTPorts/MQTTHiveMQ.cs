/*
 * Connects a set of named input and output items to a broker path, using the compact name/value
 * pairs carried by HiveMQPropV. The subscribe and publish topics are Topic joined by one slash to
 * SubscribePath or PublishPath. Incoming lists reach Received, which copies matching values into
 * InputProperties. Outgoing values go from OutputProperties through SendItem to an
 * MQTT_HiveMQClient, which CreateNewClient supplies. SendItem does nothing while Client is of any
 * other type.
 */
using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;
using System;
using System.Collections.Generic;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// MQTT_HiveMQ handling MQTT from this broker.
    /// </summary>
    public class MQTTHiveMQ : MQTTIODevice
    {
        /// <summary>
        /// Constructor, 2024-06-03
        /// </summary>
        public MQTTHiveMQ()
        {
        }


        #region private
        private string _publishPath;
        private string _subscribePath;
        /// <summary>
        /// This count is separate from MQTT_Connection.HeartbeatCount. In the code shown, it is
        /// only ever set to 0, and only by Received.
        /// </summary>
        private int _heartbeatCount;
        private DateTime _lastReceivedTime;
        private Dictionary<string, IMQTTIOItem> _inputProperties;
        private Dictionary<string, IMQTTIOItem> _outputProperties;
        #endregion private

        /// <summary>
        /// Get the topic used for publish, 2024-06-13
        /// </summary>
        public override string PublishPath
        {
            get { return _publishPath; }
            set
            {
                _publishPath = value;
            }
        }
        /// <summary>
        /// Get the topic used for subscription, 2024-06-13
        /// </summary>
        public override string SubscribePath
        {
            get { return _subscribePath; }
            set
            {
                _subscribePath = value;
            }
        }
        /// <summary>
        /// Get the heartbeat count, 2024-06-13
        /// </summary>
        public int HeartbeatCount
        {
            get { return _heartbeatCount; }
        }
        private void SetHeartbeatCount(int value)
        {
            _heartbeatCount = value;
        }
        /// <summary>
        /// When was the last message received?, 2024-06-13
        /// </summary>
        public override DateTime LastReceivedTime 
        {
            get { return _lastReceivedTime; }
            protected set { _lastReceivedTime = value; }
        }
        /// <summary>
        /// Set or get the input properties, 2024-06-13
        /// </summary>
        public override Dictionary<string, IMQTTIOItem> InputProperties
        {
            get { return _inputProperties; }
            set { _inputProperties = value; }
        }
        /// <summary>
        /// Set or get the output and control properties
        /// </summary>
        public override Dictionary<string, IMQTTIOItem> OutputProperties
        {
            get { return _outputProperties; }
            set { _outputProperties = value; }
        }

        /// <summary>
        /// Schema started, 2024-06-13
        /// </summary>
        public void SchemaStarted()
        {
            base.SchemaStarted();
        }
        /// <summary>
        /// Schema stopped
        /// </summary>
        public void SchemaStopping()
        {
            base.SchemaStopping();
        }

        /// <summary>
        /// Get subscribe topic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetSubscribeTopic()
        {
            if (string.IsNullOrEmpty(Topic))
            {
                return string.Empty;
            }
            // A leading slash on the path avoids a double slash: Topic "site" with "/in" or with
            // "in" both give "site/in". An empty Topic yields an empty filter, which
            // MQTT_Connection.MessageReceived skips.
            if (SubscribePath.StartsWith("/"))
            {
                return Topic + SubscribePath;
            }
            return Topic + "/" + SubscribePath;
        }
        /// <summary>
        /// Get PublishTopic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetPublishTopic()
        {
            if (string.IsNullOrEmpty(Topic))
            {
                return string.Empty;
            }
            // This is joined the same way as the subscribe topic, so an empty Topic yields an
            // empty publish topic.
            if (PublishPath.StartsWith("/"))
            {
                return Topic + PublishPath;
            }
            return Topic + "/" + PublishPath;
        }

        /// <summary>
        /// Create new client, 2024-06-13
        /// </summary>
        /// <param name="connectInfos"></param>
        /// <param name="clientInfos"></param>
        /// <returns></returns>
        public override MQTT_ClientBase CreateNewClient(
            MQTT_ConnectInfos connectInfos, 
                MQTT_ClientInfos clientInfos)
        {
            return new 
                MQTT_HiveMQClient(
                    connectInfos, 
                        clientInfos);
        }

        /// <summary>
        /// Received data from HiveMQ, 2024-06-13
        /// </summary>
        /// <param name="propertyList"></param>
        public void Received(IList<HiveMQPropV> propertyList)
        {
            // The receipt time comes from the local clock in UTC, not from any time in the
            // payload.
            LastReceivedTime = System.DateTime.UtcNow;
            SetHeartbeatCount(0);
            foreach (var item in propertyList)
            {
                try
                {
                    // The item named "T" is never looked up in InputProperties; it only resets the
                    // heartbeat count.
                    if (item.n == "T")
                    {
                        SetHeartbeatCount(0);
                    }
                    else if (InputProperties.ContainsKey(item.n))
                    {
                        // Names that are not in InputProperties are passed over, and a matching
                        // value is handed on as the token's text form.
                        InputProperties[item.n].SetValue(item.v.ToString());
                    }
                }
                catch (Exception)
                {
                }
            }
            // This is raised once per received list, after all items have been applied.
            OnDataReceived();
        }

        /// <summary>
        /// Send all items, 2024-06-13
        /// </summary>
        public override void SendAllItems()
        {
            // Each output item gets one SendItem call, and so one publish.
            foreach (var item in OutputProperties.Values)
            {
                SendItem(item);
            }
        }

        /// <summary>
        /// Send single item, 2024-06-13
        /// </summary>
        /// <param name="item"></param>
        public override void SendItem(IMQTTIOItem item)
        {
            if (Client is MQTT_HiveMQClient client)
            {
                HiveMQPropV prop = new HiveMQPropV()
                {
                    n = item.ItemName
                };
                // The value text is parsed as JSON so that values go out typed: "12.5" becomes a
                // number and "true" a boolean. Text that is not valid JSON makes JToken.Parse
                // throw, and an empty value is sent as an empty string.
                string valString = item.GetValue();
                if (string.IsNullOrEmpty(valString))
                {
                    prop.v = (JToken)string.Empty;
                }
                else
                {
                    prop.v = JToken.Parse(valString);
                }
                client.SendPropV(prop);
            }
        }
    }
}
