/*
 * Keeps a per-connector charging history for one OCPP 1.6 charge point and updates it from the
 * messages the client sends back. Start, stop and reset commands are only sent out from here; the
 * history changes later, when the matching response reaches DoStartTransaction, DoStopTransaction
 * or DoReset. Meter values and status notifications also write into the same history. A history is
 * found either by connector number, which creates it on first use, or by transaction id, which may
 * find none. After each change, RefreshStatus or RefreshConnector copies the history onto the
 * connector objects through RestoreFromHistory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;
using static Velvodor.OCPP16.INTERN.LogOCPP;

namespace Velvodor.OCPP16.INTERN
{
    public class OCPP_ISERVER : OCPP_ChargingPointServer, IDisposable
    {
        /// <summary>
        /// History per connector number. Entries are added lazily by
        /// GetConnectorHistory(Connector_Id) and are not removed in this class. CloneSettings hands
        /// the same dictionary object over to a replacing instance.
        /// </summary>
        private Dictionary<int, ConnectorHistoryISERVER> _connectorHistory = new Dictionary<int, ConnectorHistoryISERVER>();
        private int? _MaxAllowedPowerLevel;

        public OCPP_ISERVER(OCPP_Manager manager, string serverHostPath, string chargePointID)
            : base(manager, serverHostPath, chargePointID)
        {
            Debug(chargePointID + " created: " + serverHostPath);
        }


        /// <summary>
        /// Besides this property, it is only copied across by CloneSettings.
        /// </summary>
        public int? MaxAllowedPowerLevel { get => _MaxAllowedPowerLevel; set => _MaxAllowedPowerLevel = value; }
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// If this connector has no history yet, a fresh one is created and stored before it is
        /// copied onto the connector.
        /// </summary>
        public override void RefreshConnector(OCPP_ConnectorBase connector)
        {

            Connector_Id connectorId = Connector_Id.Parse(connector.ConnectorID);
            var history = GetConnectorHistory(connectorId);
            RefreshConnector(connector, history);
        }

        /// <summary>
        /// Sends a remote start for the given connector and id tag; the connector state is only
        /// updated later, when the start transaction response arrives.
        /// </summary>
        private void SendRemoteStart(ConnectorHistoryISERVER connectorHistory, string idTag)
        {
            if (Trace)
                Debug("StartCharging ConnectorId #" + connectorHistory.ConnectorId.ToString() + " IdTag: " + idTag);

            IdToken token = IdToken.Parse(idTag);
            Connector_Id connectorId = Connector_Id.Parse(connectorHistory.ConnectorId);
            RemoteStartTransactionRequest message = new RemoteStartTransactionRequest(token, connectorId);
            SendToClient(message);
            return;
        }
        /// <summary>
        /// SendGetConfigurationToClient has an empty body in this class, so only the remote start
        /// request goes out.
        /// </summary>
        public override void StartCharging(int connectorId, string remoteStartIdTag)
        {
            SendGetConfigurationToClient();

            Connector_Id cId = Connector_Id.Parse(connectorId);
            ConnectorHistoryISERVER history = GetConnectorHistory(cId);
            SendRemoteStart(history, remoteStartIdTag);
        }

        /// <summary>
        /// A remote stop needs the transaction id recorded by DoStartTransaction, so it is only
        /// sent if a start was seen. The log line then names each missing piece.
        /// </summary>
        public override void StopCharging(int connectorId)
        {
            var cId = Connector_Id.Parse(connectorId);
            ConnectorHistoryISERVER history = GetConnectorHistory(cId);
            if (history.StartTimestamp.HasValue)
                if (!history.StartTransId.IsNullOrEmpty)
                {
                    // The request is still sent when a stop time is already recorded; the state is
                    // only noted in the log.
                    Debug("stop transaction: " + history.StartTransId.ToString() + (history.StopTimestamp.HasValue ? ", already finished" : ""));
                    Velvodor.OCPP16.Message.RemoteStopTransactionRequest message = new Velvodor.OCPP16.Message.RemoteStopTransactionRequest(history.StartTransId);
                    SendToClient(message);
                    return;
                }
            Debug("could not stop Charging" + (history.StartTimestamp.HasValue ? "" : ", start time missing") + (history.StartTransId.IsNullOrEmpty ? ", start trans id missing" : ""));
        }


        /// <summary>
        /// The cast throws InvalidCastException if the old charge point is not an OCPP_ISERVER. The
        /// history dictionary is taken by reference, so both instances then share it. RefreshStatus
        /// pushes the inherited histories onto this instance's connectors.
        /// </summary>
        public override void CloneSettings(IOCPP_ChargingPoint old)
        {
            OCPP_ISERVER chargingPoint = (OCPP_ISERVER)old;
            this._connectorHistory = chargingPoint._connectorHistory;
            this.TransactionId = chargingPoint.TransactionId;
            MaxAllowedPowerLevel = chargingPoint.MaxAllowedPowerLevel;
            Debug("OCPP_ISERVER: old " + old.ChargePointID + " new " + old.ListenerKey);
            this.RefreshStatus();
        }

        /// <summary>
        /// Only builds and sends the request. The histories are closed in DoReset, and only once
        /// the client accepts.
        /// </summary>
        public override void SendResetToClient(bool hard)
        {
            var pType = ResetTypes.Soft;
            if (hard)
                pType = ResetTypes.Hard;
            ResetRequest message = new ResetRequest(pType);
            SendToClient(message);
        }


        public override void SendGetConfigurationToClient()
        {
        }

        /// <summary>
        /// If the connector is not an OCPP_ConnectorISERVER, the cast throws. That exception, like
        /// any from RestoreFromHistory, is caught and logged, so a refresh loop over all connectors
        /// continues.
        /// </summary>
        private static void RefreshConnector(OCPP_ConnectorBase connector, ConnectorHistoryISERVER history)
        {
            try
            {
                ((OCPP_ConnectorISERVER)connector).RestoreFromHistory(history);
            }
            catch (Exception ex)
            {
                DebugExc("RefreshConnector", ex);
            }
        }

        /// <summary>
        /// The transaction id comes from the response, while the meter value, timestamp and id tag
        /// come from the original request. Stop fields are cleared so that a reused history no
        /// longer looks finished. MeterTimestamp is set to the start time so DoProcessMeterValues
        /// rejects readings older than the start. If the tag is not Accepted, only a log line is
        /// written.
        /// </summary>
        protected override void DoStartTransaction(StartTransactionResponse response, OCPP_ConnectorBase connector)
        {
            StartTransactionRequest request = response.Request;
            var _connectorHistory = GetConnectorHistory(request.ConnectorId);
            if (response.IdTagInfo.Status == AuthorizationStatus.Accepted)
            {
                _connectorHistory.StartTransId = response.TransactionId;
                _connectorHistory.StartMeter = request.MeterStart;
                _connectorHistory.StartTimestamp = request.StartTimestamp;
                _connectorHistory.MeterTimestamp = request.StartTimestamp;
                _connectorHistory.IdTag = request.IdTag.ToString();
                _connectorHistory.IsActive = true;
                _connectorHistory.CPStatus = ChargePointStatus.Charging;
                _connectorHistory.StopTimestamp = null;
                _connectorHistory.StopReason = null;
                // With a null connector only the history is updated; a later RefreshStatus copies
                // it over.
                if (connector != null)
                    RefreshConnector(connector, _connectorHistory);
            }
            else Debug("StartTransactionResponse IdTagInfo Status: " + response.IdTagInfo.Status.ToString());
        }

        /// <summary>
        /// The history is found by transaction id, not by connector. A stop for an unknown
        /// transaction changes nothing and is only logged.
        /// </summary>
        protected override void DoStopTransaction(StopTransactionResponse response)
        {
            var req = response.Request;
            ConnectorHistoryISERVER history = GetConnectorHistory(req.TransactionId);
            if (history != null)
            {
                history.StopMeter = req.MeterStop;
                history.StopTimestamp = req.Timestamp;
                history.StopReason = req.Reason;
                // Worked example: start at 10:00:00 and stop at 10:30:15 gives Seconds = 1815.
                // Without a start time, Seconds keeps its old value.
                if (history.StartTimestamp.HasValue)
                    history.Seconds = (int)(history.StopTimestamp.Value - history.StartTimestamp.Value).TotalSeconds;
                history.IsActive = false;
                // Only Charging moves to Finishing; any other status is left unchanged.
                if (history.CPStatus == ChargePointStatus.Charging)
                    history.CPStatus = ChargePointStatus.Finishing;
                OCPP_ConnectorBase connector = OCPP_Connectors.Find(x => (x as OCPP_ConnectorISERVER)?.ConnectorID == history.ConnectorId);
                if (connector != null)
                    RefreshConnector(connector, history);
            }
            else
                Debug("StopTransactionResponse Transaction not found: " + req.TransactionId.ToString());
        }

        /// <summary>
        /// Readings are applied in request order, and only if they are not older than the last
        /// accepted one. A single request may carry several readings.
        /// </summary>
        protected override void DoProcessMeterValues(MeterValuesRequest request)
        {
            var history = GetConnectorHistory(request.ConnectorId);
            uint newWatts = 0, resetWatts = 0;
            foreach (MeterValue value in request.MeterValues)
            {
                // An equal timestamp is accepted, so repeated readings for the same moment
                // overwrite each other.
                if (!history.MeterTimestamp.HasValue || value.Timestamp >= history.MeterTimestamp)
                {
                    history.MeterTimestamp = value.Timestamp;
                    // Without a recorded start, the first accepted reading becomes the start, so
                    // Seconds starts at 0.
                    if (!history.StartTimestamp.HasValue)
                        history.StartTimestamp = history.MeterTimestamp;
                    history.Seconds = (int)(history.MeterTimestamp.Value - history.StartTimestamp.Value).TotalSeconds;
                    foreach (SampledValue sensor in value.SampledValues)
                    {
                        // Only periodic or transaction begin/end readings in raw format are used.
                        // Outlet or body readings feed energy and power, and EV readings feed
                        // state of charge.
                        if (sensor.Context == ReadingContexts.SamplePeriodic || sensor.Context == ReadingContexts.TransactionBegin || sensor.Context == ReadingContexts.TransactionEnd)
                            if (sensor.Format == ValueFormats.Raw)
                                if (sensor.Location == Locations.Outlet || sensor.Location == Locations.Body)
                                {
                                    if (sensor.Unit == UnitsOfMeasure.Wh && sensor.Measurand == Measurands.EnergyActiveImportRegister)
                                    {
                                        // Wh is stored as given, with any fraction cut off by the
                                        // cast to ulong.
                                        if (decimal.TryParse(sensor.Value, out var gesehen))
                                            history.EnergyIn = (ulong)gesehen;
                                    }
                                    else if (sensor.Unit == UnitsOfMeasure.kWh && sensor.Measurand == Measurands.EnergyActiveImportRegister)
                                    {
                                        // kWh is scaled to Wh, for example "12.3456" kWh becomes
                                        // 12345 Wh.
                                        if (decimal.TryParse(sensor.Value, out var gesehen))
                                            history.EnergyIn = (ulong)(gesehen * 1000);
                                    }
                                    else if (sensor.Unit == UnitsOfMeasure.kW || sensor.Unit == UnitsOfMeasure.kVA)
                                    {
                                        // Power in kW or kVA is scaled to watts, for example 3.7
                                        // kW becomes 3700 W. Import goes to newWatts and export to
                                        // resetWatts. A later sample in the same request
                                        // overwrites an earlier one.
                                        if (sensor.Measurand == Measurands.PowerActiveImport && decimal.TryParse(sensor.Value, out var gesehenW))
                                            newWatts = (uint)(gesehenW * 1000);
                                        else if (sensor.Measurand == Measurands.PowerActiveExport && decimal.TryParse(sensor.Value, out var gesehenX))
                                            resetWatts = (uint)(gesehenX * 1000);
                                    }
                                    else if (sensor.Unit == UnitsOfMeasure.Watts)
                                    {
                                        if (sensor.Measurand == Measurands.PowerActiveImport && decimal.TryParse(sensor.Value, out var gesehenW))
                                            newWatts = (uint)gesehenW;
                                        else if (sensor.Measurand == Measurands.PowerActiveExport && decimal.TryParse(sensor.Value, out var gesehenX))
                                            resetWatts = (uint)gesehenX;
                                    }
                                }
                                else if (sensor.Location == Locations.EV)
                                {
                                    if (sensor.Unit == UnitsOfMeasure.Percent && sensor.Measurand == Measurands.SoC && decimal.TryParse(sensor.Value, out var gesehenP))
                                        history.SOC = (double)gesehenP;
                                }
                    }
                    // Runs once for each accepted reading, so every connector is refreshed after
                    // each one.
                    RefreshStatus();
                }
                else Debug("MeterValue not adopt message timestamp: " + value.Timestamp.ToString() + " history timestamp: " + history.MeterTimestamp.ToString());
            }
            // Worked example: the threshold is strictly above 1000 W, so 3700 W triggers the
            // switch and exactly 1000 W does not. Only Unknown or Available becomes Charging;
            // Finishing, for example, stays as it is.
            if (newWatts > 1000 || resetWatts > 1000)
            {
                if (history.CPStatus == ChargePointStatus.Unknown || history.CPStatus == ChargePointStatus.Available)
                {
                    Debug("status: " + newWatts.ToString() + "W/" + resetWatts.ToString() + " " + history.CPStatus.ToString());
                    DoStatusNotification(request.ConnectorId, ChargePointStatus.Charging);
                }
            }
        }

        /// <summary>
        /// Every request gets Accepted, including unknown vendor or message ids, which are only
        /// logged. Only this vendor's RefreshStatus message changes state, and an exception from
        /// that refresh is logged rather than thrown.
        /// </summary>
        protected override DataTransferStatus DoDataTransfer(DataTransferRequest request)
        {

            if (request.VendorId == INTERN.VendorDef.VendorName)
            {
                if (request.MessageId == INTERN.VendorDef.RefreshStatus)
                {
                    if (Trace)
                        Debug("RECV: vendorId=" + request.VendorId + ", messageId=" + request.MessageId + ", data=" + request.Data);
                    try
                    {
                        RefreshStatus();
                    }
                    catch (Exception ex)
                    {
                        DebugExc("RECV: vendorId=" + request.VendorId + ", messageId=" + request.MessageId + ", data=" + request.Data, ex);
                    }
                }
                else if (request.MessageId == INTERN.VendorDef.Heartbeat)
                {
                    if (Trace)
                        Debug("RECV: vendorId=" + request.VendorId + ", messageId=" + request.MessageId);
                }
                else Debug("RECV: vendorId=" + request.VendorId + ", messageId=" + request.MessageId);
            }
            else Debug("VendorId not supported: " + request.VendorId);
            return DataTransferStatus.Accepted;
        }

        /// <summary>
        /// Keys the base class does not handle end up false and are only logged when tracing is on.
        /// The try block sets result to false again.
        /// </summary>
        protected override bool SaveConfigValue(string dataKey, string dataValue)
        {
            var result = base.SaveConfigValue(dataKey, dataValue);
            if (!result)
                try
                {
                    result = false;
                    if (Trace || _traceConfiguration)
                        Debug("SaveConfigValue: " + (result ? "local" : "unknown") + " config " + dataKey + " = " + dataValue);
                }
                catch (Exception ex)
                {
                    result = false;
                    DebugExc("SaveConfigValue " + dataKey + " = " + dataValue, ex);
                }
            return result;
        }
        /// <summary>
        /// A rejected reset leaves all histories untouched.
        /// </summary>
        protected override void DoReset(ResetResponse response)
        {
            if (response.Status == ResetStatus.Accepted)
            {
                RefreshStatus(response.Request.Type);
            }
        }

        /// <summary>
        /// Worked example: after an accepted hard reset, an active history becomes inactive. It
        /// gets the current UTC time as its stop time if it had a start, and HardReset as its
        /// reason. Its CPStatus is not changed. Inactive histories are set to Unknown instead. Any
        /// reset type other than Hard or Soft is recorded as Unknown.
        /// </summary>
        private void RefreshStatus(ResetTypes resetType)
        {
            foreach (var history in _connectorHistory.Values)
                if (history != null)
                    if (history.IsActive)
                    {
                        history.IsActive = false;
                        if (history.StartTimestamp.HasValue)
                            history.StopTimestamp = DateTime.UtcNow;
                        if (resetType == ResetTypes.Hard)
                            history.StopReason = Reasons.HardReset;
                        else if (resetType == ResetTypes.Soft)
                            history.StopReason = Reasons.SoftReset;
                        else history.StopReason = Reasons.Unknown;
                    }
                    else
                    {
                        if (Trace)
                            Debug("connector #" + history.ConnectorId.ToString() + " initialized to UNKNOWN");
                        history.CPStatus = ChargePointStatus.Unknown;
                    }
            RefreshStatus();
        }

        /// <summary>
        /// Goes through the public RefreshConnector, so any connector without a history gets an
        /// empty one here.
        /// </summary>
        private  void RefreshStatus()
        {
            foreach (var connector in OCPP_Connectors)
                RefreshConnector(connector);
        }

        /// <summary>
        /// Never returns null. A new history starts with AnonymousIdTag and is stored at once, so
        /// later lookups return the same object.
        /// </summary>
        private ConnectorHistoryISERVER GetConnectorHistory(Connector_Id connector)
        {
            if (!_connectorHistory.ContainsKey(connector.Value))
            {
                ConnectorHistoryISERVER history = new ConnectorHistoryISERVER(AnonymousIdTag)
                {
                    ConnectorId = connector.Value,
                };
                _connectorHistory.Add(connector.Value, history);
                return history;
            }
            else
            {
                return _connectorHistory[connector.Value];
            }
        }
        /// <summary>
        /// A linear search over all histories. It returns null when no history has this transaction
        /// id, and DoStopTransaction checks for that.
        /// </summary>
        private ConnectorHistoryISERVER GetConnectorHistory(Transaction_Id transId)
        {
            foreach (var history in _connectorHistory.Values)
                if (history != null)
                    if (!history.StartTransId.IsNullOrEmpty && history.StartTransId == transId)
                        return history;
            return null;
        }

        /// <summary>
        /// Connectors whose ConnectorStatusID is 0 are marked Available, and other connector types
        /// are skipped. Each such call refreshes all connectors again.
        /// </summary>
        protected override void DoHeartbeatNotification()
        {
            if (Trace)
                Debug("Heartbeat check count: " + OCPP_Connectors.Count.ToString());
            foreach (var connectorCheck in OCPP_Connectors)
            {
                var connectorCheckI = connectorCheck as OCPP_ConnectorISERVER;
                if (connectorCheckI != null)
                    if (connectorCheckI.ConnectorStatusID == 0)
                    {
                        if (Trace)
                            Debug("#" + connectorCheckI.ConnectorID.ToString() + " without registered start-data state=Avaliable init");

                        DoStatusNotification(Connector_Id.Parse(connectorCheck.ConnectorID), ChargePointStatus.Available);
                    }
            }
        }
        /// <summary>
        /// A positive id updates that connector's history, creating it if needed. Id 0, which in
        /// OCPP 1.6 means the whole charge point, sets the status on every history that already
        /// exists and creates none.
        /// </summary>
        protected override void DoStatusNotification(Connector_Id connectorId, ChargePointStatus status)
        {
            if (connectorId.Value > 0)
            {
                var history = GetConnectorHistory(connectorId);
                if (Trace)
                    Debug("configure connector #" + history.ConnectorId.ToString() + " state=" + status.ToString());
                history.CPStatus = status;
            }
            else
                foreach (var history in _connectorHistory.Values)
                    if (history != null)
                    {
                        if (Trace)
                            Debug("configure connector #" + history.ConnectorId.ToString() + " state=" + status.ToString());
                        history.CPStatus = status;
                    }
            RefreshStatus();
        }
    }
}
