/*
 * Handles both sides of an OCPP 1.6 link. The server-side overrides answer requests that arrive
 * from a charge point, and the client-side methods handle requests and responses on the connection
 * this object keeps as a client. Every handler takes a sendForward flag; when it is set, the
 * handler returns null instead of building a local reply, while some server-side notifications
 * still run their hooks first. GetSendForward derives the flag from connection state. Incoming
 * client-side requests and responses are parsed by action name and dispatched to virtual
 * ProcessOnClient overloads, whose defaults reject, fail or do nothing, so subclasses supply real
 * behaviour by overriding them and the two empty send hooks.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16
{
    #region OCPP_ChargingPointProxy
    public abstract class OCPP_ChargingPointProxy : OCPP_ChargingPointServer, IOCPP_ChargingPointClient
    {
        /// <summary>
        /// Identity strings exposed through the properties below; this class only stores and
        /// returns them.
        /// </summary>
        private string _Vendor, _Model, _FirmwareVersion, _SerialNumber;
        private string _Username;
        private string _Password;
        /// <summary>
        /// Plain flag behind ReconnectRequest; no method in this class reads or sets it.
        /// </summary>
        private bool _ReconnectRequest;
        /// <summary>
        /// Client-side target; the constructor does not set either field, so both stay null until
        /// assigned and UseServerHostPathID depends on both.
        /// </summary>
        private string _UseServerHostPath, _UseChargePointID;

        /// <summary>
        /// Passes manager, host path and charge point ID to the base unchanged; UseServerHostPath
        /// and UseChargePointID are separate and are not filled from these arguments.
        /// </summary>
        public OCPP_ChargingPointProxy(OCPP_Manager manager, string serverHostPath, string chargePointID) : base(manager, serverHostPath, chargePointID)
        {
        }

        public string Vendor { get { return _Vendor;  } set { _Vendor = value; } }
        public string Model { get { return _Model;  } set { _Model = value; } }
        public string FirmwareVersion { get { return _FirmwareVersion; } set { _FirmwareVersion = value; } }
        public string SerialNumber { get { return _SerialNumber; } set { _SerialNumber = value; } }

        public string Username { get { return _Username;  } set { _Username = value; } }
        public string Password { get { return _Password;  } set { _Password = value; } }
        public bool ReconnectRequest { get { return _ReconnectRequest;  } set { _ReconnectRequest = value; } }
        /// <summary>
        /// Joins host path and ID with exactly one slash, e.g. path "a/b" and ID "X" give "a/b/X",
        /// and path "a/b/" gives "a/b/X" as well. UseServerHostPath must be set first, because
        /// EndsWith on a null string throws NullReferenceException.
        /// </summary>
        public string UseServerHostPathID { get { return UseServerHostPath.EndsWith("/") ? UseServerHostPath + UseChargePointID : UseServerHostPath + "/" + UseChargePointID; } }
        public string UseChargePointID { get { return _UseChargePointID; } set { _UseChargePointID = value; } }
        public string UseServerHostPath { get { return _UseServerHostPath; } set { _UseServerHostPath = value; } }

        /// <summary>
        /// Decides whether a message should be forwarded rather than answered locally; the server
        /// side needs ServerIsConnectedAndRegistered and the client side needs ClientState to be
        /// Connected.
        /// </summary>
        protected override bool GetSendForward(bool onServer)
        {
            if (onServer && ServerIsConnectedAndRegistered)
                return true;
            else if (!onServer && ClientState == ConnectionStates.Connected)
                return true;
            // Any other state, including a connected client when onServer is true, answers
            // locally.
            return false;
        }

        /// <summary>
        /// Empty virtual hook; nothing is sent unless a subclass overrides it.
        /// </summary>
        public virtual void SendBootNotification()
        {

        }

        /// <summary>
        /// Empty virtual hook with no body here; any periodic sending lives in an override.
        /// </summary>
        public virtual void TrySendEverySecond()
        {

        }

        #region REQUEST PROCESSED ON SERVER

        /// <summary>
        /// Pass-through pattern also used for Authorize, StartTransaction and StopTransaction: with
        /// sendForward set, the reply is null; otherwise the base builds the local response.
        /// </summary>
        protected override BootNotificationResponse ProcessOnServer(BootNotificationRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return base.ProcessOnServer(request, ref sendForward);
        }

        /// <summary>
        /// DoHeartbeatNotification runs before the forward check, so the hook fires whether or not
        /// the heartbeat is forwarded.
        /// </summary>
        protected override HeartbeatResponse ProcessOnServer(HeartbeatRequest request, ref bool sendForward)
        {
            if (this.Trace) LogOCPP.Debug("HEARTBEAT");
            DoHeartbeatNotification();
            if (sendForward)
                return null;
            return base.ProcessOnServer(request, ref sendForward);
        }

        /// <summary>
        /// A status notification is suppressed when all of these hold: Info is non-empty, starts
        /// with "1=", ends with ";V=2", and Status is Available. A suppressed one is only traced,
        /// while every other one reaches DoStatusNotification.
        /// </summary>
        protected override StatusNotificationResponse ProcessOnServer(StatusNotificationRequest request, ref bool sendForward)
        {
            // Hide EMH Bug
            if (!string.IsNullOrEmpty(request.Info) && request.Info.StartsWith("1=") && request.Info.EndsWith(";V=2") && request.Status == ChargePointStatus.Available)
            {
                if (this.Trace) LogOCPP.Debug("EMH BUG");
            }
            else
            {
                DoStatusNotification(request.ConnectorId, request.Status);
            }
            // The forward check comes after the notification hook, so forwarding does not skip the
            // connector status update.
            if (sendForward)
                return null;
            // The local reply is built directly instead of through the base implementation, and it
            // is built even for suppressed notifications.
            return new StatusNotificationResponse(request);
        }

        protected override DataTransferResponse ProcessOnServer(DataTransferRequest request, ref bool sendForward)
        {
            // DoDataTransfer runs even when forwarding; its status is used only when a local reply
            // is built.
            DataTransferStatus status = DoDataTransfer(request);
            if (sendForward)
                return null;
            return new DataTransferResponse(request, status);
        }

        protected override AuthorizeResponse ProcessOnServer(AuthorizeRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return base.ProcessOnServer(request, ref sendForward);
        }

        protected override StartTransactionResponse ProcessOnServer(StartTransactionRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return base.ProcessOnServer(request, ref sendForward);
        }

        protected override MeterValuesResponse ProcessOnServer(MeterValuesRequest request, ref bool sendForward)
        {
            // Meter values reach DoProcessMeterValues regardless of forwarding.
            DoProcessMeterValues(request);
            if (sendForward)
                return null;
            // The local reply is always Result.OK(), whatever DoProcessMeterValues did.
            return new MeterValuesResponse(request, Result.OK());
        }

        protected override StopTransactionResponse ProcessOnServer(StopTransactionRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return base.ProcessOnServer(request, ref sendForward);
        }

        #endregion REQUEST PROCESSED ON SERVER

        #region REQUEST PROCESSED ON CLIENT

        /// <summary>
        /// Dispatches one incoming request by action name. On a successful parse, both ref
        /// parameters are set: request to the parsed object and response to the matching handler's
        /// result, which is null when sendForward is true. On a parse failure or an unknown action,
        /// only a debug line is written and request and response keep their incoming values.
        /// </summary>
        protected override void ProcessRequestsOnClient(ref bool sendForward, string prefix, string requestID, string action, JObject requestData, ref IResponse response, ref IRequest request)
        {
            switch (action)
            {
                case Actions.ChangeAvailability:
                    // Example: a ChangeAvailability payload that parses sets request to r0, and
                    // with sendForward false, response becomes a Rejected
                    // ChangeAvailabilityResponse from the default handler.
                    if (ChangeAvailabilityRequest.TryParse(requestData, out ChangeAvailabilityRequest r0))
                    {
                        request = r0;
                        response = ProcessOnClient(r0, ref sendForward);
                    }
                    else
                    {
                        // Logs the prefix and the action; nothing is assigned, so the caller sees
                        // the request and response it passed in.
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.ChangeConfiguration:
                    if (ChangeConfigurationRequest.TryParse(requestData, out ChangeConfigurationRequest r1))
                    {
                        request = r1;
                        response = ProcessOnClient(r1, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.ClearCache:
                    if (ClearCacheRequest.TryParse(requestData, out ClearCacheRequest r2))
                    {
                        request = r2;
                        response = ProcessOnClient(r2, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.GetDiagnostics:
                    if (GetDiagnosticsRequest.TryParse(requestData, out GetDiagnosticsRequest r3))
                    {
                        request = r3;
                        response = ProcessOnClient(r3, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.RemoteStartTransaction:
                    if (RemoteStartTransactionRequest.TryParse(requestData, out RemoteStartTransactionRequest r4))
                    {
                        request = r4;
                        response = ProcessOnClient(r4, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.RemoteStopTransaction:
                    if (RemoteStopTransactionRequest.TryParse(requestData, out RemoteStopTransactionRequest r5))
                    {
                        request = r5;
                        response = ProcessOnClient(r5, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.Reset:
                    if (ResetRequest.TryParse(requestData, out ResetRequest r6))
                    {
                        request = r6;
                        response = ProcessOnClient(r6, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.UnlockConnector:
                    if (UnlockConnectorRequest.TryParse(requestData, out UnlockConnectorRequest r7))
                    {
                        request = r7;
                        response = ProcessOnClient(r7, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.UpdateFirmware:
                    if (UpdateFirmwareRequest.TryParse(requestData, out UpdateFirmwareRequest r8))
                    {
                        request = r8;
                        response = ProcessOnClient(r8, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.ReserveNow:
                    if (ReserveNowRequest.TryParse(requestData, out ReserveNowRequest r9))
                    {
                        request = r9;
                        response = ProcessOnClient(r9, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.CancelReservation:
                    if (CancelReservationRequest.TryParse(requestData, out CancelReservationRequest r10))
                    {
                        request = r10;
                        response = ProcessOnClient(r10, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.DataTransfer:
                    if (DataTransferRequest.TryParse(requestData, out DataTransferRequest r11))
                    {
                        request = r11;
                        response = ProcessOnClient(r11, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.GetConfiguration:
                    if (GetConfigurationRequest.TryParse(requestData, out GetConfigurationRequest r12))
                    {
                        request = r12;
                        response = ProcessOnClient(r12, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.GetLocalListVersion:
                    if (GetLocalListVersionRequest.TryParse(requestData, out GetLocalListVersionRequest r13))
                    {
                        request = r13;
                        response = ProcessOnClient(r13, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.SendLocalList:
                    if (SendLocalListRequest.TryParse(requestData, out SendLocalListRequest r14))
                    {
                        request = r14;
                        response = ProcessOnClient(r14, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.TriggerMessage:
                    if (TriggerMessageRequest.TryParse(requestData, out TriggerMessageRequest r15))
                    {
                        request = r15;
                        response = ProcessOnClient(r15, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.GetCompositeSchedule:
                    if (GetCompositeScheduleRequest.TryParse(requestData, out GetCompositeScheduleRequest r16))
                    {
                        request = r16;
                        response = ProcessOnClient(r16, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.ClearChargingProfile:
                    if (ClearChargingProfileRequest.TryParse(requestData, out ClearChargingProfileRequest r17))
                    {
                        request = r17;
                        response = ProcessOnClient(r17, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                case Actions.SetChargingProfile:
                    if (SetChargingProfileRequest.TryParse(requestData, out SetChargingProfileRequest r18))
                    {
                        request = r18;
                        response = ProcessOnClient(r18, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.ChangeConfiguration + "");
                    }
                    break;
                // Unknown actions are logged with request ID and raw data and return early without
                // touching the ref parameters.
                default:
                    LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData + "");
                    return;
            }
        }

        /// <summary>
        /// The default client-side handlers all follow one rule: null while forwarding, otherwise a
        /// negative answer (Rejected, UnlockFailed or a Failed factory result) until a subclass
        /// overrides them.
        /// </summary>
        protected virtual UnlockConnectorResponse ProcessOnClient(UnlockConnectorRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new UnlockConnectorResponse(request, UnlockStatus.UnlockFailed);
        }

        /// <summary>
        /// UpdateFirmware and GetDiagnostics replies are built from the request alone, with no
        /// status argument.
        /// </summary>
        protected virtual UpdateFirmwareResponse ProcessOnClient(UpdateFirmwareRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new UpdateFirmwareResponse(request);
        }

        protected virtual ReserveNowResponse ProcessOnClient(ReserveNowRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new ReserveNowResponse(request, ReservationStatus.Rejected);
        }

        protected virtual CancelReservationResponse ProcessOnClient(CancelReservationRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new CancelReservationResponse(request, CancelReservationStatus.Rejected);
        }

        protected virtual DataTransferResponse ProcessOnClient(DataTransferRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new DataTransferResponse(request, DataTransferStatus.Rejected);
        }

        protected virtual GetConfigurationResponse ProcessOnClient(GetConfigurationRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            // GetConfiguration and the later local-list, trigger and charging-profile handlers use
            // static Failed factories instead of a status constructor.
            return GetConfigurationResponse.Failed(request);
        }

        protected virtual ChangeAvailabilityResponse ProcessOnClient(ChangeAvailabilityRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new ChangeAvailabilityResponse(request, AvailabilityStatus.Rejected);
        }

        protected virtual ChangeConfigurationResponse ProcessOnClient(ChangeConfigurationRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new ChangeConfigurationResponse(request, ConfigurationStatus.Rejected);
        }

        protected virtual ClearCacheResponse ProcessOnClient(ClearCacheRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new ClearCacheResponse(request, ClearCacheStatus.Rejected);
        }

        protected virtual GetDiagnosticsResponse ProcessOnClient(GetDiagnosticsRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new GetDiagnosticsResponse(request);
        }

        protected virtual RemoteStartTransactionResponse ProcessOnClient(RemoteStartTransactionRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new RemoteStartTransactionResponse(request, RemoteStartStopStatus.Rejected);
        }

        protected virtual RemoteStopTransactionResponse ProcessOnClient(RemoteStopTransactionRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return new RemoteStopTransactionResponse(request, RemoteStartStopStatus.Rejected);
        }

        protected virtual ResetResponse ProcessOnClient(ResetRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            // The reply starts as Rejected.
            ResetResponse response = new ResetResponse(request, ResetStatus.Rejected);
            // DoReset receives the response object before it is returned, so the returned object
            // is the one DoReset saw.
            DoReset(response);
            return response;
        }

        protected virtual GetLocalListVersionResponse ProcessOnClient(GetLocalListVersionRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return GetLocalListVersionResponse.Failed(request);
        }

        protected virtual SendLocalListResponse ProcessOnClient(SendLocalListRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return SendLocalListResponse.Failed(request);
        }

        protected virtual TriggerMessageResponse ProcessOnClient(TriggerMessageRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return TriggerMessageResponse.Failed(request);
        }

        protected virtual GetCompositeScheduleResponse ProcessOnClient(GetCompositeScheduleRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return GetCompositeScheduleResponse.Failed(request);
        }

        protected virtual ClearChargingProfileResponse ProcessOnClient(ClearChargingProfileRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return ClearChargingProfileResponse.Failed(request);
        }

        protected virtual SetChargingProfileResponse ProcessOnClient(SetChargingProfileRequest request, ref bool sendForward)
        {
            if (sendForward)
                return null;
            return SetChargingProfileResponse.Failed(request);
        }

        #endregion REQUEST PROCESSED ON CLIENT

        #region RESPONSE PROCESSED ON CLIENT

        /// <summary>
        /// Parses a response to a request this object sent, pairing it with that request.
        /// sendForward is passed by value here but by ref to each handler, so any change a handler
        /// makes is what this method returns; parse failures and unknown actions return it
        /// unchanged.
        /// </summary>
        protected override bool ProcessResultsOnClient(bool sendForward, string prefix, string requestID, JObject requestData, IRequest request, string action)
        {
            switch (action)
            {
                case Actions.Heartbeat:
                    // request must be of the type matching the action; the explicit cast throws
                    // InvalidCastException for any other request type.
                    if (HeartbeatResponse.TryParse((HeartbeatRequest)request, requestData, out HeartbeatResponse r0))
                    {
                        ProcessOnClient(r0, ref sendForward);
                    }
                    else
                    {
                        // Parse failures are only logged; the handler is not called, and the flag
                        // comes back unchanged.
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.BootNotification:
                    if (BootNotificationResponse.TryParse((BootNotificationRequest)request, requestData, out BootNotificationResponse r1))
                    {
                        ProcessOnClient(r1, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.Authorize:
                    if (AuthorizeResponse.TryParse((AuthorizeRequest)request, requestData, out AuthorizeResponse r2))
                    {
                        ProcessOnClient(r2, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.StartTransaction:
                    if (StartTransactionResponse.TryParse((StartTransactionRequest)request, requestData, out StartTransactionResponse r3))
                    {
                        ProcessOnClient(r3, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.StopTransaction:
                    if (StopTransactionResponse.TryParse((StopTransactionRequest)request, requestData, out StopTransactionResponse r4))
                    {
                        ProcessOnClient(r4, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.MeterValues:
                    // MeterValues and StatusNotification responses are parsed from the original
                    // request alone; requestData is not passed.
                    if (MeterValuesResponse.TryParse((MeterValuesRequest)request, out MeterValuesResponse r5))
                    {
                        ProcessOnClient(r5, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.StatusNotification:
                    // Same request-only parse as MeterValues; requestData is ignored.
                    if (StatusNotificationResponse.TryParse((StatusNotificationRequest)request, out StatusNotificationResponse r6))
                    {
                        ProcessOnClient(r6, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                case Actions.DataTransfer:
                    if (DataTransferResponse.TryParse((DataTransferRequest)request, requestData, out DataTransferResponse r7))
                    {
                        ProcessOnClient(r7, ref sendForward);
                    }
                    else
                    {
                        LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " FOR " + Actions.Heartbeat + "");
                    }
                    break;
                default:
                    LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData + "");
                    // Unknown actions leave the flag as it came in.
                    return sendForward;
            }
            return sendForward;
        }

        /// <summary>
        /// StopTransaction responses are always handed to DoStopTransaction; sendForward is not
        /// consulted.
        /// </summary>
        protected virtual void ProcessOnClient(StopTransactionResponse response, ref bool sendForward)
        {
            DoStopTransaction(response);
        }

        protected virtual void ProcessOnClient(BootNotificationResponse response, ref bool sendForward)
        {
            // Sets the base flag true only for Accepted; any other registration status clears it,
            // so a later non-accepted boot reply overrides an earlier acceptance.
            _registrationAccepted = response.Status == RegistrationStatus.Accepted;
        }

        /// <summary>
        /// Authorize, Heartbeat, MeterValues, StatusNotification and DataTransfer responses have
        /// empty default handlers; parsing them has no effect unless a subclass overrides these.
        /// </summary>
        protected virtual void ProcessOnClient(AuthorizeResponse response, ref bool sendForward)
        {

        }

        protected virtual void ProcessOnClient(HeartbeatResponse response, ref bool sendForward)
        {

        }

        protected virtual void ProcessOnClient(MeterValuesResponse response, ref bool sendForward)
        {

        }

        protected virtual void ProcessOnClient(StartTransactionResponse response, ref bool sendForward)
        {
            // Looks up the connector whose ID equals the ConnectorId of the original
            // StartTransaction request; the result is null when no connector matches.
            OCPP_ConnectorBase proxyConnector = OCPP_Connectors.Find(c => c.ID == response.Request.ConnectorId);
            // The authorization from the response is cached only when the match is an
            // OCPP_ConnectorServer; a null or other connector type skips it.
            if (proxyConnector is OCPP_ConnectorServer con)
                con.StoreAuthorization(response.Request.IdTag, response.IdTagInfo);
            // DoStartTransaction is called in every case, including with a null connector when no
            // ID matched.
            DoStartTransaction(response, proxyConnector);
        }

        protected virtual void ProcessOnClient(StatusNotificationResponse response, ref bool sendForward)
        {

        }

        protected virtual void ProcessOnClient(DataTransferResponse response, ref bool sendForward)
        {

        }

        #endregion RESPONSE PROCESSED ON CLIENT
    }
    #endregion OCPP_ChargingPointProxy
}
