using System;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// The central system's side of a charging point: answers the charging point's requests and
    /// sends the central system's requests to it.
    /// </summary>
    public abstract class OCPP_ChargingPointServer : OCPP_ChargingPointBase, IOCPP_ChargingPointServer
    {
        protected OCPP_ChargingPointServer(OCPP_Manager manager, string serverHostPath, string chargePointID) : base(manager, serverHostPath, chargePointID)
        {
        }

        /// <summary>
        /// The last transaction id given out.
        /// </summary>
        protected ulong TransactionId { get; set; }

        public override string GetListenerKey()
        {
            return ServerHostPath;
        }

        /// <summary>
        /// Requests handled here are never forwarded.
        /// </summary>
        protected override bool GetSendForward(bool onServer)
        {
            return false;
        }

        public abstract void StartCharging(int connectorId, string remoteStartIdTag);
        public abstract void StopCharging(int connectorId);
        public abstract void SendResetToClient(bool hard);
        public abstract void SendGetConfigurationToClient();

        protected virtual void DoHeartbeatNotification() { }
        protected virtual void DoStatusNotification(Connector_Id connectorId, ChargePointStatus status) { }
        /// <summary>
        /// Subclasses must override this to accept any data transfer; by default every vendor is
        /// unknown.
        /// </summary>
        protected virtual DataTransferStatus DoDataTransfer(DataTransferRequest request) { return DataTransferStatus.UnknownVendorId; }
        protected virtual void DoProcessMeterValues(MeterValuesRequest request) { }
        protected virtual void DoStartTransaction(StartTransactionResponse response, OCPP_ConnectorBase connector) { }
        protected virtual void DoStopTransaction(StopTransactionResponse response) { }
        protected virtual void DoReset(ResetResponse response) { }

        protected override void ProcessRequestsOnServer(ref bool sendForward, string prefix, string requestID, string action, JObject requestData, ref IResponse response, ref IRequest request)
        {
            switch (action)
            {
                case Actions.BootNotification:
                    if (BootNotificationRequest.TryParse(requestData, out BootNotificationRequest r0)) { request = r0; response = ProcessOnServer(r0, ref sendForward); }
                    break;
                case Actions.Heartbeat:
                    if (HeartbeatRequest.TryParse(requestData, out HeartbeatRequest r1)) { request = r1; response = ProcessOnServer(r1, ref sendForward); }
                    break;
                case Actions.StatusNotification:
                    if (StatusNotificationRequest.TryParse(requestData, out StatusNotificationRequest r2)) { request = r2; response = ProcessOnServer(r2, ref sendForward); }
                    break;
                case Actions.DataTransfer:
                    if (DataTransferRequest.TryParse(requestData, out DataTransferRequest r3)) { request = r3; response = ProcessOnServer(r3, ref sendForward); }
                    break;
                case Actions.Authorize:
                    if (AuthorizeRequest.TryParse(requestData, out AuthorizeRequest r4)) { request = r4; response = ProcessOnServer(r4, ref sendForward); }
                    break;
                case Actions.StartTransaction:
                    if (StartTransactionRequest.TryParse(requestData, out StartTransactionRequest r5)) { request = r5; response = ProcessOnServer(r5, ref sendForward); }
                    break;
                case Actions.MeterValues:
                    if (MeterValuesRequest.TryParse(requestData, out MeterValuesRequest r6)) { request = r6; response = ProcessOnServer(r6, ref sendForward); }
                    break;
                case Actions.StopTransaction:
                    if (StopTransactionRequest.TryParse(requestData, out StopTransactionRequest r7)) { request = r7; response = ProcessOnServer(r7, ref sendForward); }
                    break;
                case Actions.DiagnosticsStatusNotification:
                    // Diagnostics and firmware status reports are answered directly, with no hook
                    // for subclasses.
                    if (DiagnosticsStatusNotificationRequest.TryParse(requestData, out DiagnosticsStatusNotificationRequest r8)) { request = r8; response = new DiagnosticsStatusNotificationResponse(r8); }
                    break;
                case Actions.FirmwareStatusNotification:
                    if (FirmwareStatusNotificationRequest.TryParse(requestData, out FirmwareStatusNotificationRequest r9)) { request = r9; response = new FirmwareStatusNotificationResponse(r9); }
                    break;
                default:
                    // Unknown actions return early, leaving request and response untouched and
                    // skipping the parse-failure log.
                    LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData);
                    return;
            }
            // Relies on the caller passing request as null, so null here means the payload did not
            // parse; response is then left as it was.
            if (request == null)
                LogOCPP.Debug(prefix + " CANNOT PARSE: " + action + " " + requestData);
        }

        protected override bool ProcessResultsOnServer(bool sendForward, string prefix, string requestID, JObject requestData, IRequest request, string action)
        {
            // The cast is only evaluated for Reset results and assumes the stored request is the
            // ResetRequest that was sent. Trace logging covers every other result and a Reset
            // whose answer fails to parse.
            if (action == Actions.Reset && ResetResponse.TryParse((ResetRequest)request, requestData, out ResetResponse reset))
                DoReset(reset);
            else if (Trace)
                LogOCPP.Debug(prefix + " " + action + " " + requestID + " " + requestData);
            // The flag comes back as given; this method never changes it.
            return sendForward;
        }

        protected virtual BootNotificationResponse ProcessOnServer(BootNotificationRequest request, ref bool sendForward)
        {
            // Every charging point is accepted at boot, with the current UTC time and this point's
            // heartbeat interval.
            return new BootNotificationResponse(request, RegistrationStatus.Accepted, DateTime.UtcNow, HeartbeatInterval);
        }

        protected virtual HeartbeatResponse ProcessOnServer(HeartbeatRequest request, ref bool sendForward)
        {
            DoHeartbeatNotification();
            return new HeartbeatResponse(request, DateTime.UtcNow);
        }

        protected virtual StatusNotificationResponse ProcessOnServer(StatusNotificationRequest request, ref bool sendForward)
        {
            DoStatusNotification(request.ConnectorId, request.Status);
            return new StatusNotificationResponse(request);
        }

        protected virtual DataTransferResponse ProcessOnServer(DataTransferRequest request, ref bool sendForward)
        {
            return new DataTransferResponse(request, DoDataTransfer(request));
        }

        /// <summary>
        /// An id tag is accepted when one of the charging point's connectors accepts it.
        /// </summary>
        protected virtual AuthorizeResponse ProcessOnServer(AuthorizeRequest request, ref bool sendForward)
        {
            return new AuthorizeResponse(request, AuthorizeIdTag(request.IdTag));
        }

        private IdTagInfo AuthorizeIdTag(IdToken idTag)
        {
            IdTagInfo info = new IdTagInfo(AuthorizationStatus.Invalid);
            // The loop runs over a copy, so connectors added or removed during authorization do
            // not disturb it.
            foreach (OCPP_ConnectorBase connector in OCPP_Connectors.ToArray())
            {
                if (connector is OCPP_ConnectorServer server)
                {
                    // Each server connector's answer overwrites the previous one, so with no
                    // acceptance the last answer wins. With no server connectors the result stays
                    // Invalid.
                    info = server.AuthorizeChargePointToken(this, idTag, false);
                    if (info.Status == AuthorizationStatus.Accepted)
                        break;
                }
            }
            return info;
        }

        /// <summary>
        /// The connector of the transaction checks the id tag; every start gets a new transaction id.
        /// </summary>
        protected virtual StartTransactionResponse ProcessOnServer(StartTransactionRequest request, ref bool sendForward)
        {
            OCPP_ConnectorBase connector = OCPP_Connectors.Find(c => c.ID == request.ConnectorId);
            // Invalid when no connector has this ID or the match is not an OCPP_ConnectorServer.
            IdTagInfo info = (connector as OCPP_ConnectorServer)?.AuthorizeChargePointToken(this, request.IdTag, true) ?? new IdTagInfo(AuthorizationStatus.Invalid);
            // Pre-increment means the first id handed out is 1 and 0 is never used. An id is taken
            // even when the tag is rejected or no connector matches.
            StartTransactionResponse response = new StartTransactionResponse(request, new Transaction_Id(++TransactionId), info);
            // The connector passed here may be null when no connector has the request's ID.
            DoStartTransaction(response, connector);
            return response;
        }

        protected virtual MeterValuesResponse ProcessOnServer(MeterValuesRequest request, ref bool sendForward)
        {
            // The hook sees the request before the connectors with the matching ID do. The answer
            // is OK either way, even when no connector matches.
            DoProcessMeterValues(request);
            foreach (OCPP_ConnectorBase connector in OCPP_Connectors.ToArray())
            {
                if (connector is OCPP_ConnectorServer server && connector.ID == request.ConnectorId)
                    server.HandleMeterValues(this, request.MeterValues);
            }
            return new MeterValuesResponse(request, Result.OK());
        }

        /// <summary>
        /// The id tag of a stop, when it has one, is checked as an Authorize is.
        /// </summary>
        protected virtual StopTransactionResponse ProcessOnServer(StopTransactionRequest request, ref bool sendForward)
        {
            // Without an id tag, the response carries no IdTagInfo (null).
            StopTransactionResponse response = new StopTransactionResponse(request, request.IdTag.HasValue ? AuthorizeIdTag(request.IdTag.Value) : null);
            DoStopTransaction(response);
            return response;
        }
    }
}
