using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;
using System;
using System.Collections.Generic;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Basis class for MQTT Console port
    /// </summary>
    public class MQTTConOut : MQTTIODevice
    {
        /// <summary>
        /// Constructor, 2024-06-03
        /// </summary>
        public MQTTConOut()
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
            set
            {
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
            // This device only sends, so there is never a subscribe topic.
            return string.Empty;
        }
        /// <summary>
        /// Get the publish topic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetPublishTopic()
        {
            if (string.IsNullOrEmpty(Topic) ||
                string.IsNullOrEmpty(DeviceID))
            {
                return string.Empty;
            }
            // Unlike the import side, the device id is always added here, with no check for a
            // topic that already ends in it.
            return Topic + "/" + DeviceID;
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
                MQTT_ConOutClient(
                    connectInfos,
                        clientInfos);
        }

        /// <summary>
        /// Send all items, 2024-06-13
        /// </summary>
        public override void SendAllItems()
        {
            // Throws if OutputProperties has not been set.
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
            // Sends only when the attached client is a console output client, and otherwise does
            // nothing.
            if (Client is MQTT_ConOutClient client)
            {
                client.SendPropV(item.ItemName, item.GetValue());
            }
        }
    }
}
