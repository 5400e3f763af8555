using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16.INTERN
{
    //21032110: Assembly version for internal ISERVER use only!

    /// <summary>
    /// OCPP_Connector ISERVER
    /// </summary>
    public class OCPP_ConnectorISERVER : OCPP_ConnectorServer
    {
        public delegate IdTagInfo DoAuthorizeIdTokenDelegate(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction);
        public delegate void DoProcessMeterValuesDelegate(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues);

        // Fields from OCPP_CsConnector
        private DoAuthorizeIdTokenDelegate _doAuthorizeIdToken = null;
        private DoProcessMeterValuesDelegate _doProcessMeterValues = null;
        private int _localProcessorPort;
        private string _remoteStartIdTag;

        // Fields internal
        private DateTime _lastReset = DateTime.MinValue;

        // Additional fields
        private string _connectorStatus;
        private bool _isActive;
        private ulong? _activeTransactionId;
        private int? _activeSeconds;
        private ulong? _meterStartWh;
        private ulong? _meterStopWh;
        private ulong _energyIn;
        private string _stopReason;
        private double? _SOC;

        /// <summary>
        /// Constructor for OCCP connector as server to register media.
        /// Creates own Manager for Server Connector if no external manager is in Contructor parameter list.
        /// </summary>
        public OCPP_ConnectorISERVER(
            DoAuthorizeIdTokenDelegate authorizeIdToken,
            DoProcessMeterValuesDelegate processMeterValues,
            CreateNewListenerDelegate createNewListenerDelegate
            )
        {
            // Setting the property rather than the field also builds ServerHostPath, here
            // "localhost:3002/ocpp", so this must precede obtaining the manager.
            LocalProcessorPort = 3002;
            _doAuthorizeIdToken = authorizeIdToken;
            _doProcessMeterValues = processMeterValues;

            // Local Charge Point Manager
            OcppManager = OCPP_ManagerISERVER.GetInstance(CreateNewServerChargePoint, createNewListenerDelegate);
        }

        private static IOCPP_ChargingPointServer CreateNewServerChargePoint(OCPP_Manager manager, string url, string chargePointId)
        {
            return new OCPP_ISERVER(manager, url, chargePointId);
        }

        protected override IdTagInfo DoAuthorizeIdToken(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction)
        {
            try
            {
                // The delegate is called without a null check; a null delegate throws here, is
                // logged with the token and rethrown to the caller.
                return this._doAuthorizeIdToken(chargePoint, token, startTransaction);
            }
            catch (Exception e)
            {
                LogOCPP.DebugExc("'DoAuthorizeIdToken' from Server failed, Token: " + token.ToString(), e);
                throw;
            }
        }
        protected override void DoProcessMeterValues(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues)
        {
            // No catch here, so exceptions from the meter value handler reach the caller unlogged.
            this._doProcessMeterValues(chargePoint, meterValues);
        }

        /// <summary>
        /// Internal port number on wich IDAADA Core Modul / Schema will connect for internal comm. (vor IServer)
        /// SET is only allowed before 'Enabled' is set to true.
        /// </summary>
        public int LocalProcessorPort
        {
            get { return _localProcessorPort; }
            set
            {
                _localProcessorPort = value;
                // Rebuilt on every set; changing the port after the connector is enabled does not
                // move an already running listener.
                ServerHostPath = "localhost:" + _localProcessorPort.ToString() + "/ocpp";
            }
        }

        /// <summary>
        /// READ Only in Case of IServer.
        /// Connector has connected the server after startup or the last status check.
        /// </summary>
        public bool ClientIsConnected
        {
            get { return ClientIsConnectedBase; }
        }
        /// <summary>
        /// READ Only in Case of IServer.
        /// Server is connected from Client and the registration process is done.
        /// </summary>
        public bool ServerIsConnected
        {
            get { return ServerIsConnectedBase; }
        }
        /// <summary>
        /// READ Only in Case of IServer.
        /// Server is connected from Client and the registration process is done.
        /// </summary>
        protected bool ServerIsConnectedBase
        {
            get
            {
                // With no enabled charging point the answer is false before any type test.
                if (GetEnabledChargingPoint() == null) return false;
                // Only a client-side charging point can report a registered server connection; any
                // other type yields false.
                if (ChargingPoint is IOCPP_ChargingPointClient cpClient)
                    return cpClient.ServerIsConnectedAndRegistered;
                else return false;
            }
        }
        /// <summary>
        /// READ Only in Case of IServer - only for internal use.
        /// </summary>
        public string WaitingChargePointID
        {
            get { return this.WaitingChargePointIDBase; }
        }
        /// <summary>
        /// Unused
        /// </summary>
        public override string ChargePointID
        {
            get { return base.ChargePointID; }
            set { base.ChargePointID = value; }
        }
        /// <summary>
        /// Unused
        /// </summary>
        public override int ConnectorID
        {
            get { return base.ConnectorID; }
            set { base.ConnectorID = value; }
        }
        public string RemoteStartIdTag
        {
            get { return _remoteStartIdTag; }
            set { _remoteStartIdTag = value; }
        }

        /// <summary>
        /// Watch the ChargingPOint for runtime errors -> Restart and/or reconnect if necessary
        /// </summary>
        protected override void StatusCheck()
        {
            // Check status
            if (this.ClientIsConnectedBase && this._chargingOnOff)
            {
                // Only for status codes 1, 2 and 6 is charging restarted, and only while charging
                // is switched on and the client is connected; the remote start repeats on every
                // status check while that holds.
                if (this._connectorStatusID == 1 || this._connectorStatusID == 2 || this._connectorStatusID == 6)
                {
                    LogOCPP.Debug(this.ChargePointID + ": Restart Charging because of this->cpStatus = " + this._connectorStatusID.ToString());
                    SendRemoteStart();
                }
            }
        }
        protected override void StartStopCharging()
        {
            if (this._chargingOnOff)
            {
                if (this.ClientIsConnectedBase == true)
                {
                    // Status code 3 is excluded so that no remote start is sent in that state;
                    // every other status sends one.
                    if (this.ConnectorStatusID != 3)
                    {
                        // The time of the last remote command is recorded only when a start or
                        // stop is actually sent.
                        this._lastReset = DateTime.UtcNow;
                        SendRemoteStart();
                    }
                    else LogOCPP.Debug(this.ChargePointID + ": no 'remote_Start_Transaction (StartCharging)' because of this->cpStatus = " + this._connectorStatusID.ToString());
                }
                else LogOCPP.Debug(this.ChargePointID + ": no 'remote_Start_Transaction (StartCharging)' because client is not connected");
            }
            else // Switch Off
            {
                if (this.ClientIsConnectedBase == true)
                {
                    // A remote stop is only sent in status 2 or 3; in any other state the request
                    // is just logged.
                    if (this.ConnectorStatusID == 2 || this.ConnectorStatusID == 3)
                    {
                        this._lastReset = DateTime.UtcNow;
                        SendRemoteStop();
                    }
                    else LogOCPP.Debug(this.ChargePointID + ": no 'remote_Stop_Transaction (StopCharging)' because of this->cpStatus = " + this.ConnectorStatusID.ToString());
                }
                else LogOCPP.Debug(this.ChargePointID + ": no 'remote_Stop_Transaction (StopCharging)' because client is not connected");
            }
        }
        private void SendRemoteStart()
        {
            // Commands can only be sent through a server-side charging point; for any other type
            // the call is dropped and only logged when tracing.
            if (this.ChargingPoint is IOCPP_ChargingPointServer cpServer)
            {
                if (this.TraceChargingPoint) LogOCPP.Debug(this.ChargePointID + ": on ConnectorID: " + this.ConnectorID.ToString() + " with ID " + this.RemoteStartIdTag);
                // RemoteStartIdTag is passed as is, including when it is null.
                cpServer.StartCharging(this.ConnectorID, this.RemoteStartIdTag);
            }
            else
            {
                if (this.TraceChargingPoint) LogOCPP.Debug(this.ChargePointID + ": remote_Start_Transaction (StartCharging) called but its not an IOCPP_ChargingPointClient");
            }
        }
        private void SendRemoteStop()
        {
            if (this.ChargingPoint is IOCPP_ChargingPointServer cpServer)
            {
                if (this.TraceChargingPoint) LogOCPP.Debug(this.ChargePointID + ": remote_Stop_Transaction (StopCharging) for Connector " + this.ConnectorID.ToString());
                cpServer.StopCharging(this.ConnectorID);
            }
            else
            {
                if (this.TraceChargingPoint) LogOCPP.Debug(this.ChargePointID + ": remote_Stop_Transaction (StopCharging) called but its not an IOCPP_ChargingPointClient");
            }
        }

        /// <summary>
        /// Returns the string of connector status (from OCPP)
        /// Attention! Only a snapshot value stored from last Update.
        /// </summary>
        public string ConnectorStatus
        {
            get { return this._connectorStatus; }
        }
        internal void SetConnectorStatusText(string value)
        {
            this._connectorStatus = value;
        }
        /// <summary>
        /// Set to true if charging has started. Set by OCPP-stat-update. (startTransaction)
        /// </summary>
        public bool IsActive
        {
            get { return this._isActive; }
        }
        internal void SetActiveFlag(bool value)
        {
            this._isActive = value;
        }
        /// <summary>
        /// OCPP Transaction ID. None-negativ and none-zero value.
        /// Only returns a value if ocpp-Status flag IsActive is true
        /// </summary>
        public ulong? ActiveTransactionID
        {
            get { return this._activeTransactionId; }
        }
        internal void SetActiveTransactionID(ulong? activeTransactionId)
        {
            this._activeTransactionId = activeTransactionId;
        }

        /// <summary>
        /// Running seconds for this transaction if active in OCPP. StartTimeStamp till now. No or any value if not in transaction
        /// </summary>
        public int? ActiveSeconds
        {
            get { return this._activeSeconds; }
        }
        internal void SetActiveSeconds(int? value)
        {
            this._activeSeconds = value;
        }
        /// <summary>
        /// Power value in Wh-Unit while starting transaction
        /// </summary>
        public ulong? MeterStartWh
        {
            get { return this._meterStartWh; }
        }
        internal void SetMeterStartWh(ulong? value)
        {
            this._meterStartWh = value;
        }
        /// <summary>
        /// Power value in Wh-Unit while stopping transaction or last value
        /// </summary>
        public ulong? MeterStopWh
        {
            get { return this._meterStopWh; }
        }
        internal void SetMeterStopWh(ulong? value)
        {
            this._meterStopWh = value;
        }
        /// <summary>
        /// Charged power value in Wh-Unit sinc start of transaction
        /// </summary>
        public ulong EnergyIn
        {
            get { return this._energyIn; }
        }
        internal void SetEnergyIn(ulong value)
        {
            this._energyIn = value;
        }

        /// <summary>
        /// Reasons why the charging has stopped.
        /// </summary>
        public string StopReason
        {
            get { return this._stopReason; }
        }
        internal void SetStopReasonText(string value)
        {
            this._stopReason = value;
        }

        /// <summary>
        /// State of Charge (SOC) of car in % if available. State of Charge is the current battery charge level in percent relative to the total capacity of that battery.
        /// </summary>
        public double? SOC
        {
            get { return this._SOC; }
        }
        internal void SetSOC(double? value)
        {
            this._SOC = value;
        }

        /// <summary>
        /// Connector ID fetched from OCPP. 
        /// 1-10 is 'StatusNormal' on 11-20 exist an OCPP_Connector, 21.. status free or disabled
        /// </summary>
        public int ConnectorStatusID
        {
            get { return this._connectorStatusID; }
        }

        public bool SoftReset
        {
            set
            {
                // Only true triggers a reset, and only with an enabled charging point; setting
                // false does nothing.
                if (value && GetEnabledChargingPoint() != null)
                {
                    if (this.ChargingPoint is IOCPP_ChargingPointServer cpServer)
                        cpServer.SendResetToClient(false);
                }
            }
        }
        public bool HardReset
        {
            set
            {
                if (value && GetEnabledChargingPoint() != null)
                {
                    if (this.ChargingPoint is IOCPP_ChargingPointServer cpServer)
                        cpServer.SendResetToClient(true);
                }
            }
        }
        public string Version
        {
            get { return "1.0 PMI"; }
        }

        /// <summary>
        /// Shoul be called if Schema application is fully started and accepts OCPP Messages
        /// </summary>
        public void SchemaStarted()
        {
            // Enabling must happen before registration with the manager; the check right after is
            // always true.
            this._enabled = true;
            if (this._enabled) OcppManager.EnableConnector(this);
        }
        public void SchemaStopping()
        {
            this._enabled = false;
            // Stops every listener of the manager, not only the one for this connector.
            OcppManager.StopAllListeners();
        }

        /// <summary>
        /// Set report from StatusNotification
        /// </summary>
        /// <param name="history"></param>
        internal void RestoreFromHistory(ConnectorHistoryISERVER history)
        {
            // A stop timestamp takes precedence: a finished session restores start and stop meters
            // together with its stop reason.
            if (history.StopTimestamp != null)
            {
                this.SetActiveTransactionID(history.StartTransId.Value);
                this.SetMeterStartWh(history.StartMeter);
                this.SetMeterStopWh(history.StopMeter);
                this.SetActiveSeconds(history.Seconds);
                this.SetActiveFlag(history.IsActive);
                // A null stop reason gives an empty string here.
                this.SetStopReasonText(history.StopReason.ToString());
            }
            else if (history.StartTimestamp != null)
            {
                this.SetActiveTransactionID(history.StartTransId.Value);
                this.SetMeterStartWh(history.StartMeter);
                this.SetActiveSeconds(history.Seconds);
                this.SetActiveFlag(history.IsActive);
                this.SetStopReasonText(string.Empty);
            }
            else
            {
                // Without any session, transaction values are cleared.
                this.SetActiveTransactionID(null);
                this.SetMeterStartWh(null);
                this.SetMeterStopWh(null);
                this.SetActiveSeconds(null);
                this.SetActiveFlag(history.IsActive);
                this.SetStopReasonText(string.Empty);
            }
            // Energy, state of charge and status are applied in every branch; the status comes
            // last so the change event sees the restored values.
            this.SetEnergyIn(history.EnergyIn);
            this.SetSOC(history.SOC);
            this.SetConnectorStatus(history.CPStatus);
        }

        /// <summary>
        /// Set report from StatusNotification
        /// </summary>
        /// <param name="cpStatus"></param>
        public void SetConnectorStatus(ChargePointStatus cpStatus)
        {
            if (this.TraceChargingPoint) LogOCPP.Debug(this.ChargePointID + ": ConnectorStates updated on Connector " + cpStatus.ToString());
            this.SetConnectorStatusText(cpStatus.ToString());
            // The numeric status ID is the enum's underlying value, which StatusCheck and
            // StartStopCharging compare against.
            this._connectorStatusID = (int)cpStatus;
            // Raised on every call, also when the status did not change.
            this.OnConnectorStatusChanged();
        }
    }
}
