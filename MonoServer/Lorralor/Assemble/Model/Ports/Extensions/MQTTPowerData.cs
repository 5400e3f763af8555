/*
 * Bridges an MQTT power-data topic to timetables and back. MQTT_PowerDataClient.Received checks an
 * incoming JSON message and turns it into a Timetable. It hands the timetable to a device
 * registered in RunningDevices, whose Received stores it and raises OnDataReceived. In the other
 * direction, MQTTPowerData.PublishValues serializes Out to JSON and sends it through the same
 * client. CreateNewClient sets that client to publish on its subscribe topic.
 */
using System;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using System.IO.Ports;

using Velvodor.MQTTBase;
using Newtonsoft.Json;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Communication;
using System.Net.NetworkInformation;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Payload sent by PublishValues; both properties become fields of the JSON object.
    /// </summary>
    public class OutputProperties
    {
        public byte SOC { get; set; }
        public double CurrentPower { get; set; }
    }

    public class MQTTPowerData : MQTTInputBase
    {
        /// <summary>
        /// Last timetable handed over by the client; it stays null until a message has been routed
        /// to this instance.
        /// </summary>
        public Timetable Timetable { get; private set; }

        public MQTTPowerData()
        {
            // Created up front so PublishValues has an object to serialize before any caller
            // assigns one.
            Out = new OutputProperties();
        }


        public OutputProperties Out
        {
            get;
            set;
        }



        public override string GetSubscribeTopic()
        {
            // A null topic is reported as an empty string, so callers always get a string back.
            if (string.IsNullOrEmpty(Topic))
            {
                return string.Empty;
            }
            return Topic;
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos)
        {
            // The client publishes on the topic it subscribes to, so values sent by PublishValues
            // go out on the topic the timetables arrive on.
            clientInfos.PublishTopic = clientInfos.SubscribeTopic;
            return new MQTT_PowerDataClient(connectInfos, clientInfos);
        }

        public void Received(Timetable timetable)
        {
            // The timetable is stored before the event fires, so handlers of OnDataReceived read
            // the new one.
            Timetable = timetable;
            OnDataReceived();
        }

        public void PublishValues()
        {

            // Nothing is published unless the attached client is a power-data client.
            if (this.Client is MQTT_PowerDataClient PowerDataClient)
            {
                string json = JsonConvert.SerializeObject(Out, new JsonSerializerSettings
                {
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    MaxDepth = 10,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                PowerDataClient.PublishValues(json);
            }
        }
    }

    public class MQTT_PowerDataClient : MQTT_ClientBase
    {
        public const string DeviceIDwithoutWildcards = "PowerData";

        public MQTT_PowerDataClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos) : base(connectInfos, infos)
        {

        }

        /// <summary>
        /// Returns the topic segment after the last slash, so "site/PowerData/setSchedule" gives
        /// "setSchedule". A topic without a slash gives index 0 and is returned whole.
        /// </summary>
        private string GetTimetableMethod(string topic)
        {
            string method;
            int trennstelle = topic.LastIndexOf("/") + 1;
            if (trennstelle < 0 && trennstelle < topic.Length)
            {
                method = topic;
            }
            else
            {
                method = topic.Substring(trennstelle);
            }
            return method;
        }

        /// <summary>
        /// Problems are reported through StatusInfo instead of being thrown, and any exception ends
        /// up in the catch.
        /// </summary>
        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                if (!jsonMessage.StartsWith("{") && !jsonMessage.EndsWith("}"))
                {
                    StatusInfo = $"Syntax error";
                    return;
                }

                StringBuilder stringBuilder = new StringBuilder();
                // Parse errors are collected in the StringBuilder and become the status text when
                // no timetable comes back.
                Timetable timetable = TimetableManager.DeserializeTimetableFromPowerDatas(jsonMessage, stringBuilder);

                if (timetable == null)
                {
                    StatusInfo = stringBuilder.ToString();
                    return;
                }
                timetable.Device = DeviceIDwithoutWildcards;

                string method = GetTimetableMethod(topic);

                // Lookup order is the fixed key "PowerData/setSchedule", then the last topic
                // segment, then "PowerData". The first key that is registered receives the
                // timetable, and the remaining keys are not tried.
                var deviceID = $"{timetable.Device}/setSchedule";
                if (RunningDevices.ContainsKey(deviceID))
                {
                    ((MQTTPowerData)RunningDevices[deviceID]).Received(timetable);
                    return;
                }
                if (RunningDevices.ContainsKey(method))
                {
                    ((MQTTTimetable)RunningDevices[method]).Received(timetable);
                    return;
                }
                if (RunningDevices.ContainsKey(DeviceIDwithoutWildcards))
                {
                    ((MQTTTimetable)RunningDevices[DeviceIDwithoutWildcards]).Received(timetable);
                    return;
                }

                // Reached only when none of the three keys is registered.
                StatusInfo = $"Received DeviceID: {deviceID} missing!";
            }
            catch (Exception ex)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("Received", ex);
            }
        }

        public void PublishValues(string json)
        {
            MQTTDeviceManager.PublishValues(this, json);
        }
    }
}
