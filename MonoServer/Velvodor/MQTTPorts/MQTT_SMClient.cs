/*
 * Deserializes smart meter JSON into one of two MQTTSmartMeterRoot variants, chosen by whether the
 * text contains full OBIS keys. The result goes to the running MQTTSmartMeter registered under the
 * message's name field.
 */
using Velvodor.MQTTBase;
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Reading Smart Meter via SMA Client
    /// </summary>
    public class MQTT_SMClient : MQTT_ClientBase
    {
        #region Construction 

        public MQTT_SMClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {
        }

        #endregion

        #region Message handling device -> client  

        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                // Full OBIS keys ("1-0:...") or short ones, as the meter sends them.
                MQTTSmartMeterRoot eioMessage;
                // A match at index 0 can't occur in text that starts with '{', so > 0 just tests
                // whether "1-0:" occurs.
                if (jsonMessage.IndexOf("1-0:") > 0)
                    eioMessage = JsonConvert.DeserializeObject<MQTTSmartMeterRootFullOBIS>(jsonMessage);
                else eioMessage = JsonConvert.DeserializeObject<MQTTSmartMeterRootShortOBIS>(jsonMessage);

                // Any exception here, including one from deserializing, is caught and reported
                // only in StatusInfo.
                if (RunningDevices.ContainsKey(eioMessage.DeviceID))
                {
                    ((MQTTSmartMeter)RunningDevices[eioMessage.DeviceID]).Received(eioMessage);
                }
                else
                {
                    StatusInfo = $"Device {eioMessage.DeviceID} not defined";
                }
            }
            catch (Exception exc)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("MQTT Message eventhandler", exc);
            }
        }
        #endregion
    }
}
