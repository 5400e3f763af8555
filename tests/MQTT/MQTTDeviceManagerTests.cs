/*
 * Drives MQTTDeviceManager against an in-process test broker. Each test registers a client
 * connection and starts one or more devices on it. It then checks connecting, subscribing,
 * heartbeats and state publishing through the messages the broker has seen. Instead of waiting for
 * the manager's timer, the tests call its callback directly through reflection, so each tick
 * happens when the test chooses. The manager keeps static state, so all tests share one xunit
 * collection, which runs them one after another, and each test disposes the devices and
 * connections it creates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Velvodor.MQTTBase;
using Velvodor.MQTTPorts;
using Xunit;

namespace Tests.MQTT
{
    [Collection("MQTT")]
    public class MQTTDeviceManagerTests
    {
        /// <summary>
        /// One tick of the manager's heartbeat timer; with <paramref name="minuteRound"/> the
        /// once-a-minute round (restart, connected state) is due.
        /// </summary>
        private static void Tick(bool minuteRound)
        {
            var t = typeof(MQTTDeviceManager);
            // Setting m_NextSubscriptionUpdate one second into the past makes the next callback
            // treat the minute round as due. Without it, a tick does only its per-tick work, such
            // as counting towards heartbeats.
            if (minuteRound) t.GetField("m_NextSubscriptionUpdate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow.AddSeconds(-1));
            // The callback is private and static and takes a single object parameter, the timer
            // state, which is passed as null here.
            t.GetMethod("HeartbeatTimeoutTimer_FunctionCall", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(object) }).Invoke(null, new object[] { null });
        }

        [Fact]
        public void Start_ConnectsSubscribesAndPublishesConnectedState()
        {
            using var broker = new MqttTestBroker();
            var ci = broker.Connect("mgr");
            var ara = MqttTestBroker.Start(new MQTTARA(), ci, "site/ara", "st1");
            try
            {
                Assert.True(ci.IsConnected);
                Assert.True(ara.Subscribed);
                // The client id is followed by two six-digit groups that differ per run, so the
                // topic is matched by pattern.
                var state = broker.WaitFor(t => t.StartsWith("mgr_") && t.EndsWith("/ConnectedState"));
                Assert.Matches(@"^mgr_\d{6}_\d{6}/ConnectedState$", state.Topic);
                Assert.Contains("\"Info\": \"Connection established.\"", state.Payload);

                // the minute round publishes the state again
                int before = broker.Seen.Count;
                Tick(true);
                Assert.True(TestSchema.WaitFor(() => broker.Seen.Count > before, 3000));
            }
            finally { ara.Dispose(); }
        }

        [Fact]
        public void Heartbeat_IsPublishedOnTheClientTopicEveryHeartbeatDelayTicks()
        {
            using var broker = new MqttTestBroker();
            // With heartbeatDelay 2 the heartbeat goes out on every second tick, so the first tick
            // must publish nothing and the second must publish one.
            var ci = broker.Connect("hb", heartbeatDelay: 2);
            var hive = MqttTestBroker.Start(new MQTTHiveMQ { SubscribePath = "in", PublishPath = "out", InputProperties = new Dictionary<string, IMQTTIOItem>() }, ci, "site/hb", "h1");
            try
            {
                Tick(false);
                // The pause gives a wrongly sent heartbeat time to reach the broker before its
                // absence is checked.
                System.Threading.Thread.Sleep(200);
                Assert.DoesNotContain(broker.Seen, m => m.Payload == "{\"n\":\"Heartbeat\",\"v\":0}");
                Tick(false);
                // The heartbeat topic is the device's base topic followed by its PublishPath:
                // "site/hb" plus "out".
                var hb = broker.WaitFor(t => t == "site/hb/out");
                Assert.Equal("{\"n\":\"Heartbeat\",\"v\":0}", hb.Payload);
            }
            finally { hive.Dispose(); }
        }

        [Fact]
        public void Heartbeat_GoesOnForTheDevicesLeftWhenOneStops()
        {
            using var broker = new MqttTestBroker();
            var ci = broker.Connect("hb2", heartbeatDelay: 2);
            var hive = MqttTestBroker.Start(new MQTTHiveMQ { SubscribePath = "in", PublishPath = "out", InputProperties = new Dictionary<string, IMQTTIOItem>() }, ci, "site/hb2", "h2");
            var ara = MqttTestBroker.Start(new MQTTARA(), ci, "site/ara4", "st4");
            try
            {
                // Stopping the ARA device must leave the HiveMQ device on the same connection with
                // its heartbeat running, so two ticks must still produce one heartbeat.
                ara.SchemaStopping();
                Tick(false);
                Tick(false);
                var hb = broker.WaitFor(t => t == "site/hb2/out");
                Assert.Equal("{\"n\":\"Heartbeat\",\"v\":0}", hb.Payload);
            }
            finally { hive.Dispose(); }
        }

        [Fact]
        public void DeadConnection_IsRestartedAndResubscribed()
        {
            using var broker = new MqttTestBroker();
            var ci = broker.Connect("dead");
            var ara = MqttTestBroker.Start(new MQTTARA(), ci, "site/ara2", "st2");
            try
            {
                // Stopping the server drops the client, and both the connection and the device
                // must then report that they are disconnected.
                broker.StopServer();
                Assert.True(TestSchema.WaitFor(() => !ci.IsConnected, 3000));
                Assert.False(ara.IsConnected);
                // The client's Disconnected event, which drops the subscriptions, runs after its state turned.
                Assert.True(TestSchema.WaitFor(() => !ara.Subscribed, 3000));

                broker.StartServer();
                // The minute round restarts the dead connection and subscribes the device again.
                Tick(true);
                Assert.True(TestSchema.WaitFor(() => ci.IsConnected && ara.Subscribed, 3000));
                // The publish goes to the device's topic; Root turning non-null shows that the new
                // subscription delivers payloads to the device.
                broker.Publish("site/ara2", "{\"timestamp\":\"2025-03-01T10:00:00Z\",\"stationId\":\"st2\",\"data\":[{\"unit\":\"m3\",\"id\":1,\"value\":3.5}]}");
                Assert.True(TestSchema.WaitFor(() => ara.Root != null, 3000));
                Assert.True(ara.IsConnected);
            }
            finally { ara.Dispose(); }
        }

        [Fact]
        public void Start_WithoutBroker_ReportsTheFailedConnect()
        {
            using var broker = new MqttTestBroker();
            // The server is stopped before Connect, so the very first connect fails.
            broker.StopServer();
            var ci = broker.Connect("nobroker");
            var ara = MqttTestBroker.Start(new MQTTARA(), ci, "site/ara3", "st3");
            try
            {
                Assert.False(ci.IsConnected);
                Assert.StartsWith("Failed to connect mqtt client!", ((IMQTTInputDevice)ara).StatusInfo);
                // Because the connect failed, PublishValues reports failure for this client.
                Assert.False(MQTTDeviceManager.PublishValues(ara.Client, "x"));
            }
            finally { ara.Dispose(); }
        }

        [Fact]
        public void RegisterConnection_RejectsMissingPortAndSharesEqualConnections()
        {
            // Without a Port, registration returns an entry that holds a status text and no
            // connection, rather than throwing.
            var bad = MQTTDeviceManager.RegisterConnection(new MQTT_ConnectInfos { BrokerUrl = "127.0.0.1", ClientId = "c" });
            Assert.Equal("Invalid ConnectInfo: Port missing!", bad.StatusInfo);
            Assert.Null(bad.Connection);

            // Same broker, port and user name with a different ClientId: the test expects the same
            // instance back, so both callers share one connection.
            var a = MQTTDeviceManager.RegisterConnection(new MQTT_ConnectInfos { BrokerUrl = "127.0.0.1", Port = 1, ClientId = "a", UserName = "share" });
            var b = MQTTDeviceManager.RegisterConnection(new MQTT_ConnectInfos { BrokerUrl = "127.0.0.1", Port = 1, ClientId = "b", UserName = "share" });
            Assert.Same(a, b);
            // Disposed once, because a and b are the same object.
            MQTTDeviceManager.DisposeConnection(a);
        }
    }
}
