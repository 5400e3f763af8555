using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// The charging point's side of the link to its central system: registers, sends heartbeats
    /// and keeps the requests of each connector until they are answered.
    /// </summary>
    public abstract class OCPP_ChargingPointClient : OCPP_ChargingPointBase, IOCPP_ChargingPointClient
    {
        /// <summary>
        /// Unanswered requests by connector (status, start), by transaction (stop) or by connector
        /// and time (meter values).
        /// </summary>
        protected readonly Dictionary<object, IRequest> _lastStatusRequests = new Dictionary<object, IRequest>();
        protected readonly Dictionary<object, IRequest> _lastStartTransRequests = new Dictionary<object, IRequest>();
        protected readonly Dictionary<object, IRequest> _lastStopTransRequests = new Dictionary<object, IRequest>();
        protected readonly Dictionary<object, IRequest> _lastMeterRequests = new Dictionary<object, IRequest>();

        /// <summary>
        /// Holds the requests sent since the last accepted registration. Its lock also guards the
        /// four dictionaries above.
        /// </summary>
        private readonly HashSet<IRequest> _sentRequests = new HashSet<IRequest>();
        /// <summary>
        /// MinValue makes the first interval check due at once, so the first boot and the first
        /// heartbeat need no wait.
        /// </summary>
        private DateTime _lastHeartbeat = DateTime.MinValue;
        private DateTime _lastBootNotification = DateTime.MinValue;

        protected OCPP_ChargingPointClient(OCPP_Manager manager, string serverHostPath, string chargePointID) : base(manager, serverHostPath, chargePointID)
        {
            // The Use* values start as the constructor arguments and can be changed later.
            UseServerHostPath = serverHostPath;
            UseChargePointID = chargePointID;
        }

        public string Vendor { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool ReconnectRequest { get; set; }

        /// <summary>
        /// The central system's address and the id this charging point uses there; the
        /// configuration can change both.
        /// </summary>
        public string UseServerHostPath { get; set; }
        public string UseChargePointID { get; set; }
        /// <summary>
        /// A slash is added only when the path lacks one. For example, "a/b" and "cp1" give
        /// "a/b/cp1", and "a/b/" gives the same. A null UseServerHostPath throws here.
        /// </summary>
        public string UseServerHostPathID { get { return UseServerHostPath.EndsWith("/") ? UseServerHostPath + UseChargePointID : UseServerHostPath + "/" + UseChargePointID; } }

        public override string GetListenerKey()
        {
            // Uses the base's ServerHostPathID, not the UseServerHostPathID built below.
            return ServerHostPathID;
        }

        protected override bool GetSendForward(bool onServer)
        {
            // The charging point never forwards, so every command from the central system gets a
            // local answer.
            return false;
        }

        public virtual void SendBootNotification()
        {
            // The time is stamped before sending, so the retry period counts from the attempt, not
            // from any reply.
            _lastBootNotification = DateTime.UtcNow;
            // A null Model is sent as an empty string. The other fields go as they are.
            SendToServer(new BootNotificationRequest(Vendor, Model ?? string.Empty, FirmwareVersion, SerialNumber));
        }

        public void SendHeartbeat()
        {
            _lastHeartbeat = DateTime.UtcNow;
            // Counts heartbeats sent without a reply. A heartbeat reply or an accepted boot resets
            // it.
            OpenHeartBeats++;
            SendToServer(new HeartbeatRequest());
        }

        /// <summary>
        /// Called once a second: repeats the registration until it is accepted, then sends the
        /// heartbeat and the requests kept while the central system was not reachable.
        /// </summary>
        public virtual void TrySendEverySecond()
        {
            DateTime now = DateTime.UtcNow;
            if (!ServerIsConnectedAndRegistered)
            {
                // While connected but not registered, the boot is repeated once per
                // HeartbeatInterval seconds, counted from the last attempt.
                if (ServerState == ConnectionStates.Connected && (now - _lastBootNotification).TotalSeconds >= HeartbeatInterval)
                    SendBootNotification();
                // Heartbeats and kept requests wait until the registration is accepted.
                return;
            }
            if ((now - _lastHeartbeat).TotalSeconds >= HeartbeatInterval)
                SendHeartbeat();
            // Meter values are not resent here. Only status, start and stop requests are, in that
            // order, and each only once per registration.
            SendPendingRequests(_lastStatusRequests, false);
            SendPendingRequests(_lastStartTransRequests, false);
            SendPendingRequests(_lastStopTransRequests, false);
        }

        /// <summary>
        /// Keeps the request until it is answered and sends it at once when registered.
        /// </summary>
        protected void SendAndSaveRequest(object key, IRequest request, Dictionary<object, IRequest> requests)
        {
            // The lock on _sentRequests also guards all four dictionaries. Storing under an
            // existing key replaces the older unanswered request, so only the newest one per key
            // is kept and sent.
            lock (_sentRequests)
                requests[key] = request;
            // Nothing is sent while not registered. The request then waits for TrySendEverySecond.
            SendPendingRequests(requests, false);
        }

        /// <summary>
        /// The request is kept but not sent. The key is (connectorId, timestamp), so a second
        /// request for the same connector and time replaces the first.
        /// </summary>
        protected void SaveRequest(int connectorId, IRequest request, DateTime timestamp, Dictionary<object, IRequest> requests)
        {
            lock (_sentRequests)
                requests[(connectorId, timestamp)] = request;
        }

        protected bool RemoveRequest(object key, Dictionary<object, IRequest> requests)
        {
            lock (_sentRequests)
            {
                // The answered request also leaves the sent set.
                if (requests.TryGetValue(key, out IRequest request))
                    _sentRequests.Remove(request);
                // Returns false when nothing was kept under this key.
                return requests.Remove(key);
            }
        }

        protected bool RemoveRequest(int connectorId, DateTime timestamp, Dictionary<object, IRequest> requests)
        {
            // This must use the same connectorId and timestamp that SaveRequest was given, or
            // nothing is found.
            return RemoveRequest((connectorId, timestamp), requests);
        }

        /// <summary>
        /// Sends the kept requests that were not sent since the last registration, or all of them.
        /// </summary>
        protected void SendPendingRequests(Dictionary<object, IRequest> requests, bool all)
        {
            // While not registered, nothing is sent or marked as sent.
            if (!ServerIsConnectedAndRegistered)
                return;
            lock (_sentRequests)
            {
                // Requests go oldest first. SendToServer runs inside the lock, so other changes to
                // the kept requests wait until sending ends.
                foreach (IRequest request in requests.Values.OrderBy(r => r.RequestTimestamp))
                {
                    // Without all, HashSet.Add returns false for a request already sent since the
                    // last accepted registration, so each kept request goes out once per
                    // registration. With all set, every kept request is sent again.
                    if (all || _sentRequests.Add(request))
                    {
                        // When all is set, the || skips the Add above, so this line is what marks
                        // the request as sent. Otherwise the request is already in the set and
                        // this changes nothing.
                        _sentRequests.Add(request);
                        SendToServer(request);
                    }
                }
            }
        }

        /// <summary>
        /// Drops kept requests older than one hour.
        /// </summary>
        protected void RemoveOldRequests(Dictionary<object, IRequest> requests)
        {
            // For example, at 12:30 UTC every request stamped before 11:30 is dropped.
            DateTime limit = DateTime.UtcNow.AddHours(-1);
            lock (_sentRequests)
            {
                // ToArray copies the matches first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (var old in requests.Where(r => r.Value.RequestTimestamp < limit).ToArray())
                {
                    requests.Remove(old.Key);
                    // The request is also dropped from the sent set, so the set does not hold on
                    // to discarded requests.
                    _sentRequests.Remove(old.Value);
                }
            }
        }

        /// <summary>
        /// Handles commands from the central system. Actions with a ProcessOnClient handler can be
        /// changed in a subclass. Firmware update, reservations, data transfer, local list and
        /// charging profile queries get the fixed answers below.
        /// </summary>
        protected override void ProcessRequestsOnClient(ref bool sendForward, string prefix, string requestID, string action, JObject requestData, ref IResponse response, ref IRequest request)
        {
            switch (action)
            {
                case Actions.ChangeAvailability:
                    if (ChangeAvailabilityRequest.TryParse(requestData, out ChangeAvailabilityRequest r0)) { request = r0; response = ProcessOnClient(r0, ref sendForward); }
                    break;
                case Actions.ChangeConfiguration:
                    if (ChangeConfigurationRequest.TryParse(requestData, out ChangeConfigurationRequest r1)) { request = r1; response = ProcessOnClient(r1, ref sendForward); }
                    break;
                case Actions.ClearCache:
                    if (ClearCacheRequest.TryParse(requestData, out ClearCacheRequest r2)) { request = r2; response = ProcessOnClient(r2, ref sendForward); }
                    break;
                case Actions.GetDiagnostics:
                    if (GetDiagnosticsRequest.TryParse(requestData, out GetDiagnosticsRequest r3)) { request = r3; response = ProcessOnClient(r3, ref sendForward); }
                    break;
                case Actions.RemoteStartTransaction:
                    if (RemoteStartTransactionRequest.TryParse(requestData, out RemoteStartTransactionRequest r4)) { request = r4; response = ProcessOnClient(r4, ref sendForward); }
                    break;
                case Actions.RemoteStopTransaction:
                    if (RemoteStopTransactionRequest.TryParse(requestData, out RemoteStopTransactionRequest r5)) { request = r5; response = ProcessOnClient(r5, ref sendForward); }
                    break;
                case Actions.Reset:
                    if (ResetRequest.TryParse(requestData, out ResetRequest r6)) { request = r6; response = ProcessOnClient(r6, ref sendForward); }
                    break;
                case Actions.UnlockConnector:
                    if (UnlockConnectorRequest.TryParse(requestData, out UnlockConnectorRequest r7)) { request = r7; response = ProcessOnClient(r7, ref sendForward); }
                    break;
                case Actions.UpdateFirmware:
                    // These fixed answers have no hook. Changing them requires overriding this
                    // whole method.
                    if (UpdateFirmwareRequest.TryParse(requestData, out UpdateFirmwareRequest r8)) { request = r8; response = new UpdateFirmwareResponse(r8); }
                    break;
                case Actions.ReserveNow:
                    if (ReserveNowRequest.TryParse(requestData, out ReserveNowRequest r9)) { request = r9; response = new ReserveNowResponse(r9, ReservationStatus.Rejected); }
                    break;
                case Actions.CancelReservation:
                    if (CancelReservationRequest.TryParse(requestData, out CancelReservationRequest r10)) { request = r10; response = new CancelReservationResponse(r10, CancelReservationStatus.Rejected); }
                    break;
                case Actions.DataTransfer:
                    if (DataTransferRequest.TryParse(requestData, out DataTransferRequest r11)) { request = r11; response = new DataTransferResponse(r11, DataTransferStatus.UnknownVendorId); }
                    break;
                case Actions.GetConfiguration:
                    if (GetConfigurationRequest.TryParse(requestData, out GetConfigurationRequest r12)) { request = r12; response = ProcessOnClient(r12, ref sendForward); }
                    break;
                case Actions.GetLocalListVersion:
                    if (GetLocalListVersionRequest.TryParse(requestData, out GetLocalListVersionRequest r13)) { request = r13; response = GetLocalListVersionResponse.Failed(r13); }
                    break;
                case Actions.SendLocalList:
                    if (SendLocalListRequest.TryParse(requestData, out SendLocalListRequest r14)) { request = r14; response = SendLocalListResponse.Failed(r14); }
                    break;
                case Actions.TriggerMessage:
                    if (TriggerMessageRequest.TryParse(requestData, out TriggerMessageRequest r15)) { request = r15; response = ProcessOnClient(r15, ref sendForward); }
                    break;
                case Actions.GetCompositeSchedule:
                    if (GetCompositeScheduleRequest.TryParse(requestData, out GetCompositeScheduleRequest r16)) { request = r16; response = GetCompositeScheduleResponse.Failed(r16); }
                    break;
                case Actions.ClearChargingProfile:
                    if (ClearChargingProfileRequest.TryParse(requestData, out ClearChargingProfileRequest r17)) { request = r17; response = ClearChargingProfileResponse.Failed(r17); }
                    break;
                case Actions.SetChargingProfile:
                    if (SetChargingProfileRequest.TryParse(requestData, out SetChargingProfileRequest r18)) { request = r18; response = ProcessOnClient(r18, ref sendForward); }
                    break;
                default:
                    LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData);
                    // Returning here skips the parse log below. request and response stay as they
                    // were passed in.
                    return;
            }
            // request keeps the caller's value when TryParse fails, so this log appears only if
            // the caller passed null in.
            if (request == null)
                LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " " + requestData);
        }

        /// <summary>
        /// The default answers reject or fail. A subclass overrides a handler to act on the
        /// command.
        /// </summary>
        protected virtual ChangeAvailabilityResponse ProcessOnClient(ChangeAvailabilityRequest request, ref bool sendForward) { return new ChangeAvailabilityResponse(request, AvailabilityStatus.Rejected); }
        protected virtual ChangeConfigurationResponse ProcessOnClient(ChangeConfigurationRequest request, ref bool sendForward) { return new ChangeConfigurationResponse(request, ConfigurationStatus.Rejected); }
        protected virtual ClearCacheResponse ProcessOnClient(ClearCacheRequest request, ref bool sendForward) { return new ClearCacheResponse(request, ClearCacheStatus.Rejected); }
        protected virtual GetDiagnosticsResponse ProcessOnClient(GetDiagnosticsRequest request, ref bool sendForward) { return new GetDiagnosticsResponse(request); }
        protected virtual RemoteStartTransactionResponse ProcessOnClient(RemoteStartTransactionRequest request, ref bool sendForward) { return new RemoteStartTransactionResponse(request, RemoteStartStopStatus.Rejected); }
        protected virtual RemoteStopTransactionResponse ProcessOnClient(RemoteStopTransactionRequest request, ref bool sendForward) { return new RemoteStopTransactionResponse(request, RemoteStartStopStatus.Rejected); }
        protected virtual ResetResponse ProcessOnClient(ResetRequest request, ref bool sendForward) { return new ResetResponse(request, ResetStatus.Rejected); }
        protected virtual UnlockConnectorResponse ProcessOnClient(UnlockConnectorRequest request, ref bool sendForward) { return new UnlockConnectorResponse(request, UnlockStatus.NotSupported); }
        protected virtual GetConfigurationResponse ProcessOnClient(GetConfigurationRequest request, ref bool sendForward) { return GetConfigurationResponse.Failed(request); }
        protected virtual TriggerMessageResponse ProcessOnClient(TriggerMessageRequest request, ref bool sendForward) { return TriggerMessageResponse.Failed(request); }
        protected virtual SetChargingProfileResponse ProcessOnClient(SetChargingProfileRequest request, ref bool sendForward) { return SetChargingProfileResponse.Failed(request); }

        /// <summary>
        /// The request is cast to the type that matches the action, so a request of another type
        /// throws InvalidCastException. parsed stays true for unknown actions, so they get only the
        /// default log.
        /// </summary>
        protected override bool ProcessResultsOnClient(bool sendForward, string prefix, string requestID, JObject requestData, IRequest request, string action)
        {
            bool parsed = true;
            switch (action)
            {
                case Actions.Heartbeat:
                    if (parsed = HeartbeatResponse.TryParse((HeartbeatRequest)request, requestData, out HeartbeatResponse r0)) ProcessOnClient(r0, ref sendForward);
                    break;
                case Actions.BootNotification:
                    if (parsed = BootNotificationResponse.TryParse((BootNotificationRequest)request, requestData, out BootNotificationResponse r1)) ProcessOnClient(r1, ref sendForward);
                    break;
                case Actions.Authorize:
                    if (parsed = AuthorizeResponse.TryParse((AuthorizeRequest)request, requestData, out AuthorizeResponse r2)) ProcessOnClient(r2, ref sendForward);
                    break;
                case Actions.StartTransaction:
                    if (parsed = StartTransactionResponse.TryParse((StartTransactionRequest)request, requestData, out StartTransactionResponse r3)) ProcessOnClient(r3, ref sendForward);
                    break;
                case Actions.StopTransaction:
                    if (parsed = StopTransactionResponse.TryParse((StopTransactionRequest)request, requestData, out StopTransactionResponse r4)) ProcessOnClient(r4, ref sendForward);
                    break;
                case Actions.MeterValues:
                    // MeterValues and StatusNotification replies are built from the request alone.
                    // The reply payload is not read.
                    if (parsed = MeterValuesResponse.TryParse((MeterValuesRequest)request, out MeterValuesResponse r5)) ProcessOnClient(r5, ref sendForward);
                    break;
                case Actions.StatusNotification:
                    if (parsed = StatusNotificationResponse.TryParse((StatusNotificationRequest)request, out StatusNotificationResponse r6)) ProcessOnClient(r6, ref sendForward);
                    break;
                default:
                    LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData);
                    break;
            }
            if (!parsed)
                LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " " + requestData);
            // The returned value includes any change a handler made through ref.
            return sendForward;
        }

        protected virtual void ProcessOnClient(HeartbeatResponse response, ref bool sendForward)
        {
            // Any heartbeat reply clears the count of open heartbeats.
            OpenHeartBeats = 0;
        }

        /// <summary>
        /// An accepted registration takes the central system's heartbeat interval, and the kept
        /// requests are sent again.
        /// </summary>
        protected virtual void ProcessOnClient(BootNotificationResponse response, ref bool sendForward)
        {
            _registrationAccepted = response.Status == RegistrationStatus.Accepted;
            // A zero or negative interval keeps the current one. The interval is taken even from a
            // Pending or Rejected reply, and it also sets the wait before the next boot attempt.
            // For example, 120 gives one attempt every 120 s.
            if (response.Interval > 0)
                HeartbeatInterval = response.Interval;
            if (_registrationAccepted)
            {
                // Emptying the sent set makes every kept request eligible again, so the next
                // SendPendingRequests call resends all of them after the new registration.
                _sentRequests.Clear();
                // The heartbeat timer restarts, so the first heartbeat follows one interval after
                // registration.
                _lastHeartbeat = DateTime.UtcNow;
                OpenHeartBeats = 0;
            }
        }

        protected virtual void ProcessOnClient(AuthorizeResponse response, ref bool sendForward) { }
        protected virtual void ProcessOnClient(StartTransactionResponse response, ref bool sendForward) { }
        protected virtual void ProcessOnClient(StopTransactionResponse response, ref bool sendForward) { }
        protected virtual void ProcessOnClient(MeterValuesResponse response, ref bool sendForward) { }
        protected virtual void ProcessOnClient(StatusNotificationResponse response, ref bool sendForward) { }
    }
}
