using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;
using Velvodor.MQTTPorts;
using Xunit;

namespace Tests.MQTT
{
    /// <summary>
    /// Each device client against the broker: payloads in, values out.
    /// </summary>
    [Collection("MQTT")]
    public class MQTTDeviceClientTests : IDisposable
    {
        private readonly MqttTestBroker broker = new MqttTestBroker();
        private readonly List<IMQTTInputDevice> devices = new List<IMQTTInputDevice>();
        private MQTT_ConnectInfos ci;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own broker and
        /// connection.
        /// </summary>
        public MQTTDeviceClientTests() { ci = broker.Connect("dev"); }

        private T Start<T>(T device, string topic, string id) where T : MQTTInputBase
        {
            devices.Add(device);
            return MqttTestBroker.Start(device, ci, topic, id);
        }
        private static void Until(Func<bool> condition) => Assert.True(TestSchema.WaitFor(condition, 3000));

        public void Dispose()
        {
            // Devices are disposed before the broker they are connected to.
            foreach (var d in devices) d.Dispose();
            broker.Dispose();
        }

        [Fact]
        public void HiveMQ_ReceivesItemsAndSendsThemBatched()
        {
            var temp = new TestItem("temp");
            var hive = Start(new MQTTHiveMQ
            {
                SubscribePath = "in", PublishPath = "/out",
                InputProperties = new Dictionary<string, IMQTTIOItem> { ["temp"] = temp },
                OutputProperties = new Dictionary<string, IMQTTIOItem>()
            }, "site/hive", "h1");

            // The entries other than "temp" must not stop "temp" from being read.
            broker.Publish("site/hive/in", "[{\"n\":\"temp\",\"v\":21.5},{\"n\":\"T\",\"v\":1},{\"n\":\"other\",\"v\":2}]");
            Until(() => temp.Value == "21.5");

            // "a" is sent twice. The batch keeps one entry per name with the last value, in order
            // of first send: a = 2, then b. The value text "\"x\"" is JSON, so v becomes the
            // string x.
            hive.SendItem(new TestItem("a", "1"));
            hive.SendItem(new TestItem("b", "\"x\""));
            hive.SendItem(new TestItem("a", "2"));
            // PublishPath "/out" joins the base topic without a double slash.
            var sent = broker.WaitFor(t => t == "site/hive/out");
            Assert.Equal("[{\"n\":\"a\",\"v\":2},{\"n\":\"b\",\"v\":\"x\"}]", sent.Payload);
        }

        [Fact]
        public void ConImp_FillsInputItemsFromTheDeviceMessage()
        {
            var temp = new TestItem("temp");
            var imp = Start(new MQTTConImp { InputProperties = new Dictionary<string, IMQTTIOItem> { ["temp"] = temp } }, "site/con", "d7");
            // The topic is the base topic plus the device id. The message time sets
            // LastReceivedTime.
            broker.Publish("site/con/d7", "{\"time\":\"2025-03-01T10:00:00.000Z\",\"device\":\"d7\",\"temp\":19.25}");
            Until(() => temp.Value == "19.25");
            // The value is compared in UTC because LastReceivedTime may be local time.
            Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc), imp.LastReceivedTime.ToUniversalTime());
        }

        [Fact]
        public void ConOut_PublishesItemsUnderItsDeviceTopic()
        {
            var conOut = Start(new MQTTConOut { OutputProperties = new Dictionary<string, IMQTTIOItem> { ["x"] = new TestItem("x", "42"), ["s"] = new TestItem("s", "\"on\"") } }, "site/conout", "d8");
            conOut.SendAllItems();
            // Dates stay text, so the time is checked as written, not as re-formatted by the reader.
            var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(broker.WaitFor(t => t == "site/conout/d8").Payload, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
            Assert.Equal("d8", (string)msg["device"]);
            Assert.Equal(42, (int)msg["x"]);
            Assert.Equal("on", (string)msg["s"]);
            // The time is written in UTC with milliseconds and a Z.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", (string)msg["time"]);
        }

        [Fact]
        public void SmartMeter_ReadsFullAndShortObisKeys()
        {
            var sm = Start(new MQTTSmartMeter(), "site/sm", "sm1");
            // The topic is the base topic alone; "name" picks the device. The fractional sma_time
            // is kept as is.
            broker.Publish("site/sm", "{\"name\":\"sm1\",\"1-0:32.7.0\":{\"value\":230.1,\"unit\":\"V\",\"sma_time\":1700000000.5},\"1-0:1.8.0\":{\"value\":123456,\"sma_time\":1700000000}}");
            Until(() => sm.Root != null);
            Assert.Equal(230.1, sm.Root.Voltage1.Value);
            Assert.Equal(1700000000.5, sm.Root.Voltage1.SmaTime);
            Assert.Equal(123456L, sm.Root.ActiveEnergyInput.Value);

            // A key without the "1-0:" prefix maps to the same value as the full key.
            broker.Publish("site/sm", "{\"name\":\"sm1\",\"32.7.0\":{\"value\":229.9}}");
            Until(() => sm.Root.Voltage1.Value == 229.9);
        }

        [Fact]
        public void SHRDZM_ReadsTheMeterReading()
        {
            var sh = Start(new MQTTSHRDZM(), "site/shrdzm", "shr1");
            broker.Publish("site/shrdzm", "{\"id\":\"shr1\",\"timestamp\":\"2025-03-01T10:00:00\",\"1-0:1.8.0\":12345,\"1-0:1.7.0\":300,\"1-0:32.7.0\":231.2,\"1-0:13.7.0\":0.98}");
            Until(() => sh.Root != null);
            Assert.Equal(12345, sh.Root.ActiveEnergyInput);
            Assert.Equal(300, sh.Root.ActivePowerInput);
            Assert.Equal(231.2, sh.Root.Voltage1);
            // A value missing from the message stays null.
            Assert.Null(sh.Root.Voltage2);
        }

        [Fact]
        public void ARA_ReadsTheStationData()
        {
            var ara = Start(new MQTTARA(), "site/ara", "st1");
            broker.Publish("site/ara", "{\"timestamp\":\"2025-03-01T10:00:00Z\",\"stationId\":\"st1\",\"data\":[{\"unit\":\"m3\",\"id\":4,\"value\":12.5}]}");
            Until(() => ara.Root != null);
            Assert.Equal("m3", ara.Root.Data[0].Unit);
            Assert.Equal(4, ara.Root.Data[0].MeterId);
            Assert.Equal(12.5, ara.Root.Data[0].Value);
        }

        [Fact]
        public void EnergyRadar_ScalesValuesByTheirPower()
        {
            var erm = Start(new MQTTEnergyRadarMeter(), "site/erm", "m1");
            // Each value is scaled by ten to its power: 2301 * 10^-1 = 230.1, 3 * 10 = 30, 85 * 10
            // = 850.
            broker.Publish("site/erm/", "{\"devices\":[{\"name\":\"m1\",\"data\":[{\"key\":\"v1\",\"power\":-1,\"logScale\":0,\"values\":[{\"value\":2301}]},{\"key\":\"i2\",\"power\":1,\"logScale\":0,\"values\":[{\"value\":3}]},{\"key\":\"p1\",\"power\":1,\"logScale\":0,\"values\":[{\"value\":85}]}]}]}");
            Until(() => erm.ActivePowerInput != null);
            // Compared to 6 decimals because the scaling is done in floating point.
            Assert.Equal(230.1, erm.Voltage1.Value, 6);
            Assert.Equal(30.0, erm.Current2.Value, 6);
            Assert.Equal(850L, erm.ActivePowerInput);
            Assert.Null(erm.Voltage2);
        }

        private class LoRaSensor : MQTTLoRaBase
        {
            public byte Port; public byte[] Payload;
            protected override void Received(DateTime timstamp, byte port, byte[] payload) { Port = port; Payload = payload; }
        }

        [Fact]
        public void LoRa_RoutesBySensorNameAndDecodesTheHexPayload()
        {
            var sensor = new LoRaSensor();
            devices.Add(sensor);
            // Sensor_Name in the message is matched against DeviceID.
            sensor.DeviceID = "sens1";
            sensor.SetClientForPlugins(ci, "site/lora");
            sensor.DataReceived += (s, e) => { };
            sensor.SchemaStarted();
            broker.Publish("site/lora/", "{\"Sensor_Name\":\"sens1\",\"timestamp\":\"2025-03-01T10:00:00Z\",\"f_port\":2,\"frm_payload\":\"0AFF10\"}");
            Until(() => sensor.Payload != null);
            Assert.Equal(2, sensor.Port);
            // The hex text "0AFF10" decodes to three bytes.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, sensor.Payload);
        }

        [Fact]
        public void ShellyPlug_ReadsRelayAndPowerAndSwitchesTheRelay()
        {
            var plug = Start(new MQTTShellyPlug(), "shellies/plug1", "plug1");
            broker.Publish("shellies/plug1/relay/0", "on");
            // Relay state and power arrive on separate topics and are merged into one device.
            broker.Publish("shellies/plug1/relay/0/apower", "12.5");
            Until(() => plug.OutputSwitch == true && plug.ActivePower1 == 12.5);

            plug.Switch(false);
            // Switch(false) publishes the text "off" on the relay's command topic.
            Assert.Equal("off", broker.WaitFor(t => t == "shellies/plug1/relay/0/command").Payload);
        }

        [Fact]
        public void ShellyPlusPlug_ReadsSwitchStatusAndSwitches()
        {
            // The id "0" becomes the switch:0 part of the topics.
            var plug = Start(new MQTTShellyPlusPlug(), "plusplug", "0");
            broker.Publish("plusplug/status/switch:0", "{\"id\":0,\"source\":\"button\",\"output\":true,\"apower\":45.2,\"voltage\":229.8,\"current\":0.21,\"aenergy\":{\"total\":1234.5,\"by_minute\":[10,20,30],\"minute_ts\":1700000000},\"temperature\":{\"tC\":38.1,\"tF\":100.6}}");
            Until(() => plug.OutputSwitch == true);
            Assert.Equal(229.8, plug.Voltage1);
            Assert.Equal(1234.5, plug.ActiveEnergyOutput1);
            // The third by_minute entry, 30.
            Assert.Equal(30, plug.ActiveEnergyMinute3);
            Assert.Equal(38.1, plug.TemperatureC);

            plug.Switch(true);
            Assert.Equal("on", broker.WaitFor(t => t == "plusplug/command/switch:0").Payload);
        }

        [Fact]
        public void ShellyPro3EM_MergesPowerAndEnergyStatus()
        {
            var em = Start(new MQTTShellypro3em(), "pro3em", "em");
            broker.Publish("pro3em/status/em:0", "{\"id\":0,\"a_voltage\":230.1,\"c_current\":1.5,\"total_act_power\":700.5,\"b_pf\":0.97}");
            Until(() => em.ActivePowerTotal == 700.5);
            // The second status topic adds energy values without clearing the power values read
            // from em:0.
            broker.Publish("pro3em/status/emdata:0", "{\"id\":0,\"total_act\":5000.25,\"a_total_act_ret_energy\":17}");
            Until(() => em.ActiveEnergyInput == 5000.25);
            Assert.Equal(230.1, em.Voltage1);
            Assert.Equal(1.5, em.Current3);
            Assert.Equal(0.97, em.Powerfaktor2);
            Assert.Equal(17, em.ActiveEnergyOutput1);
            // A value neither message holds stays null.
            Assert.Null(em.ReactivePowerTotal);
        }

        [Fact]
        public void MalformedOrUnknownPayloads_OnlySetTheStatus()
        {
            var ara = Start(new MQTTARA(), "site/ara", "st1");
            var erm = Start(new MQTTEnergyRadarMeter(), "site/erm", "m1");
            var sm = Start(new MQTTSmartMeter(), "site/sm", "sm1");

            broker.Publish("site/ara", "{not json");
            Until(() => ara.Client.StatusInfo != null && ara.Client.StatusInfo.StartsWith("Received # Invalid character"));
            broker.Publish("site/erm/", "[1,2");
            Until(() => erm.Client.StatusInfo != null && erm.Client.StatusInfo.StartsWith("Failed to handle message of site/erm/"));
            broker.Publish("site/sm", "{\"name\":\"other\",\"1-0:32.7.0\":{\"value\":1}}");
            Until(() => sm.Client.StatusInfo == "Device other not defined");

            Assert.Null(ara.Root);
            Assert.Null(erm.Voltage1);
            Assert.Null(sm.Root);
            // Bad payloads only set the status; the connection stays up.
            Assert.True(ci.IsConnected);
        }
    }
}
