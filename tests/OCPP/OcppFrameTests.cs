using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16;
using Velvodor.OCPP16.CLIENT;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.INTERN;
using Velvodor.OCPP16.MessageBase;
using Velvodor.OCPP16.WSS;
using Xunit;

namespace Tests.OCPP
{
    /// <summary>
    /// OCPP-J frames as a charge point and a relay take them.
    /// </summary>
    [Collection("OCPP")]
    public class OcppFrameTests
    {
        /// <summary>
        /// Each call gets a fresh charge point ID, so no state carries over between tests. The
        /// tests never connect to the URL; frames go straight to ProcessTextMessage.
        /// </summary>
        private static OCPP_ICLIENT NewChargePoint()
        {
            OCPP_ICLIENT chargePoint = new OCPP_ICLIENT(new OCPP_Manager(null, null), "ws://127.0.0.1:1/ocpp", "CP" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Constructed only for what its constructor does with chargePoint; the reference is
            // not kept.
            new OCPP_WssProcessor(chargePoint, CancellationToken.None);
            return chargePoint;
        }

        /// <summary>
        /// Returns null when the charge point sends no answer, otherwise the parsed frame, so
        /// callers can index [2] for the payload.
        /// </summary>
        private static JToken Answer(IOCPP_ChargingPoint chargePoint, string frame, bool onServer = false)
        {
            string answer = chargePoint.ProcessTextMessage(frame, onServer, out _, out _, out _);
            return answer == null ? null : JArray.Parse(answer);
        }

        [Fact]
        public void ChargePointAnswersTheCentralSystemsRequests()
        {
            OCPP_ICLIENT chargePoint = NewChargePoint();

            // A CallResult (type 3) carries the request's message ID "1" back unchanged.
            Assert.Equal("[3,\"1\",{\"status\":\"Accepted\"}]", Answer(chargePoint, "[2,\"1\",\"ChangeConfiguration\",{\"key\":\"HeartbeatInterval\",\"value\":\"30\"}]").ToString(Newtonsoft.Json.Formatting.None));
            // A value that is not a number and an unknown key both get NotSupported.
            Assert.Equal("NotSupported", (string)Answer(chargePoint, "[2,\"2\",\"ChangeConfiguration\",{\"key\":\"HeartbeatInterval\",\"value\":\"x\"}]")[2]["status"]);
            Assert.Equal("NotSupported", (string)Answer(chargePoint, "[2,\"3\",\"ChangeConfiguration\",{\"key\":\"Nope\",\"value\":\"1\"}]")[2]["status"]);
            // A flag takes the text that GetConfiguration reads back.
            Assert.Equal("Accepted", (string)Answer(chargePoint, "[2,\"9\",\"ChangeConfiguration\",{\"key\":\"PlugAndChargeMode\",\"value\":\"true\"}]")[2]["status"]);
            Assert.True(chargePoint.UsePlugAndChargeMode);

            // The "30" read back here was set by the first request. These steps depend on their
            // order. Known keys land in configurationKey and unknown ones in unknownKey.
            JToken some = Answer(chargePoint, "[2,\"4\",\"GetConfiguration\",{\"key\":[\"HeartbeatInterval\",\"Nope\"]}]")[2];
            Assert.Equal("{\"key\":\"HeartbeatInterval\",\"readonly\":false,\"value\":\"30\"}", some["configurationKey"].Single().ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("Nope", (string)some["unknownKey"].Single());

            // With no keys asked for, every key comes back. ConfigurationKeyCount counts itself,
            // so its value equals the array's length.
            JArray all = (JArray)Answer(chargePoint, "[2,\"5\",\"GetConfiguration\",{}]")[2]["configurationKey"];
            Assert.Equal(all.Count.ToString(), (string)all.Single(k => (string)k["key"] == "ConfigurationKeyCount")["value"]);
            Assert.True((bool)all.Single(k => (string)k["key"] == "ConnectorCount")["readonly"]);

            Assert.Equal("NotImplemented", (string)Answer(chargePoint, "[2,\"6\",\"TriggerMessage\",{\"requestedMessage\":\"DiagnosticsStatusNotification\"}]")[2]["status"]);
            Assert.Equal("Unlocked", (string)Answer(chargePoint, "[2,\"7\",\"UnlockConnector\",{\"connectorId\":1}]")[2]["status"]);
            Assert.Equal("Accepted", (string)Answer(chargePoint, "[2,\"8\",\"ChangeAvailability\",{\"connectorId\":1,\"type\":\"Inoperative\"}]")[2]["status"]);
            // Inoperative on connector 1 makes GetAvailable(1) false.
            Assert.False(chargePoint.GetAvailable(1));
        }

        [Fact]
        public void FramesThatAreNoValidCallGetNoAnswer()
        {
            OCPP_ICLIENT chargePoint = NewChargePoint();

            // Truncated JSON gets no answer and leaves nextRequest false.
            Assert.Null(chargePoint.ProcessTextMessage("[2,", false, out _, out bool nextRequest, out _));
            Assert.False(nextRequest);
            // A missing required field, an enum value outside its set, an unknown action and an
            // empty message ID each get no answer. The final ClearCache shows the charge point
            // still answers afterwards.
            Assert.Null(Answer(chargePoint, "[2,\"1\",\"ChangeConfiguration\",{\"key\":\"HeartbeatInterval\"}]"));
            Assert.Null(Answer(chargePoint, "[2,\"2\",\"Reset\",{\"type\":\"Later\"}]"));
            Assert.Null(Answer(chargePoint, "[2,\"3\",\"NoSuchAction\",{}]"));
            Assert.Null(Answer(chargePoint, "[2,\"\",\"ClearCache\",{}]"));
            Assert.Equal("Accepted", (string)Answer(chargePoint, "[2,\"4\",\"ClearCache\",{}]")[2]["status"]);
        }

        [Fact]
        public void ChargePointPairsAnswersWithItsPendingRequests()
        {
            OCPP_ICLIENT chargePoint = NewChargePoint();
            // The state is set by hand. Nothing is sent on a socket; requests are read back from
            // ServerQueue.
            chargePoint.ServerState = ConnectionStates.Connected;

            chargePoint.SendBootNotification();
            Assert.True(chargePoint.ServerQueue.TryDequeue(out JArray boot));
            Assert.Equal("BootNotification", (string)boot[2]);
            // An answer under an ID with no pending request is dropped and does not register the
            // charge point.
            Assert.Null(Answer(chargePoint, "[3,\"other\",{\"status\":\"Accepted\",\"currentTime\":\"2024-01-01T00:00:00Z\",\"interval\":30}]"));
            Assert.False(chargePoint.ServerIsConnectedAndRegistered);
            // An interval of 1 makes a heartbeat due one second later, which is why the test
            // sleeps 1100 ms below.
            Answer(chargePoint, "[3,\"" + boot[1] + "\",{\"status\":\"Accepted\",\"currentTime\":\"2024-01-01T00:00:00Z\",\"interval\":1}]");
            Assert.True(chargePoint.ServerIsConnectedAndRegistered);
            Assert.Equal("1", (string)Answer(chargePoint, "[2,\"1\",\"GetConfiguration\",{\"key\":[\"HeartbeatInterval\"]}]")[2]["configurationKey"][0]["value"]);

            // An answer is taken once: a second one with the same id changes nothing.
            Answer(chargePoint, "[3,\"" + boot[1] + "\",{\"status\":\"Rejected\",\"currentTime\":\"2024-01-01T00:00:00Z\",\"interval\":30}]");
            Assert.True(chargePoint.ServerIsConnectedAndRegistered);

            // The heartbeat follows the interval the central system gave.
            chargePoint.TrySendEverySecond();
            // Right after registration no heartbeat is due yet.
            Assert.True(chargePoint.ServerQueue.IsEmpty);
            Thread.Sleep(1100);
            chargePoint.TrySendEverySecond();
            Assert.True(chargePoint.ServerQueue.TryDequeue(out JArray heartbeat));
            Assert.Equal("[2,\"" + heartbeat[1] + "\",\"Heartbeat\",{}]", heartbeat.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(1, chargePoint.OpenHeartBeats);
            // A CallError for the pending heartbeat gets no answer but sets nextRequest. The
            // CallResult under the same ID afterwards leaves OpenHeartBeats at 1.
            Assert.Null(chargePoint.ProcessTextMessage("[4,\"" + heartbeat[1] + "\",\"InternalError\",\"\",{}]", false, out _, out bool nextRequest, out _));
            Assert.True(nextRequest);
            Answer(chargePoint, "[3,\"" + heartbeat[1] + "\",{\"currentTime\":\"2024-01-01T00:00:00Z\"}]");
            Assert.Equal(1, chargePoint.OpenHeartBeats);
        }
        // The relay is abstract: its owner supplies the central system's commands.
        private class Relay : OCPP_ChargingPointProxy
        {
            public Relay() : base(new OCPP_Manager(null, null), "localhost:1/ocpp", "RELAY") { }
            public override void CloneSettings(IOCPP_ChargingPoint old) { }
            public override void RefreshConnector(OCPP_ConnectorBase connector) { }
            public override void StartCharging(int connectorId, string remoteStartIdTag) { }
            public override void StopCharging(int connectorId) { }
            public override void SendResetToClient(bool hard) { }
            public override void SendGetConfigurationToClient() { }
            /// <summary>
            /// Only BootNotification sends anything upstream; the other overrides do nothing.
            /// </summary>
            public override void SendBootNotification() { SendToServer(new Velvodor.OCPP16.Message.BootNotificationRequest("V", "M", null, null)); }
        }

        [Fact]
        public void RelayAnswersLocallyUntilRegisteredAndPassesTheCentralSystemsRequestsOn()
        {
            Relay relay = new Relay();
            new OCPP_WssProcessor(relay, CancellationToken.None);
            relay.ClientState = ConnectionStates.Connected;

            // True marks frames from the charge point's side. Before the relay is registered
            // upstream, it answers BootNotification and StatusNotification itself.
            JToken boot = Answer(relay, "[2,\"b\",\"BootNotification\",{\"chargePointVendor\":\"V\",\"chargePointModel\":\"M\"}]", true);
            Assert.Equal("Accepted", (string)boot[2]["status"]);
            Assert.Equal("{}", Answer(relay, "[2,\"s\",\"StatusNotification\",{\"connectorId\":1,\"errorCode\":\"NoError\",\"status\":\"Available\"}]", true)[2].ToString());

            relay.ServerState = ConnectionStates.Connected;
            relay.SendBootNotification();
            Assert.True(relay.ServerQueue.TryDequeue(out JArray upstreamBoot));
            // The relay consumes the upstream boot answer itself: no answer and no forwarding.
            Assert.Null(relay.ProcessTextMessage("[3,\"" + upstreamBoot[1] + "\",{\"status\":\"Accepted\",\"currentTime\":\"2024-01-01T00:00:00Z\",\"interval\":30}]", false, out bool sendForward, out _, out _));
            Assert.False(sendForward);
            Assert.True(relay.ServerIsConnectedAndRegistered);

            // Once registered, requests from either side get no local answer and are forwarded.
            Assert.Null(relay.ProcessTextMessage("[2,\"h\",\"Heartbeat\",{}]", true, out sendForward, out _, out _));
            Assert.True(sendForward);
            Assert.Null(relay.ProcessTextMessage("[2,\"r\",\"RemoteStartTransaction\",{\"idTag\":\"TAG1\"}]", false, out sendForward, out _, out _));
            Assert.True(sendForward);
        }
        [Fact]
        public void CentralSystemKeepsTheConnectorsMeterAndStatus()
        {
            // The delegate accepts every tag, yet StartTransaction on connector 2, which has no
            // connector assigned, is answered Invalid and still gets transactionId 1.
            OCPP_ConnectorISERVER connector = new OCPP_ConnectorISERVER((cp, token, start) => new IdTagInfo(AuthorizationStatus.Accepted), (cp, values) => { }, OcppLinkTests.ServerListener) { ChargePointID = "CS1", ConnectorID = 1 };
            OCPP_ISERVER chargePoint = new OCPP_ISERVER(connector.OcppManager, "localhost:1/ocpp/", "CS1");
            new OCPP_WssProcessor(chargePoint, CancellationToken.None);
            chargePoint.AssignConnector(connector);

            // {0} is the message ID, {1} the timestamp and {2} the unmeasured kWh reading. Braces
            // are doubled for string.Format. 12.345 kWh becomes EnergyIn 12345; the 99 Wh
            // Sample.Clock value is not taken.
            string meterValues = "[2,\"m{0}\",\"MeterValues\",{{\"connectorId\":1,\"meterValue\":[{{\"timestamp\":\"{1}\",\"sampledValue\":["
                + "{{\"value\":\"{2}\",\"unit\":\"kWh\"}},{{\"value\":\"7.4\",\"measurand\":\"Power.Active.Import\",\"unit\":\"kW\"}},"
                + "{{\"value\":\"80\",\"measurand\":\"SoC\",\"unit\":\"Percent\",\"location\":\"EV\"}},{{\"value\":\"99\",\"unit\":\"Wh\",\"context\":\"Sample.Clock\"}}]}}]}}]";
            Assert.Equal("{}", Answer(chargePoint, string.Format(meterValues, 1, "2024-01-01T10:00:00Z", "12.345"), true)[2].ToString());
            Assert.Equal(12345UL, connector.EnergyIn);
            Assert.Equal(80, connector.SOC);
            // No StatusNotification was sent; these meter values alone leave the connector at
            // Charging.
            Assert.Equal((int)ChargePointStatus.Charging, connector.ConnectorStatusID);

            // A reading older than the last one is not taken.
            Answer(chargePoint, string.Format(meterValues, 2, "2024-01-01T09:00:00Z", "1"), true);
            Assert.Equal(12345UL, connector.EnergyIn);

            JToken start = Answer(chargePoint, "[2,\"s\",\"StartTransaction\",{\"connectorId\":2,\"idTag\":\"TAG1\",\"meterStart\":0,\"timestamp\":\"2024-01-01T10:00:00Z\"}]", true)[2];
            Assert.Equal("Invalid", (string)start["idTagInfo"]["status"]);
            Assert.Equal(1, (int)start["transactionId"]);
            // A DataTransfer with an unknown vendorId is still Accepted.
            Assert.Equal("Accepted", (string)Answer(chargePoint, "[2,\"d\",\"DataTransfer\",{\"vendorId\":\"Other\"}]", true)[2]["status"]);
        }
    }
}
