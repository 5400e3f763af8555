/*
 * Receives timetables over MQTT and hands each one to a registered input port.
 * MQTT_TimetableClient.Received checks whether a message looks like JSON, deserializes it through
 * TimetableManager, derives a device ID from the topic and looks up the target MQTTTimetable in
 * RunningDevices. That port stores the timetable and then raises OnDataReceived. Failures are
 * reported through StatusInfo and are not thrown to the caller.
 */
using System;
using System.Text;
using Velvodor.MQTTBase;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.MQTT;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    #region Datenempfang

    /// <summary>
    /// Input port whose latest value is a Timetable; CreateNewClient ties it to
    /// MQTT_TimetableClient, which delivers data by calling Received.
    /// </summary>
    public class MQTTTimetable : MQTTInputBase
    {
        #region Konstruktor
        public MQTTTimetable()
        {
        }
        #endregion

        #region öffentliche Felder
        private Timetable timetable;
        public Timetable Timetable
        {
            get { return timetable; }
        }
        #endregion

        #region private Felder
        private void SetTimetable(Timetable value)
        {
            timetable = value;
        }
        #endregion

        #region öffentliche Methoden

        /// <summary>
        /// Yields an empty string instead of null when no Topic is set.
        /// </summary>
        public override string GetSubscribeTopic()
        {
            if (String.IsNullOrEmpty(Topic))
            {
                return String.Empty;
            }
            else
            {
                return Topic;
            }
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos)
        {
            return new MQTT_TimetableClient(connectInfos, clientInfos);
        }

        /// <summary>
        /// The timetable is stored before OnDataReceived fires, so handlers that read Timetable
        /// already see the new value.
        /// </summary>
        public void Received(Timetable timetable)
        {
            SetTimetable(timetable);
            OnDataReceived();
        }
        #endregion
    }


    public class MQTT_TimetableClient : MQTT_ClientBase
    {
        /// <summary>
        /// Last-resort key into RunningDevices, used when neither the composed topic key nor the
        /// bare device ID matches.
        /// </summary>
        public const string DeviceIDwithoutWildcards = "Timetable";

        #region Konstruktor
        public MQTT_TimetableClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos infos)
            : base(connectInfos, infos)
        {
        }
        #endregion

        #region Methoden
        /// <summary>
        /// Takes the text after the last single-level wildcard; if the topic has none, LastIndexOf
        /// gives -1, index becomes 0 and Substring returns the whole topic.
        /// </summary>
        private static string GetDeviceID(string topic)
        {
            int index = topic.LastIndexOf(MQTTUtil.MosquittoSingleLevelWildcard) + 1;
            string deviceID;
            if ((index < 0) && (index < topic.Length))
            {
                deviceID = topic;
            }
            else
            {
                deviceID = topic.Substring(index);
            }
            return deviceID;
        }

        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                if ((!jsonMessage.StartsWith("{")) && (!jsonMessage.EndsWith("}")))
                {
                    StatusInfo = "Status: message is no JSON object"; //Status information
                    return;
                }
                StringBuilder builder = new StringBuilder();
                Timetable timetable = TimetableManager.DeserializeTimetableFromString(jsonMessage, builder);
                if (timetable == null)
                {
                    StatusInfo = builder.ToString(); //Status information
                    return;
                }
                // Keys are tried from most to least specific: the timetable's Device joined by the
                // wildcard to the topic's device ID, then the device ID alone, then the constant
                // fallback; the first match wins.
                string deviceID = GetDeviceID(topic);
                string topicMatch = timetable.Device + MQTTUtil.MosquittoSingleLevelWildcard + deviceID;
                if (RunningDevices.ContainsKey(topicMatch))
                {
                    ((MQTTTimetable)RunningDevices[topicMatch]).Received(timetable);
                }
                else if (RunningDevices.ContainsKey(deviceID))
                {
                    ((MQTTTimetable)RunningDevices[deviceID]).Received(timetable);
                }
                else if (RunningDevices.ContainsKey(DeviceIDwithoutWildcards))
                {
                    ((MQTTTimetable)RunningDevices[DeviceIDwithoutWildcards]).Received(timetable);
                }
                else
                {
                    StatusInfo = "Status of " + topicMatch + ": No running device with this deviceID"; //Status information
                }
            }
            catch (Exception exception)
            {
                // Any exception, including one from deserialization or from the cast to
                // MQTTTimetable, ends up as status text.
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("Receive Data of {0} failed", exception); //Status information
            }
        }
        #endregion
    }

    #endregion

}
