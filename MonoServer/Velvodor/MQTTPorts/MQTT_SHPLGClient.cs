/*
 * Maps plain-text values from a plug's per-value MQTT topics onto the MQTTShellyPlug registered
 * under the creator device's ID, choosing the property by the topic's ending. Switch publishes
 * "on" or "off" to it.
 */
using System;
using System.Globalization;

using Velvodor.MQTTBase;

namespace Velvodor.MQTTPorts
{
    public class MQTT_SHPLGClient : MQTT_ClientBase
    {
        #region Construction 

        public MQTT_SHPLGClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
        }


        #endregion
        #region Message handling device -> client  

        public override void Received(string topicValue, string topic)
        {

            // A running device of another type yields null, and the message is then ignored.
            var device = RunningDevices[ClientInfos.CreatorDevice.DeviceID] as MQTTShellyPlug;
            if (device != null)
            {
                if (topic.EndsWith("aenergy/by_minute=0"))
                {
                    // Numbers parse with the invariant culture, so "12.5" gives 12.5 on any
                    // locale; text that doesn't parse leaves the value unchanged.
                    if (Double.TryParse(topicValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double eioValue))
                        device.ActiveEnergyOutput1 = eioValue;
                }
                else if (topic.EndsWith("apower"))
                {
                    if (Double.TryParse(topicValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double eioValue))
                        device.ActivePower1 = eioValue;
                }
                else if (topic.EndsWith("/relay/0"))
                {
                    // The relay state matches case-insensitively, so "ON" sets true; any other
                    // text leaves OutputSwitch as it is.
                    var check = topicValue.ToLower();

                    if (check == "on")
                    {
                        device.OutputSwitch = true;
                    }
                    else if (check == "off")
                    {
                        device.OutputSwitch = false;
                    }
                }
            }
        }
        #endregion
        #region Functions

        public void Switch(bool onOff)
        {
            MQTTDeviceManager.PublishValues(this, onOff? $"on" : "off");
        }

        #endregion
    }
}
