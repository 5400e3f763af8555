using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.OCPP;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Serializer;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16;
using Velvodor.OCPP16.CLIENT;
using Velvodor.OCPP16.Enums;
using Xunit;

namespace Tests.OCPP
{
    /// <summary>
    /// A schema with a charge point port and a vehicle port, loaded and started as the runtime
    /// does: the port's central system listens on 3002 and the project's own charge point
    /// connects to ws://127.0.0.1:3002/ocpp/ID.
    /// </summary>
    [Collection("OCPP")]
    public class ChargePointPortTests : IClassFixture<ChargePointPortTests.CentralSystemPort>
    {
        /// <summary>
        /// The port's central system always listens on 3002: test runs of other checkouts on this
        /// machine take turns through a lock file.
        /// </summary>
        public sealed class CentralSystemPort : IDisposable
        {
            /// <summary>
            /// Held for the fixture's lifetime; while it is open, no other test run can use port
            /// 3002.
            /// </summary>
            private readonly FileStream _lock;

            public CentralSystemPort()
            {
                string path = Path.Combine(Path.GetTempPath(), "ocpp-central-system-3002.lock");
                // Another run holding the lock is waited for, up to 3 minutes.
                DateTime end = DateTime.UtcNow.AddMinutes(3);
                while (_lock == null)
                {
                    try
                    {
                        // FileShare.None makes the open fail with IOException while another
                        // process holds the file. After 3 minutes the filter is false and the
                        // exception fails the fixture.
                        _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException) when (DateTime.UtcNow < end)
                    {
                        Thread.Sleep(200);
                    }
                }
            }

            public void Dispose()
            {
                _lock.Dispose();
            }
        }

        private const ushort ChargePointAddress = 1;
        private const ushort VehicleAddress = 2;
        // Connector IDs of ChargePointPortMfc and VehiclePortMfc.
        private const byte Trigger = 12, Address = 13, ConnectorId = 14, MeterValue = 16, ConnectorStatus = 35, ChargingOnOff = 36,
            AuthorizeConnector = 37, CurrentPower = 38, OcppEnabled = 34, Soc = 41, TriggerReset = 50, TimeOut = 55, VehicleReady = 13;

        private static PortConnector C(PortBaseMfc port, byte id)
        {
            return port.ConnectorList.FindConnectorByConID(id);
        }

        private static void WaitFor(Func<bool> condition, string what, int seconds = 8)
        {
            Assert.True(TestSchema.WaitFor(condition, seconds * 1000), "timed out waiting for " + what);
        }

        private static byte[] BuildSchema(string chargePointId, bool ocpp, bool online)
        {
            SchemaMfc schema = TestSchema.New(36);
            schema.IsOnline = online;
            schema.ClientHostname = "127.0.0.1";
            schema.ClientPort = 9;
            CommunicationInterface ocppInterface = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.OCPP };
            ocppInterface.AddOrUpdateSetting(InterfaceSettingIndex.ID, 1);
            schema.Interfaces.Add(ocppInterface);
            FunctionBlockMfc fb = schema.FunctionBlock;
            ChargePointPortMfc chargePoint = new ChargePointPortMfc(fb, ChargePointAddress) { Name = "Wallbox" };
            fb.AddPort(chargePoint);
            // The charge point ID goes on the Address connector. The station must connect with the
            // same ID, and the records carry it as Name.
            C(chargePoint, Address).Value = new DoubleN(chargePointId);
            C(chargePoint, ConnectorId).Value = 1;
            // With OCPP off the port opens no listener on 3002.
            C(chargePoint, OcppEnabled).Value = ocpp ? 1 : 0;
            // The port's 5 s time-out, which the authorize tests wait past.
            C(chargePoint, TimeOut).Value = 5;
            fb.AddPort(new VehiclePortMfc(fb, VehicleAddress) { Name = "Car" });
            return TestSchema.Serialize(schema);
        }

        // Loaded and started by SchemaMgr as the runtime does, behind its licence gate; the
        // online server it names is a closed port on this machine.
        private static TestSchema LoadAndStart(byte[] file)
        {
            TestSchema run = new TestSchema(file, null).Start();
            Assert.True(run.Schema.IsRunning);
            return run;
        }

        private static void Stop(TestSchema run, OCPP_ConnectorICLIENT client)
        {
            // The station is stopped before the schema. client is null in tests that use no
            // station.
            client?.SchemaStopping();
            run.Dispose();
        }

        // The port opens 3002 on the schema's threads; a charge point that finds it closed retries
        // only after 60 s, so it starts once the central system listens.
        private static bool CentralSystemListens()
        {
            using (TcpClient probe = new TcpClient())
            {
                try { probe.Connect(IPAddress.Loopback, 3002); return true; }
                catch (SocketException) { return false; }
            }
        }

        private static OCPP_ConnectorICLIENT StartChargePoint(string chargePointId)
        {
            WaitFor(CentralSystemListens, "the central system on 3002");
            OCPP_ConnectorICLIENT client = new OCPP_ConnectorICLIENT(OCPP_ProcessorBase.GetOCPP_WssClient_FromAssembly) { ServerHostPath = "ws://127.0.0.1:3002/ocpp", ChargePointID = chargePointId, ConnectorID = 1, Vendor = "Velvodor", Model = "Test" };
            client.SchemaStarted();
            WaitFor(() => client.ServerIsConnected, "boot at the charge point port");
            return client;
        }

        private static string NewId()
        {
            // A new ID per test keeps each test's records and connections apart from earlier
            // tests'.
            return "CP" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // The records the ports queued for the server, read as the server reads them.
        private static List<T> Records<T>(SchemaMfc schema, ConfigProperties property) where T : new()
        {
            List<T> records = new List<T>();
            DataPack pack = schema.FunctionBlock.Packs.RemoteDataPack;
            for (int i = 0; i < pack.Count; i++)
            {
                // Items are read by index, and the same pack is read again on every poll.
                DataItem item = pack.Peek(i);
                if (item.Property == property)
                {
                    T record = new T();
                    new SerializeMfc(true).DeSerialize(item.Value, record);
                    records.Add(record);
                }
            }
            return records;
        }

        private static double Value(PortBaseMfc port, byte id)
        {
            DoubleN value = C(port, id).Value;
            // NaN compares unequal to every number, so an empty connector never satisfies a
            // WaitFor.
            return value.HasValue ? value.Value : double.NaN;
        }

        [Fact]
        public void StationRunsATransactionAtTheChargePointPort()
        {
            string id = NewId();
            TestSchema run = LoadAndStart(BuildSchema(id, true, true));
            SchemaMfc schema = run.Schema;
            OCPP_ConnectorICLIENT client = null;
            try
            {
                Assert.IsType<OCPPComPort>(schema.ComPorts[0]);
                Assert.True(schema.ComPorts[0].IsConnected);
                PortBaseMfc port = schema.FunctionBlock.FindFBAddress(ChargePointAddress);

                client = StartChargePoint(id);
                client.ConnectorStatusID = (int)ChargePointStatus.Preparing;
                WaitFor(() => Value(port, ConnectorStatus) == (int)ChargePointStatus.Preparing, "status at the port");

                // The master tag is accepted without asking the server.
                int authorized = 0;
                client.IdTagAuthorized += (s, e) => authorized++;
                client.Authorize("MFAB", false);
                WaitFor(() => authorized == 1, "master tag accepted");

                // The meter reading set before charging starts is the transaction's start value.
                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1000;
                client.ChargingOnOff = true;
                WaitFor(() => Value(port, ConnectorStatus) == (int)ChargePointStatus.Charging && client.ActiveTransactionID.HasValue, "start transaction");

                client.SOC = 40;
                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1500;
                client.PowerActiveImportKW[0] = 7.4;
                // An OCPP-J CALL frame (type 2) handled as if the central system had sent it. A 1
                // s sample interval makes meter values arrive within the 8 s wait.
                client.ChargingPoint.ProcessTextMessage("[2,\"c\",\"ChangeConfiguration\",{\"key\":\"MeterValueSampleInterval\",\"value\":\"1\"}]", false, out _, out _, out _);
                WaitFor(() => Value(port, Soc) == 40 && Value(port, MeterValue) == 1500 && Value(port, CurrentPower) == 7.4, "meter values at the port");

                client.ChargingOnOff = false;
                WaitFor(() => Value(port, ConnectorStatus) == (int)ChargePointStatus.Finishing, "stop transaction");
            }
            finally
            {
                Stop(run, client);
            }
        }

        [Fact]
        public void PortAsksTheServerForOtherTagsAndBlocksThemWithoutAnswer()
        {
            string id = NewId();
            TestSchema run = LoadAndStart(BuildSchema(id, true, true));
            SchemaMfc schema = run.Schema;
            OCPP_ConnectorICLIENT client = null;
            try
            {
                PortBaseMfc port = schema.FunctionBlock.FindFBAddress(ChargePointAddress);
                client = StartChargePoint(id);
                int authorized = 0;
                client.IdTagAuthorized += (s, e) => authorized++;

                // No answer within the port's time-out (5 s): blocked.
                client.Authorize("WRONG", false);
                WaitFor(() => Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData).Any(r => r.DataType == ChargePointDataType.Authorize && r.CardNumber == "WRONG"), "authorize record");
                // Taken once the WRONG request is seen, to measure the 5 s time-out from there.
                DateTime asked = DateTime.UtcNow;

                client.Authorize("TAG1", false);
                ChargePointPortData record = null;
                // TAG1's record is the last matching one. This wait is allowed up to 12 s.
                WaitFor(() => (record = Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData).LastOrDefault(r => r.DataType == ChargePointDataType.Authorize && r.CardNumber == "TAG1")) != null, "authorize record", 12);
                Assert.Equal(id, record.Name);
                // The server's answer: the record's dialog number on AuthorizeConnector, as its
                // config pack sets it.
                C(port, AuthorizeConnector).SetValueFromFlash(record.ConnectorId, DateTime.Now.Ticks);
                WaitFor(() => authorized == 1, "server accepted the tag");
                Assert.Equal("TAG1", client.AuthorizedIdTag);

                // Sleeps until 6 s after WRONG was asked, past its 5 s time-out. Math.Max stops a
                // negative sleep if that time has already passed.
                Thread.Sleep(Math.Max(0, 6000 - (int)(DateTime.UtcNow - asked).TotalMilliseconds));
                // Only TAG1 was accepted; WRONG stayed blocked after the time-out.
                Assert.Equal(1, authorized);
            }
            finally
            {
                Stop(run, client);
            }
        }

        [Fact]
        public void PortStartsStopsAndResetsTheStation()
        {
            string id = NewId();
            TestSchema run = LoadAndStart(BuildSchema(id, true, true));
            SchemaMfc schema = run.Schema;
            OCPP_ConnectorICLIENT client = null;
            try
            {
                PortBaseMfc port = schema.FunctionBlock.FindFBAddress(ChargePointAddress);
                client = StartChargePoint(id);
                int started = 0, stopped = 0;
                client.StartCharging += (s, e) => started++;
                client.StopCharging += (s, e) => stopped++;
                client.ConnectorStatusID = (int)ChargePointStatus.Preparing;
                WaitFor(() => Value(port, ConnectorStatus) == (int)ChargePointStatus.Preparing, "status at the port");

                // 1 asks for a remote start and 0 for a remote stop; the start uses the master
                // tag.
                C(port, ChargingOnOff).Value = 1;
                WaitFor(() => started == 1, "remote start");
                Assert.Equal("MFAB", client.AuthorizedIdTag);
                client.Energy[OCPP_ConnectorICLIENT.EnergyActiveImportRegisterID] = 1000;
                client.ChargingOnOff = true;
                WaitFor(() => Value(port, ConnectorStatus) == (int)ChargePointStatus.Charging, "start transaction");

                C(port, ChargingOnOff).Value = 0;
                WaitFor(() => stopped == 1, "remote stop");

                // A TriggerReset of 1 must reach the station as a soft reset (Reset == 1).
                C(port, TriggerReset).SetValueFromFlash(1, DateTime.Now.Ticks);
                WaitFor(() => client.Reset == 1, "soft reset");
            }
            finally
            {
                Stop(run, client);
            }
        }

        // A station's call on its own WebSocket to the port's central system; the answer's payload.
        private static JToken Call(ClientWebSocket station, string frame)
        {
            // A send that does not finish within 5 s is not checked here; the receive wait below
            // fails instead.
            station.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            // A single receive into 4096 bytes, so the whole answer must come as one message no
            // larger than that.
            byte[] buffer = new byte[4096];
            Task<WebSocketReceiveResult> receive = station.ReceiveAsync(buffer, CancellationToken.None);
            // 15 s leaves room for the port's 5 s wait for a server answer.
            Assert.True(receive.Wait(15000));
            // A CALLRESULT is [3, id, payload]; index 2 is the payload.
            return JArray.Parse(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count))[2];
        }

        [Fact]
        public void StopTransactionTagIsCheckedAtThePort()
        {
            string id = NewId();
            TestSchema run = LoadAndStart(BuildSchema(id, true, true));
            SchemaMfc schema = run.Schema;
            try
            {
                WaitFor(CentralSystemListens, "the central system on 3002");
                using (ClientWebSocket station = new ClientWebSocket())
                {
                    // The station offers the ocpp1.6 subprotocol.
                    station.Options.AddSubProtocol("ocpp1.6");
                    Assert.True(station.ConnectAsync(new Uri("ws://127.0.0.1:3002/ocpp/" + id), CancellationToken.None).Wait(5000));

                    // Unknown to the port and no server answer within its time-out (5 s).
                    JToken answer = Call(station, "[2,\"s1\",\"StopTransaction\",{\"transactionId\":999,\"idTag\":\"NEVER-SEEN\",\"meterStop\":0,\"timestamp\":\"2030-01-01T00:00:00Z\"}]");
                    Assert.Equal("Blocked", (string)answer["idTagInfo"]["status"]);
                    // Without an idTag there is nothing to check, so the answer carries no
                    // idTagInfo.
                    answer = Call(station, "[2,\"s2\",\"StopTransaction\",{\"transactionId\":999,\"meterStop\":0,\"timestamp\":\"2030-01-01T00:00:00Z\"}]");
                    Assert.Null(answer["idTagInfo"]);
                }
            }
            finally
            {
                Stop(run, null);
            }
        }

        [Fact]
        public void VehicleAndChargePointRecordsGoToTheRemoteDataPack()
        {
            string id = NewId();
            TestSchema run = LoadAndStart(BuildSchema(id, false, true));
            SchemaMfc schema = run.Schema;
            try
            {
                PortBaseMfc vehicle = schema.FunctionBlock.FindFBAddress(VehicleAddress);
                C(vehicle, VehicleReady).Value = 7;
                WaitFor(() => Records<VehiclePortData>(schema, ConfigProperties.Vehicle).Any(r => r.ID == 7), "vehicle record");
                // A vehicle record not sent yet is replaced by the newer one.
                C(vehicle, VehicleReady).Value = 8;
                WaitFor(() => Records<VehiclePortData>(schema, ConfigProperties.Vehicle).Any(r => r.ID == 8), "vehicle record");
                Assert.Single(Records<VehiclePortData>(schema, ConfigProperties.Vehicle));

                // Every charge point record is kept.
                PortBaseMfc chargePoint = schema.FunctionBlock.FindFBAddress(ChargePointAddress);
                // Counted from here because records such as Init are already queued.
                int before = Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData).Count(r => r.DataType == ChargePointDataType.DataChange);
                C(chargePoint, Trigger).Value = 1;
                WaitFor(() => Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData).Count(r => r.DataType == ChargePointDataType.DataChange) == before + 1, "charge point record");
                C(chargePoint, Trigger).Value = 2;
                WaitFor(() => Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData).Count(r => r.DataType == ChargePointDataType.DataChange) == before + 2, "charge point record");
                // The first queued charge point record is the Init record, carrying the charge
                // point ID.
                ChargePointPortData init = Records<ChargePointPortData>(schema, ConfigProperties.ChargePointData)[0];
                Assert.Equal(ChargePointDataType.Init, init.DataType);
                Assert.Equal(id, init.Name);

                // Without OCPP the port has no listener.
                using (ClientWebSocket station = new ClientWebSocket())
                {
                    station.Options.AddSubProtocol("ocpp1.6");
                    // The 5 s token ends the connect attempt. ThrowsAny also accepts exceptions
                    // derived from WebSocketException.
                    Assert.ThrowsAny<WebSocketException>(() => station.ConnectAsync(new Uri("ws://127.0.0.1:3002/ocpp/" + id), new CancellationTokenSource(5000).Token).GetAwaiter().GetResult());
                }
            }
            finally
            {
                Stop(run, null);
            }
        }

        [Fact]
        public void OfflineSchemaQueuesNoRecords()
        {
            TestSchema run = LoadAndStart(BuildSchema(NewId(), false, false));
            SchemaMfc schema = run.Schema;
            try
            {
                PortBaseMfc vehicle = schema.FunctionBlock.FindFBAddress(VehicleAddress);
                C(vehicle, VehicleReady).Value = 7;
                WaitFor(() => vehicle.ConnectorList.FindConnectorByConID(VehicleReady).Value.HasValue, "vehicle value");
                // Gives the port time to queue a record, if it were going to, before the empty
                // count is checked.
                Thread.Sleep(300);
                Assert.Equal(0, schema.FunctionBlock.Packs.RemoteDataPack.Count);
            }
            finally
            {
                Stop(run, null);
            }
        }
    }
}
