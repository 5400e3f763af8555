/*
 * Moves OCPP text frames between a WebSocket and a charge point object in both roles. In one role
 * it acts for a charge point talking to a central system (IOCPP_ChargingPointClient); in the other
 * it serves a connected charge point as a central system (IOCPP_ChargingPointServer). Incoming
 * frames go through ProcessMessageFromClient or ProcessMessageFromServer to the charge point's
 * ProcessTextMessage, which yields a reply only when one is due. Outgoing requests are taken one
 * at a time from the charge point's ServerQueue or ClientQueue and serialized. On the server side,
 * ConnectClient checks the handshake, and SendLoop drains the client queue every second until the
 * token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velvodor.OCPP16.WSS
{
    public class OCPP_WssProcessor : OCPP_ProcessorBase
    {
        /// <summary>
        /// Callback that SendLoop uses to put one serialized frame on the socket.
        /// </summary>
        public delegate void SendMessage(string message);
        public OCPP_WssProcessor(IOCPP_ChargingPoint chargePoint, CancellationToken token) : base(chargePoint)
        {
            _token = token;
            // The end of the session closes a central system's link to its charge point.
            _token.Register(() => { if (ChargePoint is IOCPP_ChargingPointServer cs) cs.ClientState = ConnectionStates.CLOSED; });
        }

        /// <summary>
        /// Server side: sends the queued requests to the charge point once a second until the
        /// session ends.
        /// </summary>
        public async System.Threading.Tasks.Task SendLoop(SendMessage send)
        {
            try
            {
                // The delay takes the token, so cancellation ends the wait at once and leaves
                // through OperationCanceledException. Each tick sends queued frames in dequeue
                // order until the queue is empty or an entry fails to serialize.
                while (!_token.IsCancellationRequested)
                {
                    await System.Threading.Tasks.Task.Delay(1000, _token);
                    string message;
                    while ((message = Send2ClientFromQueue()) != null)
                        send(message);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc("SendLoop", exc);
            }
        }

        /// <summary>
        /// Handshake check for an incoming charge point. It sets ClientState to Connecting and
        /// takes the charge point ID from the request path. It returns false only when that ID is
        /// not among the manager's connectors and unknown IDs are not allowed. A missing "ocpp1.6"
        /// subprotocol is only logged, and a charge point that is not server-side is logged and
        /// accepted.
        /// </summary>
        public bool ConnectClient(string requestUri, IEnumerable<string> protocols, string secWebSocketKey, OCPP_Manager manager)
        {
            if (ChargePoint.Trace) LogOCPP.Debug($"{ChargePoint.ChargePointID} ConnectClient begin");

            if (ChargePoint is IOCPP_ChargingPointServer)
            {
                var csChargePoint = ChargePoint as IOCPP_ChargingPointServer;

                // ❶ Ersten Status setzen
                csChargePoint.ClientState = ConnectionStates.Connecting;

                bool ocpp16;
                ParseWebSocketContext(requestUri, protocols, secWebSocketKey, out ocpp16);
                if (ocpp16 == false)
                {
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ConnectClient ocpp16 missing from client");
                }
                // Prüfe, ob die ChargePointID zulässig ist
                bool isConnectorFound = manager.OCPP_Connectors.Any(i => i.ChargePointID == ChargePoint.ChargePointID);
                // On refusal, ClientState stays Connecting; the caller decides what to do with
                // false.
                if (!manager.AllowUnknownChargePointIDs && !isConnectorFound)
                {
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ConnectClient stopped: UNKNOWN CPID!");
                    return false;
                }

                // ❸ Erfolg melden
                csChargePoint.ClientState = ConnectionStates.Connected;
            }
            else
            {
                LogOCPP.Debug($"{ChargePoint.ChargePointID} ConnectClient ChargePoint is NOT IOCPP_ChargingPointServer");
            }

            return true;
        }
        public void SendBootNotification()
        {
            // Only client-side charge points issue a BootNotification; for other types this does
            // nothing.
            if (ChargePoint is IOCPP_ChargingPointClient csChargePoint)
                csChargePoint.SendBootNotification();
        }
        /// <summary>
        /// Runs the client-side per-second work and returns true; returns false for other charge
        /// point types.
        /// </summary>
        public bool TrySendServerRequest(bool force)
        {
            if (ChargePoint is IOCPP_ChargingPointClient csChargePoint)
            {
                csChargePoint.TrySendEverySecond();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The last non-empty path segment becomes the charge point ID, and the text before it
        /// becomes ServerHostPath. For example, if '/' is a delimiter, "/ocpp/CP01" gives the ID
        /// "CP01" and the host path "/ocpp/". An empty split leaves the ID unchanged, while the
        /// socket key is stored in either case.
        /// </summary>
        private void ParseWebSocketContext(string requestUri, IEnumerable<string> protocols, string secKey, out bool ocpp16)
        {
            ocpp16 = false;

            // OCPP Endpoint finden
            var array = requestUri.Split(HttpPathDelimiters, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length != 0)
            {
                ChargePoint.ChargePointID = array[array.Length - 1];
                ChargePoint.ServerHostPath = requestUri.Substring(0, requestUri.Length - ChargePoint.ChargePointID.Length);
                ChargePoint.SetListenerKey();
            }

            _clientSocketKey = secKey;

            // True when any offered subprotocol equals "ocpp1.6" exactly, with case counting.
            foreach (var val in protocols)
            {
                if (val == "ocpp1.6")
                    ocpp16 = true;
            }
        }

        /// <summary>
        /// Returns the charge point's reply only when the processed frame produced a response
        /// (isResponse). Frames that need no reply, failures and exceptions all give null; failures
        /// and exceptions are logged.
        /// </summary>
        public string ProcessMessageFromClient(string message)
        {
            try
            {
                var result = ClientDataProcess(message, true, out bool sendForward, out bool nextRequest, out bool isResponse);
                if (result == null)
                {
                    if (_traceClient)
                        LogOCPP.Debug("ProcessMessageFromClient ERROR ClientDataProcess returned NULL");
                    return null;
                }
                else
                {
                    if (isResponse)
                    {
                        if(_traceClient)
                            LogOCPP.Debug("ProcessMessageFromClient ClientDataProcess returned " + result);
                        return result;
                    }
                }
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc("ProcessMessageFromClient", exc);
            }
            return null;
        }

        /// <summary>
        /// Same as the client-side variant, but passes false to ProcessTextMessage. KeepAliveLoop
        /// sends a non-null result back; otherwise it sends from the queue.
        /// </summary>
        public string ProcessMessageFromServer(string message)
        {
            try
            {
                var result = ServerDataProcess(message, true, out bool sendForward, out bool nextRequest, out bool isResponse);
                if (result == null)
                {
                    if (_traceServer)
                        LogOCPP.Debug("ProcessMessageFromServer ERROR ServerDataProcess returned NULL");
                    return null;
                }
                else
                {
                    if (isResponse)
                    {
                        if (_traceClient)
                            LogOCPP.Debug("ProcessMessageFromServer ClientDataProcess returned " + result);
                        return result;
                    }
                }
            }
            catch (Exception exc)
            {
                LogOCPP.DebugExc("ProcessMessageFromServer", exc);
            }
            return null;
        }
        /// <summary>
        /// Dequeues one entry from the client's ServerQueue and serializes it. If serialization
        /// yields null, the entry has still been removed and null is returned.
        /// </summary>
        internal string Send2ServerFromQueue()
        {
            if (ChargePoint is IOCPP_ChargingPointClient cs
             && cs.ServerQueue.TryDequeue(out var payloadEntry))
            {
                var textMessage = JSON2String(payloadEntry, "Send2ServerFromQueue");
                if (textMessage != null)
                {
                    if (ChargePoint.Trace)
                        LogOCPP.Debug($"{ChargePoint.ChargePointID} Send2ServerFromQueue OK");
                    return textMessage;
                }
            }
            return null;
        }
        /// <summary>
        /// Server-side counterpart that takes from ClientQueue; SendLoop drains it with repeated
        /// calls.
        /// </summary>
        internal string Send2ClientFromQueue()
        {
            if (ChargePoint is IOCPP_ChargingPointServer cs
             && cs.ClientQueue.TryDequeue(out var payloadEntry))
            {
                var textMessage = JSON2String(payloadEntry, "Send2ClientFromQueue");
                if (textMessage != null)
                {
                    if (ChargePoint.Trace)
                        LogOCPP.Debug($"{ChargePoint.ChargePointID} Send2ClientFromQueue OK");
                    return textMessage;
                }
            }
            return null;
        }
        

        /// <summary>
        /// Both callers pass isTextFrame true. The out flags start as forward, no next request and
        /// no response. If ProcessTextMessage throws, the error is logged and the original text is
        /// returned. Non-text frames are only logged and are also returned unchanged.
        /// </summary>
        private string ClientDataProcess(string decoded, bool isTextFrame, out bool sendForward, out bool nextRequest, out bool isResponse)
        {
            sendForward = true;
            nextRequest = false;
            isResponse = false;
            if (isTextFrame)
            {
                try
                {
                    if (ChargePoint.Trace || _traceClient)
                        LogOCPP.Debug($"{ChargePoint.ChargePointID} ClientDataProcess {decoded}");

                    var resullt = ChargePoint.ProcessTextMessage(decoded, true, out sendForward, out nextRequest, out isResponse);
                    return resullt;
                }
                catch (Exception exc)
                {
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ClientDataProcess ERROR: {exc.Message}");
                }
            }
            else
            {
                if (ChargePoint.Trace || _traceClient)
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ClientDataProcess SKIPPED {decoded.Length} bytes");
            }
            return decoded;
        }

        /// <summary>
        /// Mirror of ClientDataProcess that passes false to ProcessTextMessage and uses server
        /// tracing.
        /// </summary>
        private string ServerDataProcess(string decoded, bool isTextFrame, out bool sendforward, out bool nextRequest, out bool isResponse)
        {
            sendforward = true;
            nextRequest = false;
            isResponse = false;
            if (isTextFrame)
            {
                try
                {
                    if (ChargePoint.Trace || _traceServer)
                        LogOCPP.Debug($"{ChargePoint.ChargePointID} ServerDataProcess {decoded}");

                    var ret = ChargePoint.ProcessTextMessage(decoded, false, out sendforward, out nextRequest, out isResponse);
                    return ret;
                }
                catch (Exception exc)
                {
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ServerDataProcess ERROR: {exc.Message}");
                }
            }
            else
            {
                if (ChargePoint.Trace || _traceServer)
                    LogOCPP.Debug($"{ChargePoint.ChargePointID} ServerDataProcess SKIPPED {decoded.Length} bytes");
            }
            return decoded;
        }
    }
}
