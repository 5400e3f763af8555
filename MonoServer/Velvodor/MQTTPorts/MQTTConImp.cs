using Velvodor.MQTTBase;
using System;
using System.Collections.Generic;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Basis class for MQTT Console imports
    /// </summary>
    public class MQTTConImp : MQTTIODevice
    {
        /// <summary>
        /// Constructor, 2024-06-03
        /// </summary>
        public MQTTConImp()
        {
        }


        #region private
        private string _publishPath;
        private string _subscribePath;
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
            set { 
                _outputProperties = value; 
            }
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
        /// Get the subscribtion topic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetSubscribeTopic()
        {
            // Without both a topic and a device id there is nothing to subscribe to, and an empty
            // string is returned.
            if (string.IsNullOrEmpty(Topic) ||
                string.IsNullOrEmpty(DeviceID))
            {
                return string.Empty;
            }
            // A topic already ending in the device id or in "public" is used as it is, so the id
            // is not added twice.
            if (Topic.EndsWith(DeviceID) ||
                Topic.EndsWith("public"))
            {
                return Topic;
            }
            // For example, topic "site" with device "d7" gives "site/d7".
            return Topic + "/" + DeviceID;
        }
        /// <summary>
        /// Get the publish topic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetPublishTopic()
        {
            // This device only receives, so there is never a publish topic.
            return string.Empty;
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
                MQTT_ConImpClient(
                    connectInfos,
                        clientInfos);
        }

        /// <summary>
        /// Received data from Consolinno, 2024-06-13
        /// </summary>
        /// <param name="cio"></param>
        public void Received(ConsolinnoIO cio)
        {
            // Check time is valid
            if (cio.Time.Year < 2024)
            {
                LastReceivedTime = System.DateTime.UtcNow;
            }
            else
            {
                LastReceivedTime = cio.Time;
            }
            
            // Extract items
            foreach (var item in cio.Variables)
            {
                // Keys with no matching input property are ignored.
                if (InputProperties.ContainsKey(item.Key))
                {
                    // The JSON token is passed as text, so a string value keeps its quotes only if
                    // SetValue adds them.
                    InputProperties[item.Key].SetValue(item.Value.ToString());
                }
            }
            // Raised once per message, after all values have been set.
            OnDataReceived();
        }

        /// <summary>
        /// Send all items, dummy, 2024-06-13
        /// </summary>
        public override void SendAllItems()
        {
        }
        /// <summary>
        /// Send single item, dummy, 2024-06-13
        /// </summary>
        /// <param name="item"></param>
        public override void SendItem(IMQTTIOItem item)
        {
        }
    }
}
