/*
 * Reads incoming JSON into a ConsolinnoIO and passes it to the creator device when that device is
 * an MQTTConImp. Parse errors and any other creator type are reported only through StatusInfo and
 * never thrown. The Subscribed override simply forwards to the base.
 */
using Velvodor.MQTTBase;

using Newtonsoft.Json;

using MQTTnet;
using Newtonsoft.Json.Linq;

using System;

namespace Velvodor.MQTTPorts
{
    public class MQTT_ConImpClient : MQTT_ClientBase
    {
        MQTT_ConnectInfos eioConnectInfos;
        #region Construction 

        public MQTT_ConImpClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
            eioConnectInfos = connectInfos;
        }

        public override bool Subscribed
        {
            get => base.Subscribed;
            set => base.Subscribed = value;
        }

        #endregion
        #region Message handling client -> device  

        public override void Received(string jsonMessage, string topic)
        {
            try
            {
                // Uses the same settings MQTT_ConOutClient writes with, so timestamps are read as
                // UTC in its millisecond format.
                var eioIo = JsonConvert.DeserializeObject<ConsolinnoIO>(jsonMessage, MQTT_ConOutClient.JsonTimeUtc);

                if (ClientInfos.CreatorDevice is MQTTConImp eioExchange)
                {
                   eioExchange.Received(eioIo);
                }
                else
                    StatusInfo = "MQTTDeviceManager.Received.ConExchange != MQTTConExchange";
            }
            catch (Exception exc)
            {
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("MQTT Message eventhandler", exc);
            }
        }

        #endregion
    }
}
