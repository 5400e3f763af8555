using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16;
using Velvodor.OCPP16.CLIENT;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.INTERN;
using Velvodor.OCPP16.MessageBase;
using Velvodor.OCPP16.TCP;
using Xunit;

namespace Tests.OCPP
{
    /// <summary>
    /// The library's charge point (client role) against its central system (server role) over
    /// WebSocket on 127.0.0.1.
    /// </summary>
    [Collection("OCPP")]
    public class OcppLinkTests
    {
        /// <summary>
        /// Binds loopback on the connector's LocalProcessorPort. OcppFrameTests uses the same
        /// listener.
        /// </summary>
        internal static readonly CreateNewListenerDelegate ServerListener = (manager, connector, create) =>
            new OCPP_TcpServer(manager, new IPEndPoint(IPAddress.Loopback, ((OCPP_ConnectorISERVER)connector).LocalProcessorPort), create);

        private static readonly CreateNewListenerDelegate ClientListener = OCPP_ProcessorBase.GetOCPP_WssClient_FromAssembly;

        private readonly List<MeterValue> _meterValues = new List<MeterValue>();

        /// <summary>
        /// The OS picks an unused loopback port, which is released again for the central system to
        /// bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> condition, string what, int seconds = 8)
        {
            Assert.True(TestSchema.WaitFor(condition, seconds * 1000), "timed out waiting for " + what);
        }

        // The port's check: TAG1 and the master tag are accepted, every other tag is blocked.
        private readonly List<string> _asked = new List<string>();

        /// <summary>
        /// Records every tag asked about, so a test can wait for a rejected tag, which raises no
        /// event. The lock guards against the test thread reading the list while it is filled.
        /// </summary>
        private IdTagInfo Authorize(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction)
        {
            lock (_asked)
                _asked.Add(token.ToString());
            return new IdTagInfo(token.ToString() == "TAG1" || token.ToString() == "MFAB" ? AuthorizationStatus.Accepted : AuthorizationStatus.Blocked, DateTime.UtcNow.AddHours(1), null);
        }

        private void MeterValues(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues)
        {
            lock (_meterValues)
                _meterValues.AddRange(meterValues);
        }

        /// <summary>
        /// The central system gets the same ID as the charge point; it accepts only charge points
        /// it knows, see CentralSystemAcceptsKnownChargePointsOnly.
        /// </summary>
        private OCPP_ConnectorISERVER StartCentralSystem(int port, string chargePointId)
        {
            OCPP_ConnectorISERVER server = new OCPP_ConnectorISERVER(Authorize, MeterValues, ServerListener) { LocalProcessorPort = port, ChargePointID = chargePointId, ConnectorID = 1 };
            server.SchemaStarted();
            return server;
        }

        private static OCPP_ConnectorICLIENT StartChargePoint(int port, string chargePointId)
        {
            OCPP_ConnectorICLIENT client = new OCPP_ConnectorICLIENT(ClientListener) { ServerHostPath = "ws://127.0.0.1:" + port + "/ocpp", ChargePointID = chargePointId, ConnectorID = 1, Vendor = "Velvodor", Model = "Test" };
            client.SchemaStarted();
            // Returns only once the charge point is connected, or fails after 8 s.
            WaitFor(() => client.ServerIsConnected, "registration");
            return client;
        }

        /// <summary>
        /// The charge point stops first. It is null when StartChargePoint failed.
        /// </summary>
        private static void Stop(OCPP_ConnectorISERVER server, OCPP_ConnectorICLIENT client)
        {
            client?.SchemaStopping();
            server.SchemaStopping();
        }

        [Fact]
        public void ChargePointRunsATransactionAtTheCentralSystem()
        {
            int port = FreePort();
            string id = "CP" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OCPP_ConnectorISERVER server = StartCentralSystem(port, id);
            OCPP_ConnectorICLIENT client = null;
            try
            {
                client = StartChargePoint(port, id);
                WaitFor(() => server.ClientIsConnected, "charge point at the central system");

                client.ConnectorStatusID = (int)ChargePointStatus.Preparing;
                WaitFor(() => server.ConnectorStatusID == (int)ChargePointStatus.Preparing, "status notification");

                int authorized = 0;
                client.IdTagAuthorized += (s, e) => authorized++;
                // WRONG is blocked, so no IdTagAuthorized follows. After the central system has
                // seen it, 300 ms more shows no event comes late.
                client.Authorize("WRONG", false);
                WaitFor(() => { lock (_asked) return _asked.Contains("WRONG"); }, "authorize at the central system");
                Thread.Sleep(300);
                Assert.Equal(0, authorized);
                client.Authorize("TAG1", false);
                WaitFor(() => authorized == 1, "authorize accepted");
                Assert.Equal("TAG1", client.AuthorizedIdTag);

                // Set before charging starts, so the transaction's MeterStartWh is 1000.
                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1000;
                client.ChargingOnOff = true;
                WaitFor(() => server.ActiveTransactionID.HasValue && server.IsActive, "start transaction");
                WaitFor(() => client.ActiveTransactionID == server.ActiveTransactionID, "transaction id at the charge point");
                Assert.Equal(1000UL, server.MeterStartWh);
                Assert.Equal((int)ChargePointStatus.Charging, server.ConnectorStatusID);

                client.SOC = 40;
                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1500;
                // Meter values go out clock-aligned, here every second.
                client.ChargingPoint.ProcessTextMessage("[2,\"c\",\"ChangeConfiguration\",{\"key\":\"MeterValueSampleInterval\",\"value\":\"1\"}]", false, out _, out _, out _);
                WaitFor(() => server.EnergyIn == 1500, "meter values");
                // The central system's listener gets them after it has taken the meter reading.
                WaitFor(() => { lock (_meterValues) return _meterValues.SelectMany(m => m.SampledValues).Any(v => v.Measurand == Measurand.SOC && v.Value == "40"); }, "state of charge");

                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 2500;
                // The charge point ends the transaction itself, so the stop reason is Local and
                // MeterStopWh takes the 2500 Wh just set.
                client.ChargingOnOff = false;
                WaitFor(() => server.MeterStopWh == 2500, "stop transaction");
                Assert.False(server.IsActive);
                Assert.Equal("Local", server.StopReason);
            }
            finally
            {
                Stop(server, client);
            }
        }
        [Fact]
        public void CentralSystemStartsStopsAndResetsTheChargePoint()
        {
            int port = FreePort();
            string id = "CP" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OCPP_ConnectorISERVER server = StartCentralSystem(port, id);
            OCPP_ConnectorICLIENT client = null;
            try
            {
                client = StartChargePoint(port, id);
                int started = 0, stopped = 0;
                client.StartCharging += (s, e) => started++;
                client.StopCharging += (s, e) => stopped++;
                client.ConnectorStatusID = (int)ChargePointStatus.Preparing;
                WaitFor(() => server.ConnectorStatusID == (int)ChargePointStatus.Preparing, "status notification");

                // Set before ChargingOnOff, so the remote start carries TAG1.
                server.RemoteStartIdTag = "TAG1";
                server.ChargingOnOff = true;
                WaitFor(() => started == 1, "remote start");
                Assert.Equal("TAG1", client.AuthorizedIdTag);

                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1000;
                // A remote start only authorizes the tag. The transaction begins when the charge
                // point switches charging on.
                client.ChargingOnOff = true;
                WaitFor(() => server.ConnectorStatusID == (int)ChargePointStatus.Charging && client.ActiveTransactionID.HasValue, "start transaction");

                server.ChargingOnOff = false;
                WaitFor(() => stopped == 1, "remote stop");

                server.HardReset = true;
                // The central system records HardReset as the stop reason, and the charge point's
                // Reset reads 2.
                WaitFor(() => server.StopReason == "HardReset", "reset");
                Assert.Equal(2, client.Reset);
            }
            finally
            {
                Stop(server, client);
            }
        }
        [Fact]
        public void CentralSystemAcceptsKnownChargePointsOnly()
        {
            int port = FreePort();
            string id = "CP" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OCPP_ConnectorISERVER server = StartCentralSystem(port, id);
            try
            {
                using (ClientWebSocket unknown = new ClientWebSocket())
                {
                    unknown.Options.AddSubProtocol("ocpp1.6");
                    // An ID the central system does not know fails the handshake. The 5 s token
                    // bounds the wait.
                    Assert.ThrowsAny<WebSocketException>(() => unknown.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ocpp/UNKNOWN"), new CancellationTokenSource(5000).Token).GetAwaiter().GetResult());
                }
                using (ClientWebSocket station = new ClientWebSocket())
                {
                    station.Options.AddSubProtocol("ocpp1.6");
                    // A known ID completes the handshake with the ocpp1.6 subprotocol.
                    Assert.True(station.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ocpp/" + id), CancellationToken.None).Wait(5000));
                    Assert.Equal("ocpp1.6", station.SubProtocol);
                    // websocket-sharp drops a session whose first frame comes while it opens.
                    WaitFor(() => server.ClientIsConnected, "charge point at the central system");
                    station.SendAsync(Encoding.UTF8.GetBytes("[2,\"b1\",\"BootNotification\",{\"chargePointVendor\":\"V\",\"chargePointModel\":\"M\"}]"), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
                    byte[] buffer = new byte[4096];
                    Task<WebSocketReceiveResult> receive = station.ReceiveAsync(buffer, CancellationToken.None);
                    Assert.True(receive.Wait(5000));
                    JArray answer = JArray.Parse(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count));
                    Assert.Equal(3, (int)answer[0]);
                    Assert.Equal("b1", (string)answer[1]);
                    Assert.Equal("Accepted", (string)answer[2]["status"]);
                    // The central system hands a directly connected station an interval of 60.
                    Assert.Equal(60, (int)answer[2]["interval"]);
                }
            }
            finally
            {
                server.SchemaStopping();
            }
        }
    }

    /// <summary>
    /// Tests in this collection run one at a time; both OCPP classes share it.
    /// </summary>
    [CollectionDefinition("OCPP", DisableParallelization = true)]
    public class OcppCollection
    {
    }
}
