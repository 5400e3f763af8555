/*
 * One static manager shares MQTT broker connections among input devices. Connection infos are
 * registered and deduplicated, clients are added to a connection info per topic pair, and devices
 * sit in a client's RunningDevices keyed by DeviceID. Start connects and subscribes; Stop unwinds
 * the device, then the client, then the connection as their last user leaves. One lock guards this
 * state, taken by a TryEnter loop that logs the last state number while waiting. A one-shot timer
 * runs heartbeat checks each second and, once a minute, restarts dead or idle connections or
 * publishes their connected state.
 */
using Newtonsoft.Json;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;
using Velvodor.MQTTPorts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Velvodor.MQTTBase
{
    public static class MQTTDeviceManager
    {
        /// <summary>
        /// Created lazily by the parameterless HeartbeatTimeoutTimer_FunctionCall; null means the
        /// manager is not yet initialized, and several public methods test it before taking the
        /// lock.
        /// </summary>
        private static MqttClientFactory m_mqttClientFactory = null;
        /// <summary>
        /// Every registered connection info; the heartbeat tick, RegisterConnection,
        /// DisposeConnection and Stop read or change it only under m_locker.
        /// </summary>
        private static List<MQTT_ConnectInfos> m_connectionInfos = null;

        /// <summary>
        /// UTC time of the next once-a-minute restart/publish pass in the heartbeat tick; it is
        /// first set one minute after initialization.
        /// </summary>
        private static DateTime m_NextSubscriptionUpdate;
        /// <summary>
        /// The single lock for all manager state, including clients' RunningDevices and the Clients
        /// lists of connection infos.
        /// </summary>
        private static object m_locker = new object();

        /// <summary>
        /// Created disabled (due time and period -1), and the TimerCallback binds to the overload
        /// taking an object. Start arms it, and each tick re-arms it once.
        /// </summary>
        private static System.Threading.Timer m_HeartBeatTimeoutTimer = new System.Threading.Timer(HeartbeatTimeoutTimer_FunctionCall, null, -1, -1);
        /// <summary>
        /// Number of the section that last took the lock (1 init, 2 tick, 3 register, 4 dispose, 5
        /// add client, 6 start, 7 id change, 9 stop); it is used only in the wait-loop log lines.
        /// </summary>
        private static int m_mqttDeviceManagerState = 0;

        /// <summary>
        /// True while a device has been started; while it is false the tick returns at once and
        /// does not re-arm the timer.
        /// </summary>
        private static bool mqttDeviceManagerTimerStarted = false;

        private static void HeartbeatTimeoutTimer_FunctionCall()
        {
            // Waits with no limit and logs once per second of waiting instead of giving up; the
            // same loop appears in the other methods that take the lock.
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (HeartbeatTimeoutTimer_FunctionCall) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 1;
                // Checked again inside the lock because callers test the factory outside it, so
                // two racing callers cannot replace a list that is already in use.
                if (m_mqttClientFactory != null) return; // already initialized
                m_mqttClientFactory = new MqttClientFactory();
                m_connectionInfos = new List<MQTT_ConnectInfos>();
                m_NextSubscriptionUpdate = DateTime.UtcNow.AddMinutes(1);
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Check Heartbeat of connections and restart connection if needed
        /// publish connected state of clients each minute
        /// check LastReceived of client connection each minute, kill and restart on timeout
        /// </summary>
        private static void HeartbeatTimeoutTimer_FunctionCall(object n)
        {
            // This return is outside the try, so the finally below does not re-arm the timer;
            // ticking resumes only when Start arms it again.
            if (m_connectionInfos == null || !mqttDeviceManagerTimerStarted) return;
            try
            {
                // Gives up after 100 ms rather than blocking the timer thread behind a connect or
                // disconnect held under the lock; the outer finally still re-arms the timer for
                // the next second.
                if (!Monitor.TryEnter(m_locker, 100))
                {
                    LogMQTT.Debug("Failed TryEnter m_locker (HeartbeatTimeoutTimer_FunctionCall) at state " + m_mqttDeviceManagerState.ToString());
                    return;
                }

                try
                {
                    m_mqttDeviceManagerState = 2;

                    foreach (MQTT_ConnectInfos info in m_connectionInfos)
                    {
                        // Runs on every tick, about once a second.
                        info.CheckHeartbeat();
                    }

                    // Everything below runs at most once a minute.
                    if (DateTime.UtcNow > m_NextSubscriptionUpdate)
                    {
                        m_NextSubscriptionUpdate = DateTime.UtcNow.AddMinutes(1);

                        foreach (MQTT_ConnectInfos connectInfo in m_connectionInfos)
                        {
                            // Connections that were never started, or that are in the middle of
                            // connecting, are left alone.
                            if (connectInfo.IsStarted && !connectInfo.Connection.IsConnecting)
                            {
                                // 36,000,000,000 ticks of 100 ns are 3,600 s. A connection with
                                // clients that has received nothing for over an hour is restarted,
                                // as is any started connection reporting not connected. Successful
                                // publishes also count as activity (see PublishValues).
                                if (!connectInfo.IsConnected || ((connectInfo.Clients.Count > 0) && (connectInfo.Connection.LastReceivedTicks + 36000000000L < DateTime.UtcNow.Ticks)))
                                {
                                    try
                                    {
                                        connectInfo.SetStatusInfo("Restarting connection!");
                                        // Stopping first disconnects and disposes the old
                                        // MqttClient and clears Connection.MqttClient before
                                        // StartConnection builds and assigns a new one.
                                        StopConnection(connectInfo);
                                        StartConnection(connectInfo);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed restart is only recorded; the next minute's
                                        // pass checks this connection again.
                                        connectInfo.SetStatusInfo(GetExceptionInfo("Failed to restart connection!", ex));
                                    }
                                }
                                else
                                {
                                    connectInfo.PublishConnectedState();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(m_locker);
                }
            }
            finally
            {
                // The timer is one-shot (period -1) and is re-armed here in a finally block, so
                // the next check is scheduled one second later even when the lock could not be
                // taken or a restart threw. Stop disarms it when the last device stops, so a tick
                // already running can re-arm it after Stop returns.
                m_HeartBeatTimeoutTimer.Change(1000, -1);
            }
        }
        /// <summary>
        /// two ways to get the right instance to use, 
        /// if there exists an equal connectInfo - this one is returned
        /// etherwise the given connecInfo is added and returned
        /// in each case use as connectInfo 
        /// </summary>
        public static MQTT_ConnectInfos RegisterConnection(MQTT_ConnectInfos connectInfos)
        {
            // Lazy initialization; see the overload that takes no parameter.
            if (m_mqttClientFactory == null)
            {
                HeartbeatTimeoutTimer_FunctionCall();
            }
            // Invalid infos come back unregistered with a status message, so the caller gets its
            // own object back with no Connection attached.
            if (string.IsNullOrEmpty(connectInfos.BrokerUrl))
            {
                connectInfos.SetStatusInfo("Invalid ConnectInfo: Protocol/BrokerUrl missing!");
                return connectInfos;
            }
            if (string.IsNullOrEmpty(connectInfos.ClientId))
            {
                connectInfos.SetStatusInfo("Invalid ConnectInfo: ClientID missing!");
                return connectInfos;
            }
            if (connectInfos.Port < 1)
            {
                connectInfos.SetStatusInfo("Invalid ConnectInfo: Port missing!");
                return connectInfos;
            }
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 3;
                foreach (MQTT_ConnectInfos info in m_connectionInfos)
                {
                    // A connection is identified by broker URL, port, user name and TLS flag.
                    // ClientId, password and certificate are not compared, so an info that differs
                    // only in those gets the already registered instance and its settings.
                    if ((info.BrokerUrl == connectInfos.BrokerUrl) && (info.Port == connectInfos.Port)
                        && (info.UserName == connectInfos.UserName) && (info.WithTLS == connectInfos.WithTLS))
                    {
                        return info;
                    }
                }
                // An existing Connection object is kept; only a missing one is created.
                if (connectInfos.Connection == null) connectInfos.Connection = new MQTT_Connection();

                m_connectionInfos.Add(connectInfos);
                return connectInfos;
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Unregisters the info, stops and drops its connection, and empties each client's device
        /// map and the client list. This also detaches any other devices sharing this connection
        /// info.
        /// </summary>
        public static void DisposeConnection(MQTT_ConnectInfos connectInfos)
        {
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (DisposeConnection) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 4;
                if (m_connectionInfos.Contains(connectInfos))
                    m_connectionInfos.Remove(connectInfos);
                if (connectInfos.Connection != null)
                {
                    // StopConnection blocks on the broker disconnect while the lock is held.
                    StopConnection(connectInfos);
                    connectInfos.Connection = null;
                }
                foreach (MQTT_ClientBase client in connectInfos.Clients)
                {
                    client.RunningDevices.Clear();
                }
                connectInfos.Clients.Clear();
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Returns the existing client of this connection whose subscribe and publish topics both
        /// match, with null and empty counting as equal. Otherwise it creates a client through the
        /// creator device of clientInfos, which must have been set with SetDevice, and adds it to
        /// the connection's Clients.
        /// </summary>
        public static MQTT_ClientBase AddClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos)
        {
            if (m_mqttClientFactory == null)
            {
                HeartbeatTimeoutTimer_FunctionCall();
            }
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (AddClient) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 5;
                foreach (MQTT_ClientBase client in connectInfos.Clients)
                {
                    if (client.ClientInfos.Compare(clientInfos)) return client;
                }
                var newClient = clientInfos.CreateNewClient(connectInfos);
                connectInfos.Clients.Add(newClient);

                return newClient;
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Registers the device with its client, subscribes, connects if needed and arms the
        /// heartbeat. Returns false, with the reason in StatusInfo, when the device has no client
        /// or a step throws.
        /// </summary>
        public static bool Start(IMQTTInputDevice device)
        {
            if (m_mqttClientFactory == null)
            {
                HeartbeatTimeoutTimer_FunctionCall();
            }
            // An empty DeviceID only sets a status and does not stop the start; such a device is
            // then not entered in RunningDevices.
            if (string.IsNullOrWhiteSpace(device.DeviceID)) device.StatusInfo = "No SubscribeTopic available!";
            if (device.Client == null)
            {
                device.StatusInfo = "No Client available!";
                return false;
            }
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (Start) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 6;
                // If the DeviceID is already taken, the device registered under that key stays.
                if (!string.IsNullOrEmpty(device.DeviceID) && !device.Client.RunningDevices.ContainsKey(device.DeviceID))
                {
                    device.Client.RunningDevices.Add(device.DeviceID, device);
                }
                // Adds the client back to its connection's Clients, since ShutdownConnectClient
                // removes it when its last device stops, and subscribes at once if already
                // connected.
                InitializeSubscribing(device.Client);

                mqttDeviceManagerTimerStarted = true;
                if (device.Client.ConnectInfo.IsConnected)
                {
                    device.StatusInfo = "Connection established.";
                }
                else
                {
                    // StartConnection catches its own connect errors and reports them in the
                    // connection's status, so Start still returns true when the broker is
                    // unreachable; the timer's minute pass retries.
                    StartConnection(device.Client.ConnectInfo);
                }
                // The first tick comes after 10 s; each tick then re-arms the timer for 1 s.
                m_HeartBeatTimeoutTimer.Change(10000, -1);
                return true;
            }
            catch (Exception ex)
            {
                device.StatusInfo = GetExceptionInfo("Failed to start mqtt client!", ex);
                return false;
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Moves the device's RunningDevices entry from the old key to the new one. An empty old
        /// key removes nothing, and an empty or already taken new key adds nothing.
        /// </summary>
        public static void DeviceIdChanged(IMQTTInputDevice device, string oldDeviceID)
        {
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (DeviceIdChanged) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 7;
                MQTT_ClientBase client = device.Client;
                if (!string.IsNullOrEmpty(oldDeviceID) && client.RunningDevices.ContainsKey(oldDeviceID))
                {
                    client.RunningDevices.Remove(oldDeviceID);
                }
                if (!string.IsNullOrEmpty(device.DeviceID) && !client.RunningDevices.ContainsKey(device.DeviceID))
                {
                    client.RunningDevices.Add(device.DeviceID, device);
                }
            }
            catch (Exception ex)
            {
                device.StatusInfo = GetExceptionInfo("Failed to (re)subscribe client!", ex);
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Publishes with QoS 1 (at least once) on the client's publish topic without taking the
        /// manager lock. Returns false when the manager is uninitialized, the client is missing or
        /// not connected, or the publish fails.
        /// </summary>
        public static bool PublishValues(MQTT_ClientBase client, string json2Send)
        {
            if (m_mqttClientFactory == null) return false;
            try
            {
                if (client == null || !client.ConnectInfo.IsConnected) return false;

                var message = new MqttApplicationMessageBuilder().WithTopic(client.ClientInfos.GetPublishTopic()).WithPayload(json2Send).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build();
                // ConnectTimeout is in seconds, as in StartConnection; a publish not done by then
                // counts as a timeout.
                if (!client.ConnectInfo.Connection.MqttClient.PublishAsync(message).Wait(TimeSpan.FromSeconds(client.ConnectInfo.ConnectTimeout))) throw new TimeoutException();
                // A successful publish counts as activity for the one-hour idle check in the
                // heartbeat tick.
                client.ConnectInfo.Connection.UpdateLastReceived(DateTime.UtcNow.Ticks);
                return true;
            } 
            catch (System.TimeoutException)
            {
                // Records 0 as the last-received time instead of the current time.
                client.ConnectInfo.Connection.UpdateLastReceived(0);
                client.StatusInfo = "Timeout publishing message!";
            }
            catch (Exception ex)
            {
                client.ConnectInfo.Connection.UpdateLastReceived(0);
                client.StatusInfo = GetExceptionInfo("Failed publishing message!", ex);
            }
            return false;
        }
        /// <summary>
        /// Removes the device from its client and shuts the client down when it was the last
        /// device. Once past the null check, the finally always clears device.Client, even for a
        /// device that was not registered.
        /// </summary>
        public static bool Stop(IMQTTInputDevice device)
        {
            // The heartbeat is disarmed only when no other device still runs.
            if (m_mqttClientFactory == null)
            {
                HeartbeatTimeoutTimer_FunctionCall();
            }
            if (device.Client == null) return false;
            while (!Monitor.TryEnter(m_locker, 1000))
            {
                LogMQTT.Debug("Failed TryEnter m_locker (Stop) at state " + m_mqttDeviceManagerState.ToString());
            }
            try
            {
                m_mqttDeviceManagerState = 9;
                device.StatusInfo = "Stopping client (unsubscribing, stopping connection, etc)!";
                MQTT_ClientBase client = device.Client;
                // Returns false for a device not registered under its DeviceID, such as one
                // started with an empty id; the finally still runs.
                if (!client.RunningDevices.ContainsKey(device.DeviceID)) return false;
                client.RunningDevices.Remove(device.DeviceID);
                if (device.Client.RunningDevices.Count < 1)
                {
                    ShutdownConnectClient(client);
                }
                return true;
            }
            catch (Exception ex)
            {
                device.StatusInfo = GetExceptionInfo("Failed to stop client!", ex);
                return false;
            }
            finally
            {
                device.Client = null;
                // Scans all connections for any client with a running device; if there is none,
                // the started flag is cleared and the timer disabled.
                if (!m_connectionInfos.Exists(info => info.Clients.Exists(c => c.RunningDevices.Count > 0)))
                {
                    mqttDeviceManagerTimerStarted = false;
                    m_HeartBeatTimeoutTimer.Change(-1, -1);
                }
                Monitor.Exit(m_locker);
            }
        }
        /// <summary>
        /// Disconnects with a normal-disconnection reason, waits for it and disposes the client,
        /// without taking the lock.
        /// </summary>
        public static void StopConnection(MQTT_ConnectInfos connectInfos)
        {
            if (connectInfos.Connection == null) return;
            connectInfos.Connection.UpdateLastReceived(false);
            connectInfos.SetStatusInfo("Stopping client (unsubscribing, stopping connection, etc)!");
            if (connectInfos.Connection.MqttClient == null) return;
            try
            {
                if (connectInfos.Connection.MqttClient != null)
                {
                    // MQTT 3.1.1 (see StartConnection) carries no reason text.
                    connectInfos.Connection.MqttClient.DisconnectAsync(new MqttClientDisconnectOptions() { Reason = MqttClientDisconnectOptionsReason.NormalDisconnection }).Wait();
                }
                if (connectInfos.Connection.MqttClient != null) connectInfos.Connection.MqttClient.Dispose();
            }
            catch (Exception ex)
            {
                connectInfos.SetStatusInfo(GetExceptionInfo("Failed to stop client!", ex));
            }
            // Runs after the catch, so the connection is left without a client even when
            // disconnect or dispose threw.
            connectInfos.Connection.MqttClient = null;
        }
        /// <summary>
        /// Unsubscribes the client's topic while connected, removes the client from its connection,
        /// and stops the connection when no client is left.
        /// </summary>
        private static void ShutdownConnectClient(MQTT_ClientBase client)
        {
            // Per the Subscribed setter, a change here copies the connection's status into the
            // client and its devices.
            client.Subscribed = false;
            if (client.ConnectInfo.IsConnected && !string.IsNullOrEmpty(client.ClientInfos.GetSubscribeTopic()))
            {
                try
                {
                    MqttClientUnsubscribeOptions unsubscribeOptions = m_mqttClientFactory.CreateUnsubscribeOptionsBuilder().WithTopicFilter(client.ClientInfos.GetSubscribeTopic()).Build();
                    client.ConnectInfo.Connection.MqttClient.UnsubscribeAsync(unsubscribeOptions, CancellationToken.None).Wait();
                }
                catch (Exception ex)
                {
                    client.StatusInfo = GetExceptionInfo("Failed to unsubscribe client!", ex);
                }
            }
            if (client.ConnectInfo != null && client.ConnectInfo.Clients.Contains(client))
            {
                client.ConnectInfo.Clients.Remove(client);
                if (client.ConnectInfo.Clients.Count < 1)
                {
                    StopConnection(client.ConnectInfo);
                }
            }
        }
        private static void InitializeSubscribing(MQTT_ClientBase client)
        {
            // A client with neither a subscribe nor a publish topic is neither listed nor
            // subscribed.
            if (string.IsNullOrEmpty(client.ClientInfos.CreateClientInfos())) return;
            if (client.ConnectInfo != null && !client.ConnectInfo.Clients.Contains(client))
            {
                client.ConnectInfo.Clients.Add(client);
            }
            StartConnectSubscribe(client);
        }
        /// <summary>
        /// Subscribes only when the client has a subscribe topic and the connection is connected or
        /// flagged as connecting; otherwise StartConnection subscribes it after the next connect.
        /// </summary>
        private static void StartConnectSubscribe(MQTT_ClientBase client)
        {
            if (!string.IsNullOrEmpty(client.ClientInfos.GetSubscribeTopic()))
            {
                if (client.ConnectInfo.IsConnected || client.ConnectInfo.Connection.IsConnecting)
                {
                    MqttClientSubscribeOptions subscribeOptions = m_mqttClientFactory.CreateSubscribeOptionsBuilder().WithTopicFilter(delegate (MqttTopicFilterBuilder f) { f.WithTopic(client.ClientInfos.GetSubscribeTopic()); }).Build();
                    client.ConnectInfo.Connection.MqttClient.SubscribeAsync(subscribeOptions, CancellationToken.None).Wait();
                    // A fresh subscription counts as activity for the idle check.
                    client.ConnectInfo.Connection.UpdateLastReceived(DateTime.UtcNow.Ticks);
                    client.Subscribed = true;
                }
            }
        }
        /// <summary>
        /// Builds a new MqttClient from the connection info, wires its events to the Connection
        /// object, connects synchronously and then subscribes every listed client. Does nothing
        /// when IsStarted is already true.
        /// </summary>
        public static void StartConnection(MQTT_ConnectInfos connectInfos)
        {
            if (connectInfos.IsStarted) return;
            if (connectInfos.Connection == null)
            {
                connectInfos.SetStatusInfo("Cannot start connection without connection information");
                return;
            }
            // Set before connecting so that StartConnectSubscribe accepts the subscriptions made
            // right after ConnectAsync, and so that the minute pass in the tick skips this
            // connection.
            connectInfos.Connection.IsConnecting = true;
            connectInfos.Connection.UpdateLastReceived(true);

            IEnumerable<X509Certificate2> certs = null;
            if (!string.IsNullOrWhiteSpace(connectInfos.CertificateName))
            {
                try
                {
                    X509Certificate2 cert = new X509Certificate2(connectInfos.CertificateName);
                    Console.WriteLine("Certificate subject: " + cert.Subject);
                    Console.WriteLine("Certificate issuer: " + cert.Issuer);
                    Console.WriteLine("Certificate thumbprint: " + cert.Thumbprint);
                }
                catch (Exception ex)
                {
                    connectInfos.SetStatusInfo(GetExceptionInfo("Failed loading certificate:  " + connectInfos.CertificateName, ex));
                }
                // Client certificates are passed to TLS only when Connection.Certificate is set.
                if (connectInfos.Connection.Certificate != null)
                    certs = new List<X509Certificate2>() { connectInfos.Connection.Certificate };
            }
            else
            {
                connectInfos.SetStatusInfo("Failed! Missing Certificate!");
            }

            // HeartbeatDelay and ConnectTimeout are in seconds, for example 30 and 10 give a 30 s
            // keep-alive and a 10 s communication timeout. The protocol is MQTT 3.1.1, so a
            // keep-alive of 0 stays off (a 5.0 broker may impose its own, which the client misses).
            var keepAlivePeriod = TimeSpan.FromSeconds(connectInfos.HeartbeatDelay);
            var timeout = TimeSpan.FromSeconds(connectInfos.ConnectTimeout);

                IMqttClient mqttClient = m_mqttClientFactory.CreateMqttClient();

            AddressFamily addressFamily;
            // IPv6 is used only when the controller reports IPv6 support; the chosen family goes
            // to both the endpoint and the TCP options.
            if (connectInfos.ControllerHasIPV6Support)
                addressFamily = AddressFamily.InterNetworkV6;
            else
                addressFamily = AddressFamily.InterNetwork;

            MqttClientOptions mqttClientOptions;
            // TLS 1.2 is used only when it is both requested and supported by the controller;
            // otherwise the plain TCP options below apply even with WithTLS set.
            if (connectInfos.WithTLS && connectInfos.ControllerHasTLSSupport)
            {
                // The client id gets the UTC time as a yyMMdd_HHmmss suffix, so each connect
                // presents a different id. A clean session means the broker keeps no subscriptions
                // across connects, hence every client is resubscribed after connecting.
                mqttClientOptions = new MqttClientOptionsBuilder().WithEndPoint(new DnsEndPoint(connectInfos.BrokerUrl, connectInfos.Port, addressFamily)).WithTcpServer(delegate (MqttClientTcpOptions o) { o.BufferSize = 1024 * 2; o.AddressFamily = addressFamily; })
                    .WithCredentials(connectInfos.UserName, connectInfos.Password).WithClientId(connectInfos.ClientId + "_" + DateTime.UtcNow.ToString("yyMMdd_HHmmss"))
                    .WithTlsOptions(delegate (MqttClientTlsOptionsBuilder p)
                    {
                        if (certs != null) p.WithClientCertificates(certs);
                        p.WithSslProtocols(System.Security.Authentication.SslProtocols.Tls12).UseTls(true);
                    })
                    .WithCleanSession(true).WithProtocolVersion(MqttProtocolVersion.V311).WithKeepAlivePeriod(keepAlivePeriod).WithTimeout(timeout).Build();
            }
            else
            {
                mqttClientOptions = new MqttClientOptionsBuilder().WithEndPoint(new DnsEndPoint(connectInfos.BrokerUrl, connectInfos.Port, addressFamily)).WithTcpServer(delegate (MqttClientTcpOptions o) { o.BufferSize = 1024 * 2; o.AddressFamily = addressFamily; })
                    .WithCredentials(connectInfos.UserName, connectInfos.Password).WithClientId(connectInfos.ClientId + "_" + DateTime.UtcNow.ToString("yyMMdd_HHmmss"))
                    .WithCleanSession(true).WithProtocolVersion(MqttProtocolVersion.V311).WithKeepAlivePeriod(keepAlivePeriod).WithTimeout(timeout).Build();
            }

            // Handlers read connectInfos.Connection when an event fires and return completed
            // tasks, so message handling runs synchronously on the client's event path.
            mqttClient.ApplicationMessageReceivedAsync += delegate (MqttApplicationMessageReceivedEventArgs n) { connectInfos.Connection.MessageReceived(n); return Task.CompletedTask; };
            mqttClient.ConnectedAsync += delegate (MqttClientConnectedEventArgs n) { connectInfos.Connection.Connected(n); return Task.CompletedTask; };
            mqttClient.DisconnectedAsync += delegate (MqttClientDisconnectedEventArgs n) { connectInfos.Connection.Disconnected(n); return Task.CompletedTask; };
            // Assigned before ConnectAsync so the subscribe calls in StartConnectSubscribe and the
            // event handlers can reach it.
            connectInfos.Connection.MqttClient = mqttClient;
            try
            {
                mqttClient.ConnectAsync(mqttClientOptions, CancellationToken.None).Wait();
                connectInfos.SetStatusInfo("Connection established.");
                // Iterates a copy so that changes to Clients during subscribing cannot break the
                // loop; a subscribe failure ends in the catch below just like a connect failure.
                foreach (MQTT_ClientBase client in connectInfos.Clients.ToArray()) StartConnectSubscribe(client);
            }
            catch (Exception ex)
            {
                // On failure the connection is marked idle and not connecting, every client is
                // marked unsubscribed and the new client is dropped, leaving the retry to the
                // minute pass.
                connectInfos.Connection.UpdateLastReceived(0);
                connectInfos.Connection.IsConnecting = false;
                ShutdownConnectCilents(connectInfos);
                connectInfos.SetStatusInfo(GetExceptionInfo("Failed to connect mqtt client!", ex));
                connectInfos.Connection.MqttClient = null;
            }
        }
        /// <summary>
        /// Only marks the clients unsubscribed; they stay in the Clients list for the next connect.
        /// </summary>
        private static void ShutdownConnectCilents(MQTT_ConnectInfos connectInfos)
        {
            foreach (MQTT_ClientBase client in connectInfos.Clients)
            {
                client.Subscribed = false;
            }
        }
        /// <summary>
        /// Caps status texts at 200 characters: a 250-character message becomes its first 199
        /// characters plus an ellipsis.
        /// </summary>
        private static string CheckTextSize(string msg)
        {
            if (msg.Length > 200)
            {
                return msg.Substring(0, 199) + "…";
            }
            return msg;
        }
        /// <summary>
        /// Logs each level and builds one status line by walking the inner-exception chain
        /// recursively. The innermost exception's message and stack trace are appended, and the
        /// result is capped at 200 characters.
        /// </summary>
        public static string GetExceptionInfo(string message, Exception exc)
        {
            LogMQTT.DebugExc("WARN: " + message, exc);
            if (exc == null || message.Length > 200) return CheckTextSize(message);
            string retMsg;
            if (exc.InnerException == null)
            {
                retMsg = message + " # " + exc.Message + "\n" + exc.StackTrace;
                return CheckTextSize(retMsg);
            }
            else
            {
                // A message starting with "Faile" is kept unchanged, so the wrapper's own text is
                // skipped. For example, "Failed to connect mqtt client!" with a wrapper whose
                // inner message is "refused" yields "Failed to connect mqtt client! # refused"
                // plus the inner stack trace, cut to 200 characters.
                if (message.StartsWith("Faile"))
                {
                    retMsg = message;
                }
                else if (message.IndexOf(exc.Message) < 0)
                    retMsg = message + " # " + exc.Message + "\n";
                else
                    retMsg = message + "...\n...";
                if (message.Length > 200) return CheckTextSize(retMsg);
            }
            // Each call moves one step down the chain, so the recursion ends at the innermost
            // exception.
            return GetExceptionInfo(retMsg, exc.InnerException);
        }
    }
    /// <summary>
    /// One topic pair on a shared connection. The devices in RunningDevices, keyed by DeviceID,
    /// receive its status, and concrete subclasses handle incoming messages in Received.
    /// </summary>
    public abstract class MQTT_ClientBase
    {
        private MQTT_ConnectInfos m_connectInfo;
        private MQTT_ClientInfos m_clientInfos;
        private string m_statusInfo;
        private bool m_enableHeartbeat;
        private bool m_subscribed;
        private Dictionary<string, IMQTTInputDevice> m_runningDevices;
        private int m_messageDelay;

        public MQTT_ClientBase(MQTT_ConnectInfos connection, MQTT_ClientInfos clientInfos)
        {
            RunningDevices = new Dictionary<string, IMQTTInputDevice>();

            ConnectInfo = connection;
            ClientInfos = clientInfos;
        }
        public MQTT_ConnectInfos ConnectInfo
        {
            get { return m_connectInfo; }
            set { m_connectInfo = value; }
        }
        public MQTT_ClientInfos ClientInfos
        {
            get { return m_clientInfos; }
            set { m_clientInfos = value; }
        }
        public string StatusInfo
        {
            get { return m_statusInfo; }
            set
            {
                // An empty value clears the status without notifying anyone; only a changed
                // non-empty value is stored and pushed to every running device.
                if (string.IsNullOrEmpty(value)) m_statusInfo = string.Empty;
                else if (string.IsNullOrEmpty(m_statusInfo) || !m_statusInfo.Equals(value))
                {
                    m_statusInfo = value;
                    foreach (IMQTTInputDevice device in RunningDevices.Values)
                    {
                        device.StatusInfo = StatusInfo;
                    }
                }
            }
        }
        public bool EnableHeartbeat
        {
            get { return m_enableHeartbeat; }
            protected set { m_enableHeartbeat = value; }
        }
        public virtual bool Subscribed
        {
            get { return m_subscribed; }
            set
            {
                // Only a real change copies the connection's status into the client, and from
                // there on to its devices.
                if (m_subscribed != value)
                {
                    m_subscribed = value;
                    StatusInfo = ConnectInfo.StatusInfo;
                }
            }
        }
        public Dictionary<string, IMQTTInputDevice> RunningDevices
        {
            get { return m_runningDevices; }
            set { m_runningDevices = value; }
        }
        public int MessageDelay
        {
            get { return m_messageDelay; }
            set { m_messageDelay = value; }
        }

        public abstract void Received(string jsonMessage, string topic);
    }
    /// <summary>
    /// The topic pair describing a client, plus the device that builds concrete clients for it;
    /// AddClient uses Compare to reuse a matching client.
    /// </summary>
    public class MQTT_ClientInfos
    {
        private IMQTTInputDevice m_device;
        string m_subscribedTopic;
        string m_publishTopic;

        public MQTT_ClientInfos()
        {
        }
        public IMQTTInputDevice CreatorDevice
        {
            get { return m_device; }
        }
        private void SetCreatorDevice(IMQTTInputDevice device)
        {
            m_device = device;
        }
        internal string GetSubscribeTopic()
        {
            return m_subscribedTopic;
        }
        internal void SetSubscribeTopic(string topic)
        {
            m_subscribedTopic = topic;
        }
        internal string GetPublishTopic()
        {
            return m_publishTopic;
        }
        internal void SetPublishTopic(string topic)
        {
            m_publishTopic = topic;
        }
        public string SubscribeTopic
        {
            get { return GetSubscribeTopic(); }
            set { SetSubscribeTopic(value); }
        }
        public string PublishTopic
        {
            get { return GetPublishTopic(); }
            set { SetPublishTopic(value); }
        }
        /// <summary>
        /// The topic the client publishes to; empty when it only receives.
        /// </summary>
        public string Topic
        {
            get { return GetPublishTopic(); }
        }
        /// <summary>
        /// Heartbeats go out with the client's values, on its publish topic.
        /// </summary>
        internal string GetHeartbeatTopic()
        {
            return GetPublishTopic();
        }
        internal bool Compare(MQTT_ClientInfos info)
        {
            // Null and empty topics compare as equal.
            return (info.GetSubscribeTopic() ?? string.Empty).Equals(GetSubscribeTopic() ?? string.Empty) && (info.GetPublishTopic() ?? string.Empty).Equals(GetPublishTopic() ?? string.Empty);
        }
        internal string CreateClientInfos()
        {
            // Returns the subscribe topic, else the publish topic, else empty; callers treat an
            // empty result as having no topic at all.
            if (string.IsNullOrEmpty(GetSubscribeTopic())) return GetPublishTopic() ?? string.Empty;
            else return GetSubscribeTopic();
        }

        public void SetDevice(IMQTTInputDevice client)
        {
            SetCreatorDevice(client);
        }
        public MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos)
        {
            // The creator device chooses the concrete client type; this throws a
            // NullReferenceException when no device was set via SetDevice.
            return CreatorDevice.CreateNewClient(connectInfos, this);
        }
    }
}
