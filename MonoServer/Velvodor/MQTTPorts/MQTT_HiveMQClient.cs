/*
 * Batches HiveMQPropV name/value pairs and publishes them as a JSON array on the client's topic.
 * Received arrays go to the creator device when it is an MQTTHiveMQ. SendPropV buffers a pair by
 * name and arms a one-shot MessageDelay timer at the start of each send window; the tick
 * serializes the buffer, publishes it and clears it on success. Subscribing queues a heartbeat
 * value and flushes anything buffered while unsubscribed. The connection's LockObject guards the
 * buffer and the window timestamp.
 */
using Velvodor.MQTTBase;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Threading;


namespace Velvodor.MQTTPorts
{
    public class MQTT_HiveMQClient : MQTT_ClientBase
    {
        /// <summary>
        /// Name used in the fixed heartbeat message built in the constructor.
        /// </summary>
        public const string HeartbeatName = "Heartbeat";

        /// <summary>
        /// Pending pairs keyed by n, so only the latest value per name is sent.
        /// </summary>
        Dictionary<string, HiveMQPropV> eioProperties = new Dictionary<string, HiveMQPropV>();

        /// <summary>
        /// End of the current send window in UTC ticks.
        /// </summary>
        long eioTransmitLockTicks;
        MQTT_ConnectInfos mqttConnection;
        Timer eioMessageTimer;

        #region Construction 

        public MQTT_HiveMQClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
            // The heartbeat message stored next on the connection infos is the text
            // {"n":"Heartbeat","v":0}.
            mqttConnection = connectInfos;
            // Create heartbeat message now - it's fixed from now
            mqttConnection.HeartbeatMessage = "{" + $"\"n\":\"{HeartbeatName}\",\"v\":0" + "}";
            MessageDelay = 250;
            eioMessageTimer = new Timer(eioMessageTimer_Tick, null, -1, -1);
            EnableHeartbeat = true;
        }

        public override bool Subscribed
        {
            get => base.Subscribed;
            set
            {
                base.Subscribed = value;
                // On subscribe, a heartbeat pair with value 1 is queued when the connection's
                // HeartbeatCount is above zero, and buffered pairs are published at once instead
                // of waiting for the timer.
                if (value)
                {
                    // Send heartbeat value (enable it)
                    if (mqttConnection.Connection.HeartbeatCount > 0)
                    {
                        var eioProp = new HiveMQPropV { n = "Heartbeat", v = JToken.FromObject(1) };
                        SendPropV(eioProp);
                    }
                    
                    // Publish values recorded without value change detection
                    if (eioProperties.Count > 0)
                        eioMessageTimer_Tick(null);

                }
            }
        }

        #endregion
        #region Message handling device -> client  

        public void SendPropV(HiveMQPropV eioProp)
        {
            // Waits up to one second for the lock; on timeout the pair is dropped and only
            // StatusInfo notes it.
            if (!System.Threading.Monitor.TryEnter(mqttConnection.LockObject, 1000))
            {
                StatusInfo = "resource busy on subscribe";
                return;
            }

            try
            {
                // Taken before the insert, so a first pair into an empty buffer counts; false
                // while disconnected, which leaves pairs buffered without arming the timer.
                var firstRundown = (eioProperties.Count == 0 
                            || eioTransmitLockTicks < DateTime.UtcNow.Ticks) 
                            && mqttConnection.IsConnected;

                if (eioProperties.ContainsKey(eioProp.n))
                {
                    // This eioProperty already exists in the property list to be sent: Replace item with last one
                    eioProperties[eioProp.n] = eioProp;
                }
                else
                {
                    // This is a new eioProperty: Add item
                    eioProperties.Add(eioProp.n, eioProp);
                }

                if (firstRundown)
                    // Reset eioStatus
                    StatusInfo = string.Empty;

                if (MessageDelay > 0)
                {
                    // With a message delay we just have a timer digging
                    // and only set it if the first message comes in
                    if (firstRundown)
                    {
                        // At 10,000 ticks per millisecond, the default 250 ms window is 2,500,000
                        // ticks.
                        eioTransmitLockTicks = DateTime.UtcNow.Ticks + 10000L * MessageDelay;
                        eioMessageTimer.Change(MessageDelay, -1);
                    }
                }
                else
                {
                    // Otherwise send all messages
                    eioMessageTimer_Tick(null);
                }
            }
            catch
            {
                // Normally an error should not occur - but we should
                // protect the application in any case
                StatusInfo = "Error adding eioProperty to dictionary.";
            }
            finally
            {
                System.Threading.Monitor.Exit(mqttConnection.LockObject);
            }
        }

        void eioMessageTimer_Tick(object state)
        {
            // Returning early doesn't re-arm the timer; pairs stay buffered until a new window or
            // a later subscribe publishes them.
            if (mqttConnection.Connection == null ||mqttConnection.Connection.MqttClient == null || !mqttConnection.Connection.MqttClient.IsConnected)
            {
                // We can not send anything without an active mqttClient
                StatusInfo = "HandlePolling: eioConnectionActive = false; ";

                if (mqttConnection.Connection == null || mqttConnection.Connection.MqttClient == null)
                    StatusInfo += "eioConnectionInfos.eioMqttClient == null";
                else if (!mqttConnection.Connection.MqttClient.IsConnected)
                    StatusInfo += "eioConnectionInfos.eioMqttClient.IsConnected == false";

                return;
            }

            if (string.IsNullOrEmpty(ClientInfos.Topic))
            {
                StatusInfo = "No eioMqttTopic defined";
                return;
            }

            // Don't send empty eioMessage
            if (eioProperties.Count < 1)
                return;

            if (!System.Threading.Monitor.TryEnter(mqttConnection.LockObject, 1000))
            {
                StatusInfo = "SocketContext resource busy";
                return;
            }

            // The buffer is checked again under the lock because another thread may have published
            // and cleared it after the unlocked check.
            try
            {
                // Protect against an empty eioProperties
                if (eioProperties.Count < 1)
                    return;

                var eioPropV = new HiveMQPropV[eioProperties.Count];

                int count = 0;
                // Dictionary keys are unique, so each buffered name appears once; the break only
                // guards the array bounds.
                foreach (var eioItem in eioProperties)
                {
                    eioPropV[count] = eioItem.Value;
                    count++;
                    if (count >= eioPropV.Length)
                        break;
                }

                // Serialize the jsonMessageObject instance to a eioMessage string
                var eioMessage = JsonConvert.SerializeObject(eioPropV);

                // On failure the buffer is kept and the timer re-arms below, retrying after
                // MessageDelay; StatusInfo gives the array length in either case.
                if (MQTTDeviceManager.PublishValues(this, eioMessage))
                {
                    // Clear onChange eioProperties
                    eioProperties.Clear();
                }

                StatusInfo = "Published p=" + eioPropV.Length.ToString();

                // Restart / Adjust timer to the remaining MessageDelay time
                eioMessageTimer.Change(MessageDelay, -1);
            }
            catch (Exception exc)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("MQTT Exchange: HandlePolling error:", exc);
            }
            finally
            {
                System.Threading.Monitor.Exit(mqttConnection.LockObject);
            }
        }

        #endregion
        #region Message handling client -> device  

        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                // Null or empty text is reported and skipped before deserializing.
                if (string.IsNullOrEmpty(jsonMessage))
                {
                    StatusInfo = "Received(): jsonMessage empty";
                    return;
                }

                // Text that isn't a JSON array of n/v objects throws and lands in the catch, which
                // only records it in StatusInfo.
                var eioPropV = JsonConvert.DeserializeObject<List<HiveMQPropV>>(jsonMessage);

                if (ClientInfos.CreatorDevice is MQTTHiveMQ eioHiveMqCreator)
                {
                    eioHiveMqCreator.Received(eioPropV);
                }
                else
                    StatusInfo = "Received(): Creator device != MQTTHiveMQ";
            }
            catch (Exception exc)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("                                     ", exc);
            }
        }
        #endregion
    }
}
