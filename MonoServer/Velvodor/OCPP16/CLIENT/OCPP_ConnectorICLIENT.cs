/*
 * Adapts one connector of an OCPP 1.6 charge point, which connects out to a central system, to the
 * host application. The connector holds identity settings and meter readings, and passes commands
 * such as authorize, status and start/stop to the shared OCPP_ICLIENT it is bound to. Incoming
 * server requests come back as a ConnectorHistoryICLIENT record, which UpdateFromHistory turns
 * into local state and events. Connectors register with OCPP_ManagerICLIENT only after
 * SchemaStarted, and only while vendor, host path and charge point ID are all non-empty.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;




namespace Velvodor.OCPP16.CLIENT
{
    /// <summary>
    /// A connector's view of its charge point: it owns meter arrays and transaction snapshots,
    /// while the OCPP_ICLIENT behind ChargingPoint does the messaging.
    /// </summary>
    public class OCPP_ConnectorICLIENT : OCPP_ConnectorClient
    {
        private string _vendor;
        private string _model;
        private string _firmwareVersion;
        /// <summary>
        /// These nullable readings are plain storage with public setters, and null means no value
        /// is known.
        /// </summary>
        private double? _currentOffered;
        private byte? _soc;
        private uint? _frequency;
        private byte? _status;
        /// <summary>
        /// The transaction fields change only through the private setters that UpdateFromHistory
        /// calls, so outside code can read them but cannot set them.
        /// </summary>
        private ulong? _activeTransactionID;
        private int? _activeSeconds;
        private ulong? _meterStartWh;
        private ulong? _meterStopWh;
        /// <summary>
        /// The meter arrays are sized in the constructor to match the DIM constants at the end of
        /// the class.
        /// </summary>
        private double?[] _voltage;
        private double?[] _currentImport;
        private double?[] _currentExport;
        private double?[] _powerActiveImportKW;
        private double?[] _powerActiveExportKW;
        private double?[] _powerReactiveImportKW;
        private double?[] _powerReactiveExportKW;
        private double?[] _powerFactor;
        private ulong?[] _energy;
        private bool _isCharging;
        /// <summary>
        /// Holds the last non-zero reset code taken from history, so ResetConnector handlers can
        /// read it.
        /// </summary>
        private int _reset;

        public event EventHandler IdTagAuthorized;
        protected virtual void OnIdTagAuthorized(EventArgs args)
        {
            // The delegate is copied to a local first, so a handler that unsubscribes on another
            // thread cannot make the invoke hit null after the check.
            EventHandler idTagAuthorized = IdTagAuthorized;
            if (idTagAuthorized != null)
            {
                idTagAuthorized(this, args);
            }
        }
        public event EventHandler TransactionChanged;
        protected virtual void OnTransactionChanged(EventArgs args)
        {
            EventHandler transactionChanged = TransactionChanged;
            if (transactionChanged != null)
            {
                transactionChanged(this, args);
            }
        }
        public event EventHandler UnlockConnector;
        protected virtual void OnUnlockConnector(EventArgs args)
        {
            EventHandler unlockConnector = UnlockConnector;
            if (unlockConnector != null)
            {
                unlockConnector(this, args);
            }
        }
        public event EventHandler ServerStateChanged;
        protected virtual void OnServerStateChanged(EventArgs args)
        {
            ServerStateChanged?.Invoke(this, args);
        }
        public event EventHandler ConfigChanged;
        protected virtual void OnConfigChanged(EventArgs args)
        {
            ConfigChanged?.Invoke(this, args);
        }
        public event EventHandler ResetConnector;
        protected virtual void OnResetConnector(EventArgs args)
        {
            ResetConnector?.Invoke(this, args);
        }
        public event EventHandler StartCharging;
        protected virtual void OnStartCharging(EventArgs args)
        {
            StartCharging?.Invoke(this, args);
        }
        public event EventHandler StopCharging;
        protected virtual void OnStopCharging(EventArgs args)
        {
            StopCharging?.Invoke(this, args);
        }
        public event EventHandler SetChargingProfile;
        /// <summary>
        /// The request is passed as the sender and EventArgs is empty, so subscribers must cast
        /// sender to SetChargingProfileRequest to get the profile.
        /// </summary>
        protected virtual void OnSetChargingProfile(SetChargingProfileRequest profile)
        {
            SetChargingProfile?.Invoke(profile, EventArgs.Empty);
        }
        /// <summary>
        /// Builds empty meter arrays and fetches the shared manager, passing it the factory for
        /// charge points and the caller's listener factory.
        /// </summary>
        public OCPP_ConnectorICLIENT(CreateNewListenerDelegate createNewListenerDelegate)
        {
            // Sizes: 4 for power and power factor, 5 for current, 7 for voltage and 8 for energy.
            // These match PowerDIM, CurrentDIM, VoltageDIM and EnergyDIM.
            _powerActiveImportKW = new double?[4];
            _powerActiveExportKW = new double?[4];
            _powerReactiveImportKW = new double?[4];
            _powerReactiveExportKW = new double?[4];
            _powerFactor = new double?[4];
            _currentImport = new double?[5];
            _currentExport = new double?[5];
            _voltage = new double?[7];
            _energy = new ulong?[8];

            EnabledListenerKey = string.Empty;

            // GetInstance returns the manager that CheckForEnable and SchemaStopping later use to
            // enable, disable or stop this connector.
            OcppManager = OCPP_ManagerICLIENT.GetInstance(new CreateNewChargePointDelegate(CreateNewICLIENTChargePoint), createNewListenerDelegate);
        }

        /// <summary>
        /// Factory the manager calls when it needs a new charge point for a host path and ID, so
        /// connectors on the same point can share one OCPP_ICLIENT.
        /// </summary>
        private static IOCPP_ChargingPointClient CreateNewICLIENTChargePoint(OCPP_Manager ocpp_Manager, string serverHostPath, string chargePointID)
        {
            return new OCPP_ICLIENT(ocpp_Manager, serverHostPath, chargePointID);
        }

        /// <summary>
        /// Only the setter is overridden. Reading goes through the base getter.
        /// </summary>
        public override IOCPP_ChargingPoint ChargingPoint
        {
            set
            {
                OCPP_ICLIENT ocpp_cli;
                // On null, handlers are detached from the current client before the base reference
                // is cleared, because the cast helper needs the old value to find it.
                if (value == null)
                {
                    ocpp_cli = ChargingPointICLIENT;
                    ocpp_cli.ServerStateChanged -= new EventHandler(ChargingPointICLIENT_ServerStateChanged);
                    ocpp_cli.ConfigChanged -= new EventHandler(ChargingPointICLIENT_ConfigChanged);

                    base.ChargingPoint = value;
                }
                else if (ChargingPoint == null || !ReferenceEquals(ChargingPoint, value))
                {
                    base.ChargingPoint = value;

                    ocpp_cli = ChargingPointICLIENT;
                    // Identity and credentials are copied when the point is set. Later changes to
                    // Vendor, Model or FirmwareVersion do not reach this client.
                    ocpp_cli.Vendor = Vendor;
                    ocpp_cli.Model = Model;
                    ocpp_cli.FirmwareVersion = FirmwareVersion;
                    ocpp_cli.Username = Username;
                    ocpp_cli.Password = Password;

                    ocpp_cli.ServerStateChanged += new EventHandler(ChargingPointICLIENT_ServerStateChanged);
                    ocpp_cli.ConfigChanged += new EventHandler(ChargingPointICLIENT_ConfigChanged);
                }
            }
        }

        private void ChargingPointICLIENT_ServerStateChanged(object sender, EventArgs e)
        {
            OCPP_ICLIENT state = sender as OCPP_ICLIENT;
            // Changes to the Connecting state are not forwarded, so subscribers see only settled
            // states.
            if (state != null && state.ServerState != ConnectionStates.Connecting)
            {
                OnServerStateChanged(EventArgs.Empty);
            }
        }

        private void ChargingPointICLIENT_ConfigChanged(object sender, EventArgs e)
        {
            // The event is forwarded with empty args, so subscribers read the new values
            // themselves.
            if (sender is OCPP_ICLIENT)
            {
                OnConfigChanged(EventArgs.Empty);
            }
        }

        public override void Dispose()
        {
            // Clearing these events stops outside subscribers from keeping this connector alive or
            // getting calls after disposal.
            IdTagAuthorized = null;
            TransactionChanged = null;
            UnlockConnector = null;
            ServerStateChanged = null;

            if (ChargingPoint != null)
            {
                ChargingPoint.Dispose();
                // Setting null goes through the override above, which detaches this connector's
                // handlers from the disposed client.
                ChargingPoint = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// A direct cast: it is null when ChargingPoint is null, and it throws if ChargingPoint
        /// holds any other implementation.
        /// </summary>
        private OCPP_ICLIENT ChargingPointICLIENT => (OCPP_ICLIENT)ChargingPoint;

        public string Vendor
        {
            get => _vendor;
            set
            {
                _vendor = value;
                // Vendor is one of the fields CheckForEnable needs, so each change may enable or
                // disable the connector.
                CheckForEnable();
            }
        }

        public string Model
        {
            get => _model;
            set
            {
                // Model is not among the fields CheckForEnable tests, but changing it still runs
                // the check.
                _model = value;
                CheckForEnable();
            }
        }

        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set => _firmwareVersion = value;
        }

        public override string ServerHostPath
        {
            get => base.ServerHostPath;
            set => base.ServerHostPath = value;
        }

        public override string ChargePointID
        {
            get => base.ChargePointID;
            set => base.ChargePointID = value;
        }

        public override int ConnectorID
        {
            get => base.ConnectorID;
            set => base.ConnectorID = value;
        }

        /// <summary>
        /// Does nothing when no charge point is bound. The result comes back through
        /// IdTagAuthorized once UpdateFromHistory sees the flag.
        /// </summary>
        public void Authorize(string startIdTag, bool localOnly)
        {
            ChargingPointICLIENT?.Authorize(ConnectorID, startIdTag, localOnly);
        }

        public string AuthorizedIdTag
        {
            get
            {
                // With no charge point, it returns an empty string rather than null.
                if (ChargingPointICLIENT == null)
                {
                    return string.Empty;
                }
                return ChargingPointICLIENT.GetAuthorizedIdTag(ConnectorID);
            }
        }

        public void ResetIdTag()
        {
            // Clears the tag stored for this connector on the charge point, so AuthorizedIdTag
            // then reads whatever the client returns after the reset.
            ChargingPointICLIENT?.ResetAuthorizedIdTag(ConnectorID);
        }

        public bool IsAvailable
        {
            get
            {
                if (ChargingPointICLIENT == null)
                {
                    return false;
                }
                // With no bound point, it reports unavailable. Otherwise the client decides per
                // connector.
                return ChargingPointICLIENT.GetAvailable(ConnectorID);
            }
        }

        public int ConnectorStatusID
        {
            get => _connectorStatusID;
            set
            {
                _connectorStatusID = value;
                // Zero is stored but never sent as a StatusNotification. Any other value is sent
                // at once if a charge point is bound.
                if (value != 0)
                {
                    ChargingPointICLIENT?.StatusNotification(ConnectorID, _connectorStatusID);
                }
            }
        }

        public double? CurrentOffered
        {
            get => _currentOffered;
            set => _currentOffered = value;
        }

        public byte? SOC
        {
            get => _soc;
            set => _soc = value;
        }

        public uint? Frequency
        {
            get => _frequency;
            set => _frequency = value;
        }

        public byte? Status
        {
            get => _status;
            set => _status = value;
        }

        public override bool ChargingOnOff
        {
            get => base.ChargingOnOff;
            set => base.ChargingOnOff = value;
        }

        /// <summary>
        /// Each reading below pairs a public getter with a private setter, so only
        /// UpdateFromHistory can change them.
        /// </summary>
        public ulong? ActiveTransactionID => _activeTransactionID;

        private void SetActiveTransactionID(ulong? transactionID) => _activeTransactionID = transactionID;

        public int? ActiveSeconds => _activeSeconds;

        private void SetActiveSeconds(int? seconds) => _activeSeconds = seconds;

        public ulong? MeterStartWh => _meterStartWh;

        private void SetMeterStartWh(ulong? meter) => _meterStartWh = meter;

        public ulong? MeterStopWh => _meterStopWh;

        private void SetMeterStopWh(ulong? meter) => _meterStopWh = meter;

        /// <summary>
        /// The array itself is returned, so callers fill meter values by writing its elements in
        /// place.
        /// </summary>
        public double?[] Voltage => _voltage;

        private void SetVoltage(double?[] voltage) => _voltage = voltage;

        public double?[] CurrentImport => _currentImport;

        private void SetCurrentImport(double?[] current) => _currentImport = current;

        public double?[] CurrentExport => _currentExport;

        private void SetCurrentExport(double?[] current) => _currentExport = current;

        public double?[] PowerActiveImportKW => _powerActiveImportKW;

        private void SetPowerActiveImportKW(double?[] power) => _powerActiveImportKW = power;

        public double?[] PowerActiveExportKW => _powerActiveExportKW;

        private void SetPowerActiveExportKW(double?[] power) => _powerActiveExportKW = power;

        public double?[] PowerReactiveImportKW => _powerReactiveImportKW;

        private void SetPowerReactiveImportKW(double?[] power) => _powerReactiveImportKW = power;

        public double?[] PowerReactiveExportKW => _powerReactiveExportKW;

        private void SetPowerReactiveExportKW(double?[] power) => _powerReactiveExportKW = power;

        public double?[] PowerFactor => _powerFactor;

        private void SetPowerFactor(double?[] pwrfactor) => _powerFactor = pwrfactor;

        public ulong?[] Energy => _energy;

        private void SetEnergy(ulong?[] energy) => _energy = energy;

        public bool IsCharging => _isCharging;

        private void SetIsCharging(bool value) => _isCharging = value;

        public int Reset => _reset;

        private void SetReset(int reset) => _reset = reset;

        /// <summary>
        /// Copies one history record into the connector and raises one event for each pending
        /// request. Each flag is cleared on the record, so a later call with the same record does
        /// not raise the event again.
        /// </summary>
        internal void UpdateFromHistory(ConnectorHistoryICLIENT ch)
        {
            SetIsCharging(ch.IsCharging);
            // A stop timestamp takes precedence: stop meter is kept and the transaction ID stays
            // set, so a finished session is still visible. StartTransId must hold a value in both
            // timestamp branches.
            if (ch.StopTimestamp != null)
            {
                SetActiveTransactionID(ch.StartTransId.Value);
                SetMeterStartWh(ch.StartMeter);
                SetMeterStopWh(ch.StopMeter);
                SetActiveSeconds(ch.Seconds);
            }
            else if (ch.StartTimestamp != null)
            {
                SetActiveTransactionID(ch.StartTransId.Value);
                SetMeterStartWh(ch.StartMeter);
                SetActiveSeconds(ch.Seconds);
            }
            else
            {
                SetActiveTransactionID(null);
                SetMeterStartWh(null);
                SetMeterStopWh(null);
                SetActiveSeconds(null);
            }

            // Only one of remote start and remote stop is handled per call. If both are set, start
            // runs and the stop flag waits for the next call.
            if (ch.SendRemoteStart)
            {
                ch.SendRemoteStart = false;
                OnStartCharging(EventArgs.Empty);
            }
            else if (ch.SendRemoteStop)
            {
                ch.SendRemoteStop = false;
                OnStopCharging(EventArgs.Empty);
            }

            if (ch.IdTagAuthorized)
            {
                ch.IdTagAuthorized = false;
                OnIdTagAuthorized(EventArgs.Empty);
            }

            if (ch.TransactionChanged)
            {
                ch.TransactionChanged = false;
                OnTransactionChanged(EventArgs.Empty);
            }
            if (ch.UnlockConnector)
            {
                ch.UnlockConnector = false;
                OnUnlockConnector(EventArgs.Empty);
            }
            // The code is stored before the event is raised and cleared on the record afterwards,
            // so handlers read it from Reset.
            if (ch.Reset > 0)
            {
                SetReset(ch.Reset);
                OnResetConnector(EventArgs.Empty);
                ch.Reset = 0;
            }
            // The profile is passed to handlers before the record's reference is cleared.
            if (ch.ChargingProfileRequest != null)
            {
                OnSetChargingProfile(ch.ChargingProfileRequest);
                ch.ChargingProfileRequest = null;
            }

            // RequestedMessage is not cleared here, so each call repeats the triggered send while
            // the record still asks for it. Other trigger values are ignored.
            switch (ch.RequestedMessage)
            {
                case MessageTriggers.BootNotification: ChargingPointICLIENT?.SendBootNotification(); break;
                case MessageTriggers.Heartbeat: ChargingPointICLIENT?.SendHeartbeat(); break;
                case MessageTriggers.MeterValues: ChargingPointICLIENT?.SendMeterValues(this); break;
                case MessageTriggers.StatusNotification: ChargingPointICLIENT?.StatusNotification(ConnectorID, _connectorStatusID); break;
            }
        }

        public string Version => "20241203";

        /// <summary>
        /// Does nothing until SchemaStarted. After that, missing Vendor, ServerHostPath or
        /// ChargePointID disables the connector, and having all three enables it. Example:
        /// ChargePointID set to "" disables it.
        /// </summary>
        public void CheckForEnable()
        {
            if (_enabled)
            {
                if (string.IsNullOrEmpty(Vendor) || string.IsNullOrEmpty(ServerHostPath) || string.IsNullOrEmpty(ChargePointID))
                {
                    OcppManager.DisableConnector(this);
                }
                else
                {
                    OcppManager.EnableConnector(this);
                }
            }
        }

        public void SchemaStarted()
        {
            // The flag must be set before the check, or CheckForEnable would return without
            // registering.
            _enabled = true;
            CheckForEnable();
        }

        public void SchemaStopping()
        {
            // Clearing the flag first keeps later property changes from enabling the connector
            // again while listeners shut down.
            _enabled = false;
            OcppManager.StopAllListeners();
        }

        public bool ServerIsConnected
        {
            get
            {
                // False both when nothing is bound and when the client is connected but not yet
                // registered.
                IOCPP_ChargingPointClient cp = ChargingPoint as IOCPP_ChargingPointClient;
                return cp != null && cp.ServerIsConnectedAndRegistered;
            }
        }

        /// <summary>
        /// Sends StartTransaction or StopTransaction according to _chargingOnOff, using the import
        /// register reading as the meter value. A missing reading only logs and sends nothing.
        /// </summary>
        protected override void StartStopCharging()
        {
            // The null is only logged. The null-conditional calls below then skip sending.
            if (ChargingPointICLIENT == null)
            {
                LogOCPP.Debug(ChargePointID + ": ChargingPoint is NULL");
            }
            if (_chargingOnOff)
            {
                // Index 2 is EnergyActiveImportRegisterID.
                if (Energy[2].HasValue)
                { // Energy Active Imput Register
                    ChargingPointICLIENT?.StartTransaction(ConnectorID, Energy[2].Value);
                }
                else
                {
                    LogOCPP.Debug(ChargePointID + ": Try Send RemoteStart with MeterValue \"Energy Active Import Register\" not exists");
                }
            }
            else
            {
                if (Energy[2].HasValue)
                { // Energy Active Imput Register
                    ChargingPointICLIENT?.StopTransaction(ConnectorID, Energy[2].Value);
                }
                else
                {
                    LogOCPP.Debug(ChargePointID + ": Try Send RemoteStop with MeterValue \"Energy Active Import Register\" not exists");
                }
            }
        }

        #region MeterValues

        /// <summary>
        /// Array lengths used in the constructor. Code that adds an index must also resize the
        /// matching array there.
        /// </summary>
        public const int PowerDIM = 4;
        public const int CurrentDIM = 5;
        public const int VoltageDIM = 7;
        public const int EnergyDIM = 8;

        /// <summary>
        /// Indexes into Energy: even numbers are registers and odd numbers are intervals, in
        /// export-then-import order for active and reactive energy.
        /// </summary>
        public const int EnergyActiveExportRegisterID = 0;
        public const int EnergyActiveExportIntervalID = 1;
        public const int EnergyActiveImportRegisterID = 2;
        public const int EnergyActiveImportIntervalID = 3;
        public const int EnergyReactiveExportRegisterID = 4;
        public const int EnergyReactiveExportIntervalID = 5;
        public const int EnergyReactiveImportRegisterID = 6;
        public const int EnergyReactiveImportIntervalID = 7;

        #endregion
    }
}
