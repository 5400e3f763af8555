/*
 * Keeps one OCPP 1.6 WebSocket link from a charge point to its central system alive and relays
 * text frames between the socket and the charge point object through an OCPP_WssProcessor.
 * StartListener builds the socket factory and a Websocket.Client instance, and starts
 * KeepAliveLoop, which runs once a second to drive queued sends, per-second charge point work and
 * a watchdog. Reactive subscriptions on the client track connects, disconnects and incoming
 * messages, and they update the request and response timestamps that the loop reads. A disconnect
 * arms a five-minute fallback timer that discards and rebuilds the socket client; a successful
 * reconnect or StopListener disarms it. The flags _isStopping and _isCyclingReconnect tell the
 * disconnect handler which closes were requested from inside this class.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Websocket.Client;

namespace Velvodor.OCPP16.WSS
{
    public class OCPP_WssClient : IOCPP_Listener
    {
        /// <summary>
        /// Delay after a disconnect before the fallback timer forces a hard reset of the socket
        /// client.
        /// </summary>
        private static readonly TimeSpan ReconnectFallbackDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static, so every OCPP_WssClient in the process serializes setup and hard resets on this
        /// one monitor. Monitor locks are reentrant, so nested locks taken on the same thread do
        /// not deadlock.
        /// </summary>
        private static readonly object _createCPlockObject = new object(); // Static lock object
        public OCPP_Manager Manager { get; private set; }
        private WebsocketClient _webSocketClient;
        private CancellationTokenSource _cts;
        private OCPP_WssProcessor _processor;
        private Task _keepAliveTask;
        private DateTime _nextReconnectTime = DateTime.MinValue;
        private const int StatusRequestTimeout = 15;
        /// <summary>
        /// Seconds used both as the spacing of reconnect and watchdog checks (_nextReconnectTime)
        /// and as the rms threshold that triggers the watchdog.
        /// </summary>
        private const int ReconnectInterval = 60;
        /// <summary>
        /// Both stamps start at construction time, so ResponceMissingSince reads 0 until the first
        /// request is sent.
        /// </summary>
        private DateTime _lastResponseFromServer = DateTime.UtcNow;
        private DateTime _lastRequestToServer = DateTime.UtcNow;
        private OCPP_ConnectorClient _connector;
        private IOCPP_ChargingPointClient _chargingPoint;

        /// <summary>
        /// Volatile because these flags are written on the stop and cycle paths and read on the
        /// library's event callback threads.
        /// </summary>
        private volatile bool _isStopping;
        private volatile bool _isCyclingReconnect;

        // Reconnect-failure fallback (once per ChargePoint life)
        private readonly object _reconnectFallbackLock = new object();
        /// <summary>
        /// Null means no fallback timer is pending, which StartReconnectFallbackTimerIfIdle relies
        /// on.
        /// </summary>
        private CancellationTokenSource _reconnectFallbackCts;

        // Single-flight guard für Manual Hard Reset
        private volatile bool _manualResetInProgress;

        // URL & Factory einmalig bauen und wiederverwenden
        private Uri _url;
        /// <summary>
        /// Built in ConnectWebSocket and reused by every WebsocketClient that CreateWebsocketClient
        /// creates, including those built by hard resets.
        /// </summary>
        private Func<ClientWebSocket> _factory;
        private bool _error;
        /// <summary>
        /// Task of the last Start call, used so that a start still in progress is not issued a
        /// second time.
        /// </summary>
        private Task _startingClient;

        // Constructor for initializing
        public OCPP_WssClient(OCPP_Manager manager, OCPP_ConnectorClient connector, CreateNewChargePointDelegate createNewChargePointDelegate = null)
        {
            _connector = connector;
            Manager = manager;

            // ConnectWebSocket replaces this source if it has already been cancelled.
            _cts = new CancellationTokenSource();
           

            // Create new charging point with configuration
            _chargingPoint = (IOCPP_ChargingPointClient)Manager.CreateNewChargePoint(
                _connector.ServerHostPath,
                _connector.ChargePointID
            );
        }

        // Start the WebSocket listener
        public void StartListener()
        {
            // Holds the shared lock for the whole synchronous connect. ConnectWebSocket takes the
            // same lock again on this thread, which the reentrant lock allows.
            lock (_createCPlockObject)
            {
                // Connects only when no client exists, so a repeated call does nothing.
                // StopListener nulls the client, which allows a restart.
                if (_webSocketClient == null)
                {
                    LogOCPP.Debug(_chargingPoint.ChargePointID + " OCPP_WssClient StartListener V2 begin on " + _chargingPoint.UseServerHostPathID);

                    // ConnectWebSocket komplett abschliessen lassen
                    ConnectWebSocket(0).ConfigureAwait(false).GetAwaiter().GetResult();
                    LogOCPP.Debug(_chargingPoint.ChargePointID + " OCPP_WssClient StartListener V2 end on " + _chargingPoint.UseServerHostPathID);
                }
            }
        }

        // establish a WebSocket connection with OCPP 1.6 subprotocol
        private async Task ConnectWebSocket(int connectCount)
        {
            // ConnectWebSocket contains no await, so it runs to the end inside this lock, and the
            // caller's GetResult returns once Start has been issued.
            lock (_createCPlockObject)
            {
                LogOCPP.Debug(_chargingPoint.ChargePointID + " OCPP_WssClient ConnectWebSocket V2 on " + _chargingPoint.UseServerHostPathID);
                Manager.Register(_chargingPoint);

                // A token cancelled by an earlier StopListener would end the new loop and the
                // processor work at once, so it is replaced with a live one first.
                if (_cts.IsCancellationRequested)
                {
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }
                _chargingPoint.ServerStateChanged += ActiveChargingPoint_ServerStateChanged;

                // Connecting makes KeepAliveLoop idle until a reconnect event or a first incoming
                // message switches the state to Connected.
                _chargingPoint.ServerState = ConnectionStates.Connecting;
                 _url = new Uri(_chargingPoint.UseServerHostPathID);

                // Processor (gleicher Token)
                if (_processor == null)
                    _processor = new OCPP_WssProcessor(_chargingPoint, _cts.Token);
                else
                {
                    // Reusing the processor keeps its state; only its charge point and token are
                    // pointed at the current ones.
                    _processor.ChargePoint = _chargingPoint;
                    _processor.Token = _cts.Token;
                }

                // Factory: WebSocket-Optionen mit Subprotocol und KeepAlive
                _factory = () =>
                {
                    var wsc = new ClientWebSocket();
                    wsc.Options.AddSubProtocol("ocpp1.6");
                    // Native WebSocket ping interval, separate from the OCPP heartbeats.
                    wsc.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                    // Updated authentication logic based on ConnectorClient.cs
                    if (!string.IsNullOrEmpty(_chargingPoint.Username) || !string.IsNullOrEmpty(_chargingPoint.Password))
                    {
                        // When only a password is set, the charge point ID is used as the user
                        // name. The header carries the Base64 of "user:password", for example of
                        // "CP01:secret".
                        string userName = string.IsNullOrEmpty(_chargingPoint.Username) ? _chargingPoint.UseChargePointID : _chargingPoint.Username;
                        string password = _chargingPoint.Password;
                        string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                        wsc.Options.SetRequestHeader("Authorization", "Basic " + credentials);
                    }

                    return wsc;
                };

                CreateWebsocketClient();

                // initial
                _nextReconnectTime = DateTime.UtcNow;
                // The loop is created once. After StopListener the field is null again, so the
                // next connect starts a new loop.
                if (_keepAliveTask == null)
                    _keepAliveTask = KeepAliveLoop();

                // Start is issued only if there was none yet or the previous one ended in any
                // final state, so a start that is still running is not doubled.
                if (_startingClient == null || _startingClient.Status == TaskStatus.RanToCompletion || _startingClient.Status == TaskStatus.Faulted || _startingClient.Status == TaskStatus.Canceled)
                {
                    LogOCPP.Debug(_chargingPoint.ChargePointID + " OCPP_WssClient START WebSocket V2 on " + _chargingPoint.UseServerHostPathID);
                    _startingClient = _webSocketClient.Start();
                }
            }
        }

        /// <summary>
        /// Replaces _webSocketClient with a new client built from the current _url and _factory and
        /// wires its three event streams; both callers hold _createCPlockObject while calling it.
        /// The library reconnects by itself after 60 seconds without messages, or 60 seconds after
        /// an error or a lost connection.
        /// </summary>
        private void CreateWebsocketClient()
        {
            // WebsocketClient EINMAL neu bauen
            _webSocketClient = new WebsocketClient(_url, _factory)
            {
                ReconnectTimeout = TimeSpan.FromSeconds(60),
                IsReconnectionEnabled = true,
                ErrorReconnectTimeout = TimeSpan.FromSeconds(60),
                LostReconnectTimeout = TimeSpan.FromSeconds(60)
            };

            // A successful connect disarms the fallback timer, clears the hard-reset guard so a
            // later fallback can run again, and restarts the OCPP session with a BootNotification.
            _webSocketClient.ReconnectionHappened.Subscribe(info =>
            {
                LogOCPP.Debug(
                    $"{_chargingPoint?.UseChargePointID ?? "?"} Reconnected: {info.Type}");
                CancelReconnectFallbackTimer();   // gültige Reconnect = Fallback aus
                _manualResetInProgress = false;
                SetConnectedAndSendBootNotification();
            });

            // Disconnection handling
            _webSocketClient.DisconnectionHappened.Subscribe(info =>
            {
                // Only two paths in this class produce ByUser closes: CloseForReconnectAsync, with
                // _isCyclingReconnect set, and StopListener, with _isStopping set.
                var isUserRequested = info.Type == DisconnectionType.ByUser;
                var benignStop = _isStopping && isUserRequested;

                // The watchdog's own close is ignored here; KeepAliveLoop has already set
                // WaitingConnectClient and handles the reconnect itself.
                if (_isCyclingReconnect && isUserRequested)
                {
                    LogOCPP.Debug($"{_chargingPoint.UseChargePointID} Disconnected: internal reconnect cycle (ByUser).");
                    return; // nicht hochschalten
                }

                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} Disconnected: {info.Type} - {info.Exception?.Message}");
                if (info.Exception is WebSocketException wsEx)
                    LogOCPP.Debug("WebSocket error: " + wsEx.Message);
                else if (info.Exception is OperationCanceledException)
                    LogOCPP.Debug("Connection attempt was canceled.");

                // Every other disconnect, including an intentional stop, moves the state to
                // WaitingConnectClient so that the loop stops sending.
                _chargingPoint.ServerState = ConnectionStates.WaitingConnectClient;
                _error = info.Type == DisconnectionType.Error;

                // An intentional stop does not arm the fallback timer. External drops, errors and
                // timeouts fall through and arm the five-minute fallback.
                if (benignStop)
                {
                    LogOCPP.Debug($"{_chargingPoint.UseChargePointID} Intentional stop acknowledged.");
                    return;
                }

                // CP-Timeout / externe Trennung: Fallback-Timer starten.
                StartReconnectFallbackTimer();
            });

            // Message handling
            _webSocketClient.MessageReceived
                .Where(msg => msg.Text != null)
                .Subscribe(msg =>
                {
                    // Any text frame counts as a server response for ResponceMissingSince and for
                    // the watchdog.
                    _lastResponseFromServer = DateTime.UtcNow;

                    // A message that arrives while the state is not Connected, for example still
                    // Connecting, marks the link as up and pushes the next watchdog check 60
                    // seconds out.
                    if (_chargingPoint.ServerState != ConnectionStates.Connected)
                    {
                        _chargingPoint.ServerState = ConnectionStates.Connected;
                        _nextReconnectTime = DateTime.UtcNow.AddSeconds(ReconnectInterval);

                        if (_chargingPoint.Trace)
                            LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop Connected before Send2ServerFromQueue ");
                    }

                    // OCPP message received
                    string message = msg.Text;
                    if (_connector.TraceChargingPoint)
                        LogOCPP.Debug($"{_chargingPoint.UseChargePointID} Received message: {message}");

                    // The frame is handed to the charge point. A non-null result is the reply to a
                    // request from the server.
                    string response = _processor.ProcessMessageFromServer(message);

                    // When the frame needs no reply, this slot sends one queued outgoing message
                    // instead. Only that send counts as a request for the response timer.
                    if (response == null)
                    {
                        response = _processor.Send2ServerFromQueue();
                        if (response != null)
                            _lastRequestToServer = DateTime.UtcNow;
                    }
                    if (response != null)
                        _webSocketClient.Send(response);

                });
        }

        /// <summary>
        /// Called from the reconnect handler. It marks the link up, resets the 60-second window,
        /// lets the charge point issue its BootNotification through the processor, and sends one
        /// queued message at once instead of waiting for the next loop tick.
        /// </summary>
        private void SetConnectedAndSendBootNotification()
        {
            _nextReconnectTime = DateTime.UtcNow.AddSeconds(ReconnectInterval);
            _chargingPoint.ServerState = ConnectionStates.Connected;


            _processor.SendBootNotification();

            var msg = _processor.Send2ServerFromQueue();
            if (msg != null)
            {
                _lastRequestToServer = DateTime.UtcNow;
                _webSocketClient.Send(msg);
            }
        }
        /// <summary>
        /// Seconds that the last outgoing request has gone unanswered. For example, a request at
        /// 10:00:20 with the last response at 10:00:05 gives 15; any response after the last
        /// request gives 0.
        /// </summary>
        public int ResponceMissingSince
        {
            get
            {
                if (_lastResponseFromServer > _lastRequestToServer)
                    return 0;
                return (int)(_lastRequestToServer - _lastResponseFromServer).TotalSeconds;
            }
        }

        // Nicht blockierende Sendeschleife
        private async Task KeepAliveLoop()
        {
            // Runs until _cts is cancelled. The cancellation is checked only between ticks, and
            // the Delay takes no token, so a stop is noticed within about one second.
            try
            {
                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop loop started.");

                // The delay of 1000 minus the current milliseconds aligns ticks to whole seconds;
                // for example, at .250 the loop waits 750 ms.
                while (!_cts.IsCancellationRequested)
                {
                    // 1000-Takt halten (Delay(1000 - ms))
                    await Task.Delay(1000 - DateTime.UtcNow.Millisecond);

                    // Verbindung (noch) nicht da → warten
                    if (_chargingPoint.ServerState == ConnectionStates.Connecting)
                    {
                        if (_chargingPoint.Trace && _chargingPoint.OpenHeartBeats > 0 && _chargingPoint.Trace)
                            LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop waiting OpenHeartBeats={_chargingPoint.OpenHeartBeats}" + _chargingPoint.ServerState.ToString() +
                                   (_webSocketClient.IsStarted ? " Started" : "") +
                                   (_webSocketClient.IsRunning ? " Running" : "") +
                                   (_webSocketClient.NativeClient == null ? " NULL" : ""));
                        // While Connecting, nothing is sent and the watchdog is skipped. The
                        // library's connect, or an incoming message, must move the state on.
                        continue;
                    }

                    // Request regelmäßig „nachschieben“
                    int rms = ResponceMissingSince;
                    bool sent = false;
                    // The charge point's per-second work runs on every tick, with rms > 10 passed
                    // as the force flag. Exceptions are logged so that one failure does not end
                    // the loop.
                    try { if (_processor != null) sent = _processor.TrySendServerRequest(rms > 10); } catch (Exception exc) { LogOCPP.DebugExc("TrySendServerRequest", exc); }

                    if (_chargingPoint.Trace)
                    {
                        if (_chargingPoint.OpenHeartBeats > 1 || rms > 30)
                        {
                            LogOCPP.Debug(
                                $"{_chargingPoint.UseChargePointID} KeepAliveLoop working " +
                                $" OpenHeartBeats={_chargingPoint.OpenHeartBeats}" +
                                $" rms={rms}" +
                                $" sent={sent}" +
                                $" ServerState={_chargingPoint.ServerState}" +
                                (_webSocketClient.IsStarted ? " Started" : "") +
                                (_webSocketClient.IsRunning ? " Running" : "") +
                                (_webSocketClient.NativeClient == null ? " NULL" : "") +
                                $" LastRequestResponse={_lastRequestToServer:HH:mm:ss} {_lastResponseFromServer:HH:mm:ss}");
                        }
                    }

                    // The watchdog fires on more than two open heartbeats or more than 60 seconds
                    // without a response (for example rms 61). It closes the link only while
                    // Connected and only after _nextReconnectTime has passed, so at most one
                    // forced close happens per 60-second window. In other states the tick falls
                    // through to the logic below.
                    if (_webSocketClient != null && (_chargingPoint.OpenHeartBeats > 2 || rms > ReconnectInterval))
                    {
                        // Connected,
                        if (_chargingPoint.ServerState == ConnectionStates.Connected)
                        {
                            if (DateTime.UtcNow > _nextReconnectTime)
                            {
                                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop stopping " +
                                               $" OpenHeartBeats={_chargingPoint.OpenHeartBeats}" +
                                               $" rms={rms}");

                                // The state is set before closing because the disconnect callback
                                // ignores this internal close. Later ticks then take the reconnect
                                // branch, which arms the fallback timer.
                                _chargingPoint.ServerState = ConnectionStates.WaitingConnectClient;
                                await CloseForReconnectAsync("Timeout watchdog");
                                continue;
                            }
                            else if (_chargingPoint.Trace)
                            {
                                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop Next Stop {_nextReconnectTime:HH:mm:ss}");
                            }
                            // While the watchdog condition holds but the window has not yet
                            // expired, queued sends are held back for this tick.
                            continue;
                        }
                    }

                    try
                    {
                        // Normal path: one queued message per tick, while Connected and no manual
                        // reconnect is pending.
                        if (_webSocketClient != null && _chargingPoint.ServerState == ConnectionStates.Connected && !_chargingPoint.ReconnectRequest)
                        {
                            // Queue-basiert senden (wenn vorhanden)
                            string msg = _processor?.Send2ServerFromQueue();
                            if (msg != null)
                            {
                                _lastRequestToServer = DateTime.UtcNow;
                                _webSocketClient.Send(msg);
                            }
                        }
                        else if (DateTime.UtcNow > _nextReconnectTime || _chargingPoint.ReconnectRequest)
                        {
                            // try reconnect
                            var hadManualReconnect = _chargingPoint.ReconnectRequest;
                            // The request flag is consumed here, so one request causes at most one
                            // reset.
                            _chargingPoint.ReconnectRequest = false;

                            // Reconnect work happens only in WaitingConnectClient. A manual
                            // request there skips the five-minute wait and hard-resets the client
                            // at once.
                            if (_chargingPoint.ServerState == ConnectionStates.WaitingConnectClient)
                            {
                                // Arms the five-minute fallback while disconnected, unless one
                                // is already pending.
                                StartReconnectFallbackTimerIfIdle();
                                if (hadManualReconnect)
                                {
                                    LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop manual reconnect requested -> hard reset.");
                                    await ManualHardResetAsync("ReconnectRequest");
                                }
                            }
                            // Whatever was done, the next reconnect check is at least 60 seconds
                            // away.
                            _nextReconnectTime = DateTime.UtcNow.AddSeconds(ReconnectInterval);
                        }
                        else
                        {
                            // standard wait
                            if (_chargingPoint.Trace)
                            {
                                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop Next Start {_nextReconnectTime:HH:mm:ss}");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        LogOCPP.DebugExc("Send2ServerFromQueue", exc);
                    }
                }

                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop loop ended.");
            }
            catch (TaskCanceledException)
            {
                LogOCPP.Debug($"{_chargingPoint.UseChargePointID} KeepAliveLoop loop canceled.");
            }
        }

        // Handle server state changes
        void ActiveChargingPoint_ServerStateChanged(Object sender, EventArgs args)
        {
            // Only checks the sender type; the state change itself is not acted on here.
            if (!(sender is IOCPP_ChargingPointClient))
                LogOCPP.Debug($"OCPP_WssClient ServerStateChanged invalid sender!");
        }

        // Stop the WebSocket listener
        public void StopListener()
        {
            try
            {
                // Set first so that the ByUser disconnect caused by Stop below is treated as
                // intentional, and no fallback timer is armed.
                _isStopping = true;
                CancelReconnectFallbackTimer();   // Fallback bei regulärem Stop verwerfen

                // Ends KeepAliveLoop at its next tick.
                _cts.Cancel();

                // 2) Abort und Closing Handshake ausführen
                if (_webSocketClient != null)
                {
                    try
                    {
                        // Abort drops the native socket at once. Stop then closes the library
                        // client with NormalClosure and blocks this thread until it finishes.
                        if (_webSocketClient.NativeClient != null)
                            _webSocketClient.NativeClient.Abort();

                        _webSocketClient.Stop(WebSocketCloseStatus.NormalClosure, "App shutdown")
                                          .ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogOCPP.DebugExc("StopListener Stop()", ex);
                    }
                }

                // 3) Ressourcen freigeben
                _processor?.Dispose();
                _processor = null;

                _webSocketClient?.Dispose();
                // With the client nulled, a later StartListener builds a fresh one.
                _webSocketClient = null;

                // 4) Optional kurz warten, bis der Loop beendet ist (einfach-pragmatisch)
                for (int i = 0; i < 10 && _keepAliveTask != null && !_keepAliveTask.IsCompleted; i++)
                {
                    // Waits at most 10 × 300 ms = 3 seconds for the loop to see the cancellation;
                    // the loop checks it about once a second.
                    System.Threading.Thread.Sleep(300);
                }
                if (_keepAliveTask == null || _keepAliveTask.IsCompleted)
                {
                    LogOCPP.Debug($"OCPP_WssClient StopListener _keepAliveTask stopped successfully.");
                }
                else
                {
                    LogOCPP.Debug($"OCPP_WssClient StopListener error stopping _keepAliveTask.");
                }
                // Cleared even if the loop is still running, so the next ConnectWebSocket starts a
                // new loop.
                _keepAliveTask = null;
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc($"OCPP_WssClient StopListener Error {_chargingPoint.UseServerHostPathID}", exc);
            }
            finally
            {
                // Reset only after Stop has completed, so disconnect events raised during Stop
                // still see the flag set.
                _isStopping = false;
            }
        }

        // ============================================================
        // 5-Minuten-Fallback acc. OCPP-Spec: „wait at least 5 minutes
        // before using a failover address then resume using the first
        // address after an interval that should start with at least 5 seconds.“
        // ============================================================
        private void StartReconnectFallbackTimer()
        {
            // No timer is armed while StopListener runs.
            if (_isStopping) return;

            lock (_reconnectFallbackLock)
            {
                // Restarting replaces any pending timer, so the five minutes count from the latest
                // disconnect.
                CancelReconnectFallbackTimer_NoLock();
                _reconnectFallbackCts = new CancellationTokenSource();
                var ct = _reconnectFallbackCts.Token;

                // Runs in the background. The token cancels the delay, and it also keeps the task
                // from starting if it is cancelled first.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(ReconnectFallbackDelay, ct);
                        if (ct.IsCancellationRequested) return;

                        // Single-flight: nur ein Hard-Reset gleichzeitig
                        lock (_reconnectFallbackLock)
                        {
                            // Single-flight check under the fallback lock. If an earlier fallback
                            // reset has not yet been followed by a successful reconnect, this one
                            // is dropped. The ReconnectionHappened handler clears the flag.
                            if (_manualResetInProgress) return;
                            _manualResetInProgress = true;
                        }

                        await ManualHardResetAsync("ReconnectFallback");
                    }
                    catch (TaskCanceledException) { /* reguläre Abbruchbedingung */ }
                    catch (Exception exc)
                    {
                        LogOCPP.DebugExc((_chargingPoint?.UseChargePointID ?? "?") + " StartReconnectFallbackTimer", exc);
                    }
                }, ct);
            }
        }

        /// <summary>
        /// Locked wrapper, used on reconnect and on stop.
        /// </summary>
        private void CancelReconnectFallbackTimer()
        {
            lock (_reconnectFallbackLock)
            {
                CancelReconnectFallbackTimer_NoLock();
            }
        }

        /// <summary>
        /// Arms a timer only when none is pending, so the loop's once-a-minute calls do not keep
        /// pushing the five-minute deadline back. The nested lock in StartReconnectFallbackTimer is
        /// re-entered on the same thread.
        /// </summary>
        private void StartReconnectFallbackTimerIfIdle()
        {
            lock (_reconnectFallbackLock)
            {
                if (_reconnectFallbackCts == null)
                    StartReconnectFallbackTimer();
            }
        }

        /// <summary>
        /// The caller must hold _reconnectFallbackLock. Errors from Cancel or Dispose are
        /// swallowed, and the finally block nulls the field, marking the timer idle.
        /// </summary>
        private void CancelReconnectFallbackTimer_NoLock()
        {
            try { _reconnectFallbackCts?.Cancel(); _reconnectFallbackCts?.Dispose(); } catch { }
            finally { _reconnectFallbackCts = null; }
        }
        // ============================================================

        private async Task ManualHardResetAsync(string reason)
        {
            // Used by the fallback timer and by a manual ReconnectRequest, and does nothing while
            // stopping. Otherwise it disposes the current client and starts a new one with the
            // same URL and factory.
            if (_isStopping) return;

            LogOCPP.Debug($"{_chargingPoint?.UseChargePointID ?? "?"} ManualHardResetAsync: {reason}");

            try
            {
                // die Lockobject-Locks schützen die Instanzmember während des Austauschs
                lock (_createCPlockObject)
                {
                    // Alte Instanz abdrehen und entsorgen
                    try { _webSocketClient?.Dispose(); } catch { }
                    _webSocketClient = null;

                    // Neue Instanz anlegen (Same URL + Factory)
                    CreateWebsocketClient();
                }

                // WICHTIG: außerhalb des Locks awaiten (kein GetAwaiter() im Lock)
                if (_webSocketClient != null)
                {
                    // Exceptions from rebuild or Start are logged and swallowed, so callers never
                    // see a failure; the outcome shows only through the client's events.
                    await _webSocketClient.Start();
                }
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc($"{_chargingPoint?.UseChargePointID ?? "?"} ManualHardResetAsync", exc);
            }
        }
        /// <summary>
        /// Closes the socket for a watchdog cycle. _isCyclingReconnect marks the resulting ByUser
        /// disconnect as internal, so the handler ignores it.
        /// </summary>
        private async Task CloseForReconnectAsync(string reason)
        {
            try
            {
                _isCyclingReconnect = true;

                // Abort ends the native socket at once, then Stop runs the library's shutdown with
                // the given reason.
                if (_webSocketClient != null && _webSocketClient.NativeClient != null)
                    _webSocketClient.NativeClient.Abort();

                if (_webSocketClient != null)
                    await _webSocketClient.Stop(WebSocketCloseStatus.NormalClosure, reason);
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc("CloseForReconnectAsync", exc);
            }
            finally
            {
                // Nur ein minimaler Segen, nicht hängen lassen
                try { await Task.Delay(30); } catch { }
                // The 30 ms pause keeps the flag set briefly after Stop returns, so a disconnect
                // event raised just afterwards still sees it.
                _isCyclingReconnect = false;
            }
        }
    }
}
