using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using Velvodor.MQTTBase;
using Xunit;

namespace Tests.MQTT
{
    /// <summary>
    /// Tests in this collection run one after another, since MQTTDeviceManager keeps static state.
    /// </summary>
    [CollectionDefinition("MQTT", DisableParallelization = true)]
    public class MqttCollection { }

    /// <summary>
    /// In-process broker on a free loopback port plus a probe client that records every message.
    /// </summary>
    public sealed class MqttTestBroker : IDisposable
    {
        private MqttServer _server;
        private readonly IMqttClient _probe;
        public int Port { get; }
        public ConcurrentQueue<(string Topic, string Payload)> Seen { get; } = new();

        public MqttTestBroker()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // broker can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            StartServer();
            _probe = new MqttClientFactory().CreateMqttClient();
            // The handler is attached before connecting so no early message is missed.
            _probe.ApplicationMessageReceivedAsync += e => { Seen.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString())); return Task.CompletedTask; };
            _probe.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).WithClientId("probe").Build()).Wait(5000);
            // "#" records every topic, including the probe's own publications and the commands
            // sent by ports.
            _probe.SubscribeAsync("#").Wait(5000);
        }

        public void StartServer()
        {
            // A restart after StopServer binds the same Port, so clients reconnect to the address
            // they know.
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(Port).Build();
            _server = new MqttServerFactory().CreateMqttServer(options);
            _server.StartAsync().Wait(5000);
        }
        public void StopServer() => _server.StopAsync().Wait(5000);

        public void Publish(string topic, string payload)
        {
            // After StopServer and StartServer the probe has lost its connection, so it reconnects
            // before publishing.
            if (!_probe.IsConnected) _probe.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).WithClientId("probe").Build()).Wait(5000);
            _probe.PublishStringAsync(topic, payload).Wait(5000);
        }

        public (string Topic, string Payload) WaitFor(Func<string, bool> topic, int ms = 3000)
        {
            (string, string) found = default;
            // Messages seen before the call also match; callers drain Seen when they need only
            // newer ones.
            Assert.True(TestSchema.WaitFor(() => { foreach (var m in Seen) if (topic(m.Topic)) { found = m; return true; } return false; }, ms), "no message seen");
            return found;
        }

        public MQTT_ConnectInfos Connect(string clientId, int heartbeatDelay = 0)
        {
            return MQTTDeviceManager.RegisterConnection(new MQTT_ConnectInfos { BrokerUrl = "127.0.0.1", Port = Port, ClientId = clientId, AllowPublishClientState = true, HeartbeatDelay = heartbeatDelay });
        }

        /// <summary>
        /// Starts a device the way the MQTT port does: topic, device id, client infos, schema start.
        /// </summary>
        public static T Start<T>(T device, MQTT_ConnectInfos connectInfos, string topic, string deviceId) where T : MQTTInputBase
        {
            device.Topic = topic;
            device.DeviceID = deviceId;
            var infos = new MQTT_ClientInfos();
            infos.SetDevice(device);
            device.SetClient(connectInfos, infos);
            device.DataReceived += (s, e) => { };
            device.SchemaStarted();
            return device;
        }

        public void Dispose()
        {
            // Teardown errors are swallowed, for example when the server is already stopped.
            try { _probe.Dispose(); _server.StopAsync().Wait(5000); _server.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// An I/O item holding its JSON value text.
    /// </summary>
    public class TestItem : IMQTTIOItem
    {
        public TestItem(string name, string value = null) { ItemName = name; Value = value; }
        public string ItemName { get; }
        public string Value;
        public string GetValue() => Value;
        public void SetValue(string value) => Value = value;
    }
}
