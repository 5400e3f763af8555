/*
 * Buffers named JSON values and publishes them together as one ConsolinnoIO message on the
 * client's topic. SendPropV stores or replaces a value. When the buffer was empty or the send
 * window has passed, it arms a one-shot timer for MessageDelay milliseconds. The tick copies the
 * buffer into a message stamped with UTC time and the creator's device ID, publishes it, and
 * clears the buffer only on success. Both paths hold the connection's LockObject, which guards the
 * buffer and the window.
 */
using Velvodor.MQTTBase;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Threading;



namespace Velvodor.MQTTPorts
{
    public class MQTT_ConOutClient : MQTT_ClientBase
    {
        MQTT_ConnectInfos eioConnectInfos;

        /// <summary>
        /// Pending values by name; a later value for a name replaces the earlier one.
        /// </summary>
        Dictionary<string, JToken> eioVariables = new Dictionary<string, JToken>();

        /// <summary>
        /// Also used by MQTT_ConImpClient to read incoming messages, so both sides use this UTC
        /// millisecond format.
        /// </summary>
        public static JsonSerializerSettings JsonTimeUtc = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ" };

        /// <summary>
        /// End of the current send window in UTC ticks; before it, new values only join the batch.
        /// </summary>
        long eioTransmitLockTicks;
        Timer eioMessageTimer;

        #region Construction 

        public MQTT_ConOutClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
            eioConnectInfos = connectInfos;
            MessageDelay = 250;
            eioMessageTimer = new Timer(eioMessageTimer_Tick, null, -1, -1);
        }

        #endregion
        #region Message handling device -> client  

        public void SendPropV(string name,string text)
        {
            if (!System.Threading.Monitor.TryEnter(eioConnectInfos.LockObject, 1000))
            {
                StatusInfo = "resource busy on subscribe";
                return;
            }

            try
            {
                // Convert the json text value to a JToken object.  We have to do this
                // for the eioVariables dictionary value.
                JToken eioValue;
                // Null or empty text is stored as an empty string value; other text must be valid
                // JSON, else Parse throws and the catch records the error without storing
                // anything.
                if (string.IsNullOrEmpty(text))
                {
                    eioValue = string.Empty;
                }
                else
                {
                    eioValue = JToken.Parse(text);
                }

                // Sender lock time over?
                var eioFirstRundown = (eioVariables.Count == 0 || eioTransmitLockTicks < DateTime.UtcNow.Ticks) && eioConnectInfos.IsConnected;

                // The window check was taken before this insert, so a first value into an empty
                // buffer still arms the timer.
                if (eioVariables.ContainsKey(name))
                    eioVariables[name] = eioValue;
                else
                    eioVariables.Add(name, eioValue);

                if (eioFirstRundown)
                    StatusInfo = string.Empty;

                // With a delay of zero or less each value is sent at once; the tick's TryEnter
                // succeeds here because Monitor locks are reentrant on the same thread.
                if (MessageDelay > 0)
                {
                    if (eioFirstRundown)
                    {
                        // Ticks are 100 ns, so 10,000 per millisecond: the default 250 ms gives
                        // 2,500,000 ticks.
                        eioTransmitLockTicks = DateTime.UtcNow.Ticks + 10000L * MessageDelay;
                        eioMessageTimer.Change(MessageDelay, -1);
                    }
                }
                else eioMessageTimer_Tick(null);
            }
            catch
            {
                StatusInfo = "Error adding eioProperty to dictionary.";
            }
            finally
            {
                System.Threading.Monitor.Exit(eioConnectInfos.LockObject);
            }
        }

        void eioMessageTimer_Tick(object state)
        {
            // Returning here doesn't re-arm the timer, so buffered values wait for a later
            // SendPropV that opens a new window.
            if (eioConnectInfos.Connection == null || eioConnectInfos.Connection.MqttClient == null || !eioConnectInfos.Connection.MqttClient.IsConnected)
            {
                // We can not send anything without an active mqttClient
                StatusInfo = "HandlePolling: eioConnectionActive = false; ";

                if (eioConnectInfos.Connection == null || eioConnectInfos.Connection.MqttClient == null)
                    StatusInfo += "eioConnectionInfos.eioMqttClient == null";
                else if (!eioConnectInfos.Connection.MqttClient.IsConnected)
                    StatusInfo += "eioConnectionInfos.eioMqttClient.IsConnected == false";

                return;
            }

            if (string.IsNullOrEmpty(ClientInfos.Topic))
            {
                StatusInfo = "No eioMqttTopic defined";
                return;
            }

            if (!System.Threading.Monitor.TryEnter(eioConnectInfos.LockObject, 1000))
            {
                StatusInfo = "SocketContext resource busy";
                return;
            }


          try
            {
                // Get the eioVariables from the generic
                // eioVariables dictionary and add it to the Dictionary<string,JToken>.
                if (eioVariables.Count < 1)
                    return;

                // The copy keeps the published count valid after the buffer is cleared below.
                var eioIo = new ConsolinnoIO()
                {
                    Time = DateTime.UtcNow,
                    Device = ClientInfos.CreatorDevice.DeviceID,
                    Variables = new Dictionary<string, JToken>(eioVariables.Count)
                };

                foreach (var eioItem in eioVariables)
                {
                    eioIo.Variables.Add(eioItem.Key, eioItem.Value);
                }

                // Serialize the eioData object instance to a eioMessage string
                var eioMessage = JsonConvert.SerializeObject(eioIo, JsonTimeUtc);

                // After a failed publish the buffer stays and the timer re-arms, retrying after
                // another MessageDelay; after a success the next tick finds the buffer empty and
                // stops.
                if (MQTTDeviceManager.PublishValues(this,eioMessage))
                {
                    // Clear eioVariables collected
                    eioVariables.Clear();
                    StatusInfo = "Published v=" + eioIo.Variables.Count;
                }
                else
                {
                    StatusInfo = "Publish (error) v=" + eioIo.Variables.Count;
                }


                // Restart / Adjust timer to the remaining MessageDelay time
                eioMessageTimer.Change(MessageDelay, -1);
            }
            catch (Exception exc)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("MQTT Exchange: HandlePolling error:", exc);
            }
            finally
            {
               System.Threading.Monitor.Exit(eioConnectInfos.LockObject);
            }
        }

        #endregion
        #region Message handling client -> device  

        /// <summary>
        /// Messages received on this client are ignored.
        /// </summary>
        public override void Received(string jsonMessage, string topic)
        {
        }
      
        #endregion
    }
}
