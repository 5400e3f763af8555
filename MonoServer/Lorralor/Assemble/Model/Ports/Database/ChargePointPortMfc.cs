/*
 * Models one connector of an OCPP charging station as a port. It creates numbered PortConnectors
 * for configuration, measured values and control flags, and couples them to an OCPP connector
 * object that serves the station over TCP. Values are copied into one shared ChargePointPortData
 * record, which is sent to the server when the port changes. OCPP callbacks for authorization,
 * meter values and status changes write connector values. The authorization callbacks block the
 * calling thread on AutoResetEvents until ConnectorValueChanged signals them or a timeout expires.
 * The schema version decides which connectors are listed at construction, and the serialize
 * version decides which are removed or added again later.
 */
using Velvodor.OCPP16;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.INTERN;
using Velvodor.OCPP16.MessageBase;
using Velvodor.OCPP16.TCP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Database
{
    /// <summary>
    /// Implements IChargePoint and IChargeOptimizerBase so that an optimizer obtained from the
    /// schema can read priority, power, release and optimizer id. Implements ISerializeMfc for a
    /// stream format that starts with one version byte and then holds the base port data.
    /// </summary>
    public class ChargePointPortMfc : DatabasePortBaseMfc, IChargePoint, IChargeOptimizerBase, ISerializeMfc
    {
        #region Private member

        /// <summary>
        /// Connector 13, a string. PrepareAddress turns it into _data.Name and into the
        /// ChargePointID of the OCPP connector. Connector IDs are also what
        /// SetSerializeCompatiblity looks up with FindConnectorByConID, so each ID has to stay
        /// fixed.
        /// </summary>
        private PortConnector _address;
        private PortConnector _stopWithCard;
        /// <summary>
        /// Connector 14, in the range 1 to 16. PrepareConnectorId falls back to 1 when it has no
        /// value and passes the result to the OCPP connector as ConnectorID.
        /// </summary>
        private PortConnector _connectorId;
        /// <summary>
        /// Connector 15, a bool. It drives Current, the StartTransaction and StopTransaction
        /// records, and whether the optimizer is started or removed.
        /// </summary>
        private PortConnector _plugState;
        private PortConnector _meterValue;
        private PortConnector _cardNumber;
        private PortConnector _maxPower;
        private PortConnector _energyMax;
        private PortConnector _chargeTimeMax;
        private PortConnector _minPower;
        private PortConnector _currentChargeRelease;
        private PortConnector _cardCheckActive;
        private PortConnector _chargePrice;
        private PortConnector _chargeDuration;
        private PortConnector _priorityEnabled;
        private PortConnector _suspendCharge;
        private PortConnector _triggerReset;
        private PortConnector _triggerFirmware;
        private PortConnector _triggerAvailable;
        /// <summary>
        /// Connector 28, in the range -1 to 99. A change to it produces a StatusUpdate record and
        /// counts toward _triggerCountDown.
        /// </summary>
        private PortConnector _status;
        private PortConnector _checkType;
        private PortConnector _heartBeatInterval;
        private PortConnector _meterValueInterval;
        private PortConnector _stationTimeout;
        private PortConnector _ocppEnabled;
        private PortConnector _connectorStatus;
        private PortConnector _chargingOnOff;
        private PortConnector _idTag;
        /// <summary>
        /// Connector 37. The server writes a 1-based slot number here to answer a pending non-start
        /// authorization. After the slot is signalled, the value is set back to -1.
        /// </summary>
        private PortConnector _authorizeConnector;
        /// <summary>
        /// Connector 38. DoProcessMeterValues fills it from the PowerActiveImport measurand when
        /// nothing is wired into it, and the IChargePoint.CurrentPower getter reads it.
        /// </summary>
        private PortConnector _currentPower;
        private PortConnector _optimizerId;
        private PortConnector _optimizerRelease;
        private PortConnector _soc;
        private PortConnector _socLimit;
        private PortConnector _historyDays;
        private PortConnector _chargeDurationMax;
        private PortConnector _chargeAmount;
        private PortConnector _connectorType;
        private PortConnector _connectorName;
        private PortConnector _ccsProtocolSlot;
        private PortConnector _stationMaxPower;
        /// <summary>
        /// Connector 54, a bool. A positive value accepts every start authorization without
        /// waiting. When it changes to a positive value, it also releases the waiting
        /// authorizations.
        /// </summary>
        private PortConnector _authorizeAll;
        /// <summary>
        /// Connector 55, in seconds from 5 to 120 with a default of 15. SchemaStarted and
        /// ConnectorValueChanged convert it into _transactionTimeOut.
        /// </summary>
        private PortConnector _timeOut;
        /// <summary>
        /// One record is reused for every send. The Prepare methods overwrite its fields, and
        /// ConnectorValueChanged sets DataType just before forwarding, so the record always
        /// reflects the latest connector values.
        /// </summary>
        private ChargePointPortData _data = new ChargePointPortData();

        /// <summary>
        /// Milliseconds that each authorization wait blocks. It stays at 30000 whenever _timeOut
        /// has no positive value.
        /// </summary>
        private int _transactionTimeOut = 30000;
        /// <summary>
        /// One slot per pending non-start authorization. Slot index plus one is the connector id
        /// sent to the server, and the server answers through _authorizeConnector. A null entry
        /// marks a free slot.
        /// </summary>
        private AutoResetEvent[] _transactionDialogEvents = new AutoResetEvent[16];
        /// <summary>
        /// Set by ConnectorValueChanged when _currentChargeRelease changes or when _authorizeAll
        /// becomes positive. It wakes the start-transaction wait in DoAuthorizeIdToken.
        /// </summary>
        private AutoResetEvent _chargeRelease = new AutoResetEvent(false);
        /// <summary>
        /// Each change to Trigger, _address, _connectorId, _plugState or _status decrements this
        /// before the send check. Starting from 4, the first three such changes are only counted.
        /// The fourth brings it to 0 and is the first one forwarded to the base class, provided the
        /// schema is fully running.
        /// </summary>
        private int _triggerCountDown = 4;
        /// <summary>
        /// Written first by Serialize. DeSerialize accepts only the value 1.
        /// </summary>
        private byte DataVersion = 1;
        /// <summary>
        /// Decided once in the constructor by whether a fixed local directory exists. When true,
        /// RequestFileExists lets a matching file accept a card number after a failed or timed-out
        /// authorization.
        /// </summary>
        private bool _enableComandoTrace;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor ChargePointPortMfc
        /// </summary>
        /// <param name="fb">FunctionBlockMfc, to which this port belong to</param>
        /// <param name="iFBAddress">Nur wichtig, wenn das Gerät im MFC gebaut wird, im IOS bleibt diese Nummer immer <c>0</c>. Adresse des Ports im FunctionBlock, wird vom MFC vorgegeben. </param>
        public ChargePointPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.ChargePoint)
        {
            SendEveryItem = true;

            // Die Gewünschten Stromstärke
            Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));

            // Condig Data
            _address = new PortConnector(this, 13, false, false, PortConnectorValueTypes.String);
            _address.Send2Flash = true;
            _address.IgnoreEmptyValues = true;
            _address.IsImportantForLogic = true;

            _connectorId = new PortConnector(this, 14, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1, 16));
            _connectorId.Send2Flash = true;
            _connectorId.CanChangeLimits = false;
            _connectorId.IsImportantForLogic = true;

            _plugState = new PortConnector(this, 15, true, false, PortConnectorValueTypes.Bool);
            _plugState.IsImportantForLogic = true;

            // Energy reading. DoProcessMeterValues fills it from EnergyActiveImportRegister only
            // while SinkConnectionsCount is 0. PrepareStopCondition copies it into MeterStart or
            // MeterStop.
            _meterValue = new PortConnector(this, 16, true, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 2251799813685248d));
            _meterValue.CanChangeLimits = false;
            _meterValue.IsImportantForLogic = true;

            // Both branches create connector 17 the same way. The only difference is that the
            // fourth constructor flag becomes true from schema version 36 on.
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 36)
            {
                _cardNumber = new PortConnector(this, 17, true, true, PortConnectorValueTypes.String);
                _cardNumber.IgnoreEmptyValues = true;
            }
            else
            {
                _cardNumber = new PortConnector(this, 17, true, false, PortConnectorValueTypes.String);
                _cardNumber.IgnoreEmptyValues = true;
            }

            _maxPower = new PortConnector(this, 18, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 0, int.MaxValue));
            _maxPower.Send2Flash = true;
            _maxPower.CanChangeLimits = false;

            _energyMax = new PortConnector(this, 19, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _energyMax.Send2Flash = true;
            _energyMax.CanChangeLimits = false;

            // Connector 21 is created before connector 20. The order in ConnectorList depends on
            // the Add calls further down, not on the order of creation.
            _minPower = new PortConnector(this, 21, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 0, int.MaxValue));
            _minPower.Send2Flash = true;
            _minPower.CanChangeLimits = false;

            _chargeTimeMax = new PortConnector(this, 20, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _chargeTimeMax.Send2Flash = true;
            _chargeTimeMax.CanChangeLimits = false;

            _currentChargeRelease = new PortConnector(this, 22, false, true, PortConnectorValueTypes.Bool);
            _currentChargeRelease.Send2Flash = true;

            _cardCheckActive = new PortConnector(this, 23, false, false, PortConnectorValueTypes.Bool);
            _cardCheckActive.Send2Flash = true;

            _chargePrice = new PortConnector(this, 25, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 0, int.MaxValue));
            _chargePrice.CanChangeLimits = false;

            _chargeDuration = new PortConnector(this, 24, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _chargeDuration.CanChangeLimits = false;

            _priorityEnabled = new PortConnector(this, 26, false, true, PortConnectorValueTypes.Bool);
            _priorityEnabled.Send2Flash = true;

            _suspendCharge = new PortConnector(this, 27, false, true, PortConnectorValueTypes.Bool);
            _suspendCharge.Send2Flash = true;

            // The three trigger connectors (50 to 52) are always created, but they are added to
            // ConnectorList only from schema version 35. They are also cleared at every
            // StopTransaction.
            _triggerReset = new PortConnector(this, 50, false, true, PortConnectorValueTypes.Bool);
            _triggerReset.Send2Flash = true;

            _triggerAvailable = new PortConnector(this, 52, false, true, PortConnectorValueTypes.Bool);
            _triggerAvailable.Send2Flash = true;

            _triggerFirmware = new PortConnector(this, 51, false, true, PortConnectorValueTypes.Bool);
            _triggerFirmware.Send2Flash = true;

            _status = new PortConnector(this, 28, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, -1, 99));
            _status.CanChangeLimits = false;
            _status.IsImportantForLogic = true;

            _checkType = new PortConnector(this, 29, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 3));
            _checkType.Send2Flash = true;

            _heartBeatInterval = new PortConnector(this, 30, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _heartBeatInterval.Send2Flash = true;

            _meterValueInterval = new PortConnector(this, 31, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _meterValueInterval.Send2Flash = true;

            _stationTimeout = new PortConnector(this, 32, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            _stationTimeout.Send2Flash = true;

            _stopWithCard = new PortConnector(this, 33, false, false, PortConnectorValueTypes.Bool);
            _stopWithCard.Send2Flash = true;

            // Each of these methods creates a connector only when its field is still null. They
            // run here for every schema version, so every field is non-null even when its
            // connector is never listed. SetSerializeCompatiblity calls them again later.
            InitializePort();
            InitializePortCharge();
            InitializePortOCPP();
            InitializePortCCS();

            // These base connectors are listed for every schema version. The blocks below append
            // further groups, in list order, only when the schema version reaches the given
            // threshold.
            ConnectorList.Add(_address);
            ConnectorList.Add(_connectorId);
            ConnectorList.Add(_plugState);
            ConnectorList.Add(_meterValue);
            ConnectorList.Add(_chargePrice);
            ConnectorList.Add(_chargeDuration);
            ConnectorList.Add(_cardNumber);
            ConnectorList.Add(_maxPower);
            ConnectorList.Add(_energyMax);
            ConnectorList.Add(_minPower);
            ConnectorList.Add(_chargeTimeMax);
            ConnectorList.Add(_currentChargeRelease);
            ConnectorList.Add(_priorityEnabled);
            ConnectorList.Add(_suspendCharge);

            // Thresholds used below: 27 adds the station settings, 28 adds the OCPP group and
            // creates the OCPP connector, 29 adds the charge group, 35 adds the triggers and
            // connector name/type/slot, and 36 adds station power, authorize-all and the timeout.
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 35)
            {
                ConnectorList.Add(_triggerReset);
                ConnectorList.Add(_triggerFirmware);
                ConnectorList.Add(_triggerAvailable);
            }

            ConnectorList.Add(_cardCheckActive);
            ConnectorList.Add(_status);

            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 27)
            {
                ConnectorList.Add(_checkType);
                ConnectorList.Add(_heartBeatInterval);
                ConnectorList.Add(_meterValueInterval);
                ConnectorList.Add(_stationTimeout);
                ConnectorList.Add(_stopWithCard);
            }

            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 28)
            {
                ConnectorList.Add(_ocppEnabled);
                ConnectorList.Add(_connectorStatus);
                ConnectorList.Add(_chargingOnOff);

                // The OCPP connector exists only from schema version 28. Below that the field
                // stays null, and every path guarded by a null check on it is skipped. The port
                // hands over its own authorization, meter-value and TCP-listener methods as
                // callbacks.
                _iServerCommunication = new OCPP_ConnectorISERVER(DoAuthorizeIdToken, DoProcessMeterValues, CreateTcpServer);
                _iServerCommunication.ConnectorStatusChanged += CiEvents_ConnectorStatusChanged;
                // Starts with the same literal that DoAuthorizeIdToken accepts without any check.
                // SchemaStarted and changes to _idTag later replace it with the _idTag value.
                _iServerCommunication.RemoteStartIdTag = "MFAB";

                ConnectorList.Add(_authorizeConnector);
                ConnectorList.Add(_currentPower);
                ConnectorList.Add(_optimizerId);
                ConnectorList.Add(_optimizerRelease);
            }

            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 29)
            {
                ConnectorList.Add(_soc);
                ConnectorList.Add(_chargeAmount);
                ConnectorList.Add(_socLimit);
                ConnectorList.Add(_historyDays);
                ConnectorList.Add(_chargeDurationMax);
                ConnectorList.Add(_idTag);
            }

            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 35)
            {
                ConnectorList.Add(_connectorName);
                ConnectorList.Add(_connectorType);
                ConnectorList.Add(_ccsProtocolSlot);
            }
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 36)
            {
                ConnectorList.Add(_stationMaxPower);
                ConnectorList.Add(_authorizeAll);
                ConnectorList.Add(_timeOut);
            }

            // Checked only once, at construction. A directory created afterwards has no effect
            // until a new port is built.
            _enableComandoTrace = System.IO.Directory.Exists(@"c:\work\request_ok");

        }


        #endregion

        #region Properties

        /// <summary>
        /// Exposes the shared record that the Prepare methods fill and that ConnectorValueChanged
        /// sends.
        /// </summary>
        public ChargePointPortData ChargePointData { get { return _data; } }

        /// <summary>
        /// Gives the base class the same ChargePointPortData instance, tagged as ChargePointData
        /// configuration.
        /// </summary>
        protected override ISerializeMfc DataObject { get { return _data; } }
        protected override Lorralor.Assemble.Model.Communication.ConfigProperties ConfigProperty { get { return Lorralor.Assemble.Model.Communication.ConfigProperties.ChargePointData; } }

        private OCPP_ConnectorISERVER _iServerCommunication;

        public long? StartTicks { get; set; }
        public long? OnDelayTicks { get; set; }
        public long? OffDelayTicks { get; set; }


        #endregion		// Properties

        /// <summary>
        /// Factory passed to the OCPP connector. For an ISERVER connector it returns a TCP server
        /// that listens on every local address at that connector's LocalProcessorPort. For any
        /// other connector type it returns null.
        /// </summary>
        private static IOCPP_Listener CreateTcpServer(OCPP_Manager manager, OCPP_ConnectorBase conector, CreateNewChargePointDelegate createNewChargePoint)
        {
            // vom ISERVER wird eine TCP-Verbindung vorausgesetzt.
            OCPP_ConnectorISERVER iServer = conector as OCPP_ConnectorISERVER;
            if (iServer != null)
            {
                return new OCPP_TcpServer(manager, new System.Net.IPEndPoint(System.Net.IPAddress.Any, iServer.LocalProcessorPort), null);
            }
            return null;
        }

        /// <summary>
        /// Creates the OCPP group, connectors 34 to 40. Only null fields are filled, so a repeated
        /// call from SetSerializeCompatiblity keeps the existing instances.
        /// </summary>
        private void InitializePort()
        {
            if (_ocppEnabled == null)
            {
                _ocppEnabled = new PortConnector(this, 34, false, false, PortConnectorValueTypes.Bool);
                _ocppEnabled.Send2Flash = true;
            }
            if (_connectorStatus == null)
            {
                // Connector 35 takes ConnectorStatusID from the OCPP connector in
                // CiEvents_ConnectorStatusChanged. It is not sent to flash.
                _connectorStatus = new PortConnector(this, 35, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, -1, 10));
                _connectorStatus.Send2Flash = false;
                _connectorStatus.CanChangeLimits = false;
            }
            if (_chargingOnOff == null)
            {
                _chargingOnOff = new PortConnector(this, 36, true, false, PortConnectorValueTypes.Bool);
                _chargingOnOff.Send2Flash = false;
            }
            if (_authorizeConnector == null)
            {
                _authorizeConnector = new PortConnector(this, 37, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 16));
                _authorizeConnector.Send2Flash = false;
            }
            if (_currentPower == null)
            {
                _currentPower = new PortConnector(this, 38, true, true, new PortConnectorValues(PortConnectorValueTypes.Number, 3, -1000, 1000));
                _currentPower.Send2Flash = false;
            }
            if (_optimizerId == null)
            {
                _optimizerId = new PortConnector(this, 39, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 99));
                _optimizerId.Send2Flash = true;
            }
            if (_optimizerRelease == null)
            {
                _optimizerRelease = new PortConnector(this, 40, false, true, PortConnectorValueTypes.Bool);
                _optimizerRelease.Send2Flash = true;
            }
        }

        /// <summary>
        /// Creates the charge group, connectors 41 to 46. The upper limit of _historyDays comes
        /// from DatePortMfc._maxDays, and _chargeDurationMax is capped at 1440.
        /// </summary>
        private void InitializePortCharge()
        {
            if (_soc == null)
            {
                _soc = new PortConnector(this, 41, true, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 100));
                _soc.Send2Flash = false;
            }
            if (_socLimit == null)
            {
                _socLimit = new PortConnector(this, 42, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 100));
                _socLimit.Send2Flash = true;
            }
            if (_historyDays == null)
            {
                _historyDays = new PortConnector(this, 43, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1, DatePortMfc._maxDays));
                _historyDays.Send2Flash = true;
                _historyDays.CanChangeLimits = false;
            }
            if (_chargeDurationMax == null)
            {
                _chargeDurationMax = new PortConnector(this, 44, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1440));
                _chargeDurationMax.Send2Flash = true;
                _chargeDurationMax.CanChangeLimits = false;
            }
            if (_chargeAmount == null)
            {
                _chargeAmount = new PortConnector(this, 45, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 2251799813685248d));
                _chargeAmount.Send2Flash = false;
                _chargeAmount.CanChangeLimits = false;
            }
            if (_idTag == null)
            {
                _idTag = new PortConnector(this, 46, false, false, PortConnectorValueTypes.String);
                _idTag.Send2Flash = true;
                _idTag.IgnoreEmptyValues = true;
                // The default id tag is the same literal as the initial RemoteStartIdTag, so an
                // unchanged _idTag keeps remote starts on the literal that authorization always
                // accepts.
                _idTag.Value = new DoubleN("MFAB");
            }
        }

        /// <summary>
        /// Creates connectors 47 to 49 for the connector type (0 to 3), the connector name and the
        /// slot flag.
        /// </summary>
        private void InitializePortOCPP()
        {
            if (_connectorType == null)
            {
                _connectorType = new PortConnector(this, 47, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 3));
                _connectorType.Send2Flash = true;
            }
            if (_connectorName == null)
            {
                _connectorName = new PortConnector(this, 48, false, false, PortConnectorValueTypes.String);
                _connectorName.Send2Flash = true;
                _connectorName.IgnoreEmptyValues = true;
            }
            if (_ccsProtocolSlot == null)
            {
                _ccsProtocolSlot = new PortConnector(this, 49, false, true, PortConnectorValueTypes.Bool);
                _ccsProtocolSlot.Send2Flash = true;
            }
        }

        /// <summary>
        /// Creates connectors 53 to 55. Only _timeOut gets a default value and is sent to flash.
        /// </summary>
        private void InitializePortCCS()
        {
            if (_stationMaxPower == null)
            {
                _stationMaxPower = new PortConnector(this, 53, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            }
            if (_authorizeAll == null)
            {
                _authorizeAll = new PortConnector(this, 54, true, false, PortConnectorValueTypes.Bool);
            }
            if (_timeOut == null)
            {
                _timeOut = new PortConnector(this, 55, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 5, 120));
                // With this default, SchemaStarted computes 15 * 1000 = 15000 ms as the
                // authorization timeout.
                _timeOut.Value = 15;
                _timeOut.CanChangeLimits = false;
                _timeOut.Send2Flash = true;
            }
        }

        /// <summary>
        /// Besides the base trace flag, the setter also switches TraceChargingPoint on the OCPP
        /// connector, when one exists.
        /// </summary>
        public override bool Trace
        {
            get
            {
                return base.Trace;
            }
            set
            {
                base.Trace = value;
                if (_iServerCommunication != null)
                {
                    _iServerCommunication.TraceChargingPoint = value;
                }
            }
        }
        /// <summary>
        /// Returns the optimizer id truncated to an int, for example 3.7 becomes 3. Returns 0
        /// whenever HasValueGT0 does not hold.
        /// </summary>
        int IChargeOptimizerBase.OptimizerId
        {
            get
            {
                return _optimizerId.Value.HasValueGT0 ? (int)((double)_optimizerId.Value) : 0;
            }
        }
        bool IChargePoint.ChargeWithPriority
        {
            get
            {
                return _priorityEnabled.Value.HasValueGT0;
            }
        }
        /// <summary>
        /// Returns the raw value of _currentPower, or 0 when it has none. PrepareChargePrice scales
        /// the same value by 1000 for CurrentPowerW.
        /// </summary>
        double IChargePoint.CurrentPower
        {
            get
            {
                if (_currentPower.Value.HasValue)
                {
                    return _currentPower.Value.Value;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// The setter writes the connector's own Max or Min, not fixed numbers, so the bool
        /// connector's limits decide the stored value. The getter reads true back for any value
        /// that satisfies HasValueGT0.
        /// </summary>
        bool IChargePoint.OptimizerRelease
        {
            get
            {
                return _optimizerRelease.Value.HasValueGT0;
            }
            set
            {
                _optimizerRelease.Value = value ? _optimizerRelease.Max : _optimizerRelease.Min;
            }
        }


        public override void OnInitializePort()
        {
            base.OnInitializePort();
        }


        /// <summary>
        /// Set when _optimizerId is positive, at schema start or on change. Cleared when the id
        /// stops being positive and on Dispose. ConnectorValueChanged calls Start, Remove and
        /// PriorityChanged on it.
        /// </summary>
        private IChargeOptimizer _optimizer;


        /// <summary>
        /// Order of steps: the base start, then the _data refresh and optional Init send inside the
        /// port monitor, then the timeout, then the OCPP start, then the optimizer lookup. The id
        /// tag is applied before _iServerCommunication.SchemaStarted so the connector starts with
        /// it.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            if (Trace)
            {
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Start" + (_enableComandoTrace ? " ||Debugging " : "") + "MFC SWV: " + FunctionBlock.Schema.VersionNumber.ToString() + "  ");
            }
            PortMonitorEnter();
            try
            {
                PrepareConnectorConfiguration();
                // DataType is set after PrepareConnectorConfiguration, so an Init send carries the
                // current configuration values.
                _data.DataType = ChargePointDataType.Init;
                if (FreigabeEuI)
                {
                    // Inbetriebnahme, Wenn die Freigabe schon im Programm ist, muss diese auch gesendet werden.
                    base.SendToServer();
                }
            }
            finally
            {
                PortMonitorExit();
            }
            // Converts seconds to milliseconds, for example 20 gives 20000. Zero, a negative value
            // or no value falls back to 30000. ConnectorValueChanged repeats this when _timeOut
            // changes.
            if (_timeOut.Value.HasValueGT0)
            {
                _transactionTimeOut = (int)_timeOut.Value.Value * 1000;
            }
            else
            {
                _transactionTimeOut = 30000;
            }
            // The OCPP connector is started only when _ocppEnabled holds a positive value.
            // Otherwise it stays stopped until ConnectorValueChanged enables it.
            if (_iServerCommunication != null && _ocppEnabled != null)
            {
                if (_ocppEnabled.Value.HasValueGT0)
                {
                    if (_idTag.Value.HasValue)
                    {
                        _iServerCommunication.RemoteStartIdTag = _idTag.Value.ToString();
                    }
                    _iServerCommunication.SchemaStarted();
                }
            }
            // Asks the schema for the optimizer that belongs to this port. The result may be null,
            // which the later calls check.
            if (_optimizerId.Value.HasValueGT0)
            {
                if (Trace)
                {
                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer-ID:" + _optimizerId.Value.ToString() + "  Station:" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString());
                }
                _optimizer = FunctionBlock.Schema.GetChargePortOptimizer(this);
            }
        }
        /// <summary>
        /// Stops the OCPP connector after the base class, when one exists.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            if (_iServerCommunication != null)
            {
                _iServerCommunication.SchemaStopping();
            }
        }

        /// <summary>
        /// Last known client connection state. It lets the handler log only real transitions
        /// between connected and disconnected.
        /// </summary>
        private bool _stationOn;
        /// <summary>
        /// Runs on each ConnectorStatusChanged event from the OCPP connector. Only while a client
        /// is connected and ConnectorID is 0 or more is ConnectorStatusID copied into
        /// _connectorStatus. The card number reset and the SOC copy below happen on every event.
        /// </summary>
        private void CiEvents_ConnectorStatusChanged(object sender, EventArgs e)
        {
            if (Trace)
            {
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " ConnectorStatusChanged");
            }
            bool state = _iServerCommunication.ClientIsConnected;
            if (state != _stationOn)
            {
                _stationOn = state;
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString() + (_stationOn ? " Connected" : "Disconnected") + "..");
            }
            if (state == true)
            {
                if (_iServerCommunication.ConnectorID >= 0)
                {
                    _connectorStatus.Value = _iServerCommunication.ConnectorStatusID;
                }
            }
            if (Trace)
            {
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString() + " ConnectorStatus " + _iServerCommunication.ConnectorStatus);
            }
            // Puts the fixed literal into the card number on each status event. The cardCheck test
            // in ConnectorValueChanged excludes this literal, so the value does not lead to a
            // CardCheck record.
            _cardNumber.Value = new DoubleN("MFAB");
            // SOC from the OCPP connector is copied only when SinkConnectionsCount is 0 and a
            // value is present.
            if (_soc.SinkConnectionsCount == 0)
            {
                if (_iServerCommunication.SOC.HasValue)
                {
                    _soc.Value = _iServerCommunication.SOC.Value;

                }
            }
        }
        /// <summary>
        /// Called by the OCPP connector with a batch of meter values. Each pass fills one connector
        /// from one measurand: SOC into _soc (only while _soc is not connected),
        /// EnergyActiveImportRegister into _meterValue and PowerActiveImport into _currentPower
        /// (only while SinkConnectionsCount is 0). Values are applied in batch order, so the last
        /// parsable one stays.
        /// </summary>
        public void DoProcessMeterValues(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues)
        {
            if (Trace)
            {
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "DoProcessMeterValues");
            }
            if (_soc != null && !_soc.IsConnected)
            {
                foreach (MeterValue meterValue in meterValues)
                {
                    // Takes only the first sampled value of that measurand per meter value. Values
                    // missing or not parsable by double.TryParse, which uses the current culture's
                    // number format, are skipped.
                    SampledValue sampledValue = meterValue.SampledValues.Where((SampledValue f) => f.Measurand == Measurand.SOC).FirstOrDefault();
                    double value;
                    if (sampledValue != null && double.TryParse(sampledValue.Value, out value))
                    {
                        // Uses the meter value's own timestamp, so the connector keeps the
                        // station's sample time instead of the arrival time.
                        _soc.ChangeValue(value, meterValue.Timestamp.Ticks);
                    }
                }
            }
            if (_meterValue != null && _meterValue.SinkConnectionsCount == 0)
            {
                foreach (MeterValue meterValue in meterValues)
                {
                    SampledValue sampledValue = meterValue.SampledValues.Where((SampledValue f) => f.Measurand == Measurand.EnergyActiveImportRegister).FirstOrDefault();
                    double value;
                    if (sampledValue != null && double.TryParse(sampledValue.Value, out value))
                    {
                        // Example: two entries carrying "1200" and "1250" leave _meterValue at
                        // 1250 with the second timestamp.
                        _meterValue.ChangeValue(value, meterValue.Timestamp.Ticks);
                    }
                }
            }
            if (_currentPower != null && _currentPower.SinkConnectionsCount == 0)
            {
                foreach (MeterValue meterValue in meterValues)
                {
                    SampledValue sampledValue = meterValue.SampledValues.Where((SampledValue f) => f.Measurand == Measurand.PowerActiveImport).FirstOrDefault();
                    double value;
                    if (sampledValue != null && double.TryParse(sampledValue.Value, out value))
                    {
                        _currentPower.ChangeValue(value, meterValue.Timestamp.Ticks);
                    }
                }
            }
        }
        /// <summary>
        /// Authorization callback from the OCPP connector. The fixed literal is accepted at once. A
        /// start request is accepted when authorize-all is set, or when the charge release changes
        /// within the timeout. Any other request takes a dialog slot, sends an Authorize record and
        /// waits for the server to answer through _authorizeConnector. Accepted answers expire
        /// after one hour and blocked ones after one minute.
        /// </summary>
        public IdTagInfo DoAuthorizeIdToken(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction)
        {
            try
            {
                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> " + token.ToString() + "<<");
                // This literal is also the default remote-start id tag, so remote starts issued
                // with it pass without a server round trip.
                if (token.ToString().Equals("MFAB"))
                {
                    return new IdTagInfo(AuthorizationStatus.Accepted, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);
                }
                if (startTransaction)
                {
                    if (_authorizeAll != null && _authorizeAll.Value.HasValueGT0)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " CardCheckActive Skip Code >> " + token.ToString() + "<<");
                        }
                        return new IdTagInfo(AuthorizationStatus.Accepted, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);
                    }
                    if (Trace)
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> " + token.ToString() + " << no CardCheckActive");
                    }
                    // The card number is written without a signal, and only if it differs. The
                    // explicit ConnectorValueChanged call below then does the processing exactly
                    // once.
                    if (!(_cardNumber.Value.IsString && _cardNumber.Value.ToString() == token.ToString()))
                    {
                        _cardNumber.ChangeValueWithoutSignal(new DoubleN(token.ToString()), DateTime.UtcNow.Ticks);
                    }
                    // Snapshot of the release before waiting. Acceptance requires the release to
                    // differ after the wait, for example false before and true after. A Set that
                    // leaves the release unchanged, such as a release already true, ends in
                    // Blocked.
                    bool currentChargeRelease = _currentChargeRelease.Value.HasValueGT0;
                    // Reset before the card check is triggered, so a Set left over from earlier
                    // cannot end this wait at once.
                    _chargeRelease.Reset();
                    // Runs this port's own change handling for the card number. When the schema is
                    // fully running and the plug state is positive, that handling builds a
                    // CardCheck record.
                    ConnectorValueChanged(_cardNumber);
                    if (Trace)
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " DoAuthorizeIdToken >> " + token.ToString() + " << _chargeRelease.WaitOne");
                    }
                    // Waits at most _transactionTimeOut ms. A timeout falls through to the
                    // one-minute Blocked answer.
                    if (_chargeRelease.WaitOne(_transactionTimeOut))
                    {
                        if (_currentChargeRelease.Value.HasValueGT0 != currentChargeRelease)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " DoAuthorizeIdToken >> Card " + token.ToString() + " << Accepted");
                            }
                            return new IdTagInfo(AuthorizationStatus.Accepted, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);
                        }
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " DoAuthorizeIdToken >> Card " + token.ToString() + "<< Invalid");
                        }
                        return new IdTagInfo(AuthorizationStatus.Blocked, new DateTime?(DateTime.UtcNow.AddMinutes(1.0)), null);
                    }
                    return new IdTagInfo(AuthorizationStatus.Blocked, new DateTime?(DateTime.UtcNow.AddMinutes(1.0)), null);
                }
                else
                {
                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken>>" + token.ToString() + "<< ChargeDuration Request");
                    // This path serves requests that are not transaction starts. It runs a dialog
                    // with the server, identified by a slot number.
                    int idx = 0;
                    PortMonitorEnter();
                    try
                    {
                        // The card number goes through DoPortBaseConnectorValueChanged, not
                        // through this class's ConnectorValueChanged, so no CardCheck or
                        // DataChange record is built for it here.
                        _cardNumber.ChangeValueWithoutSignal(new DoubleN(token.ToString()), DateTime.UtcNow.Ticks);
                        DoPortBaseConnectorValueChanged(_cardNumber);
                        // Finds the first free slot. For example, with slots 0 and 1 busy, idx is
                        // 2 and the server is sent ConnectorId 3.
                        while (_transactionDialogEvents[idx] != null)
                        {
                            idx++;
                        }

                        _transactionDialogEvents[idx] = new AutoResetEvent(false);
                        PrepareAddress();
                        // ConnectorId now carries the slot number plus one instead of
                        // _connectorId. The next PrepareConnectorConfiguration call puts the
                        // configured id back.
                        _data.ConnectorId = idx + 1;
                        _data.CardNumber = token.ToString();
                        _data.CardCheckActive = true;
                        PrepareStatus();
                        _data.CheckType = 0;
                        _data.DataType = ChargePointDataType.Authorize;
                        SendToServer();
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> Connector:" + idx.ToString() + "<< Card " + token.ToString() + " << Send");

                    }
                    finally
                    {
                        PortMonitorExit();
                    }

                    // The wait happens after PortMonitorExit, so ConnectorValueChanged, which
                    // enters the port monitor itself, is not held up by this request while it
                    // waits.
                    if (_transactionDialogEvents[idx].WaitOne(_transactionTimeOut))
                    {

                        // The slot is disposed and freed on both outcomes, so it can be reused by
                        // the next request.
                        _transactionDialogEvents[idx].Dispose();
                        _transactionDialogEvents[idx] = null;
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> Connector:" + idx.ToString() + "<< Card " + token.ToString() + " << Accepted");

                        return new IdTagInfo(AuthorizationStatus.Accepted, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);
                    }
                    _transactionDialogEvents[idx].Dispose();
                    _transactionDialogEvents[idx] = null;
                    // After a timeout, a matching request file can still accept the card, but only
                    // when the file-based check was enabled at construction.
                    if (_enableComandoTrace && RequestFileExists(token.ToString()))
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> CheckFile:" + token.ToString() + "<< ");
                        return new IdTagInfo(AuthorizationStatus.Accepted, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);

                    }
                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> Connector:" + idx.ToString() + "<< Card " + token.ToString() + " << Blocked");

                    return new IdTagInfo(AuthorizationStatus.Blocked, new DateTime?(DateTime.UtcNow.AddMinutes(1.0)), null);
                }
            }
            catch (Exception ex)
            {
                // Any exception answers Blocked, with a one-hour expiry instead of the one minute
                // used on the other Blocked paths.
                LogMfc.DebugExc("ChargePointPortMfc " + Name + ": DoAuthorizeIdToken" + _iServerCommunication.ChargePointID + " >> " + token.ToString(), ex);
                return new IdTagInfo(AuthorizationStatus.Blocked, new DateTime?(DateTime.UtcNow.AddHours(1.0)), null);
            }
        }


        /// <summary>
        /// Central change handler, run inside the port monitor. It maps connector changes to the
        /// OCPP connector, updates the trigger count, refreshes _data, drives the optimizer and
        /// wakes waiting authorizations. It then chooses a record type and forwards to the base
        /// class. Exceptions are reported through MsgMfc instead of being thrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            PortMonitorEnter();
            try
            {
                if (Trace)
                {
                    string schemaState = (FunctionBlock == null || FunctionBlock.Schema == null) ? string.Empty :
                        (FunctionBlock.Schema.IsRunning ? " IsRunning" : "") +
                      (FunctionBlock.Schema.IsStarting ? " IsStarting" : "") +
                        (FunctionBlock.Schema.StartCompleted ? " StartCompleted" : "") +
                        (FunctionBlock.Schema.IsLoading ? " IsLoading" : "");

                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + connector.ConID.ToString() + " SchemaState:" + schemaState + "  Value:" + (!connector.Value.HasValue ? "NULL" : connector.Value.ToString()) + "");
                }
                // Recomputes the authorization timeout on change, with the same 30000 ms fallback
                // as SchemaStarted.
                if (connector == _timeOut)
                {
                    if (_timeOut.Value.HasValueGT0)
                    {
                        _transactionTimeOut = (int)_timeOut.Value.Value * 1000;
                    }
                    else
                    {
                        _transactionTimeOut = 30000;
                    }
                }
                if (_iServerCommunication != null)
                {
                    // Enabling or disabling OCPP follows whether _ocppEnabled holds a positive
                    // value.
                    if (connector == _ocppEnabled)
                    {
                        if (_ocppEnabled.Value.HasValueGT0)
                        {
                            _iServerCommunication.Enabled = true;
                        }
                        else
                        {
                            _iServerCommunication.Enabled = false;
                        }
                    }
                    else if (_iServerCommunication.Enabled && connector == _chargingOnOff && _chargingOnOff.Value.HasValue)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": ConnectorValueChanged ChargingOnOff:" + connector.Value.HasValueGT0.ToString());
                        }
                        if (_chargingOnOff.Value.HasValueGT0)
                        {
                            _iServerCommunication.ChargingOnOff = true;
                        }
                        else
                        {
                            _iServerCommunication.ChargingOnOff = false;
                        }
                    }
                    else if (connector == _idTag)
                    {
                        if (_idTag.Value.HasValue)
                        {
                            _iServerCommunication.RemoteStartIdTag = _idTag.Value.ToString();
                        }

                        return;
                    }
                    else if (_iServerCommunication.Enabled && connector == _triggerReset && _triggerReset.Value.HasValueGT0)
                    {
                        _iServerCommunication.SoftReset = true;
                    }
                }
                // Counting is independent of the schema state, so changes made while loading or
                // starting also use up the count.
                if (_triggerCountDown > 0 &&
                    (
                        connector == Trigger ||
                        connector == _address ||
                        connector == _connectorId ||
                        connector == _plugState ||
                        connector == _status
                    )
                )
                {
                    _triggerCountDown--;
                }
                // Refreshes every field of _data on each change, before any record type is chosen.
                PrepareConnectorConfiguration();

                // While the plug state is positive, a positive suspend removes the port from the
                // optimizer and anything else starts it. While not plugged and the schema is fully
                // started, a positive value on these three connectors is forced back to 0.
                if (connector == _currentChargeRelease || connector == _priorityEnabled || connector == _suspendCharge)
                {
                    bool releaseChanged = connector == _currentChargeRelease;
                    if (_plugState.Value.HasValueGT0)
                    {
                        if (_suspendCharge.Value.HasValueGT0)
                        {
                            if (_optimizer != null)
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug("ChargePointPortMfc " + Name + ": ConnectorValueChanged>> Remove " + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID);
                                }
                                _optimizer.Remove(this);
                            }
                        }
                        else if (_optimizer != null)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": ConnectorValueChanged>> Start " + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID);
                            }
                            _optimizer.Start(this);
                        }
                    }
                    else if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning && FunctionBlock.Schema.StartCompleted)
                    {
                        if (connector.Value.HasValueGT0)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " ConnectorValueChanged>> Disabled");
                            }
                            connector.Value = 0;
                        }
                        else if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " ConnectorValueChanged>> Enabled");
                        }
                    }
                    // The release is signalled after any reset to 0, so the waiting start
                    // authorization compares against the final value. An unplugged port with a
                    // snapshot of false therefore gets Blocked.
                    if (releaseChanged)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID + " ConnectorValueChanged>> ChargeRelease");
                        }
                        _chargeRelease.Set();
                    }
                }
                else
                {
                    // A positive value n signals slot n-1, for example 3 wakes slot 2. Writing -1
                    // afterwards means a repeat of the same number is a new change.
                    if (connector == _authorizeConnector && _authorizeConnector.Value.HasValueGT0)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _authorizeConnector.Value.ToString() + " ConnectorValueChanged>> ChargeRelease");
                        }
                        int idx = (int)(double)_authorizeConnector.Value - 1;
                        if (idx < _transactionDialogEvents.Length && _transactionDialogEvents[idx] != null)
                        {
                            _transactionDialogEvents[idx].Set();
                        }
                        _authorizeConnector.Value = -1;
                    }
                    else if (connector == _authorizeAll && _authorizeAll.Value.HasValueGT0)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + "-" + _authorizeAll.Value.ToString() + " ConnectorValueChanged>> AuthorizeAll");
                        }
                        AutoResetEvent dialogEvent = _transactionDialogEvents.FirstOrDefault((AutoResetEvent f) => f != null);
                        if (dialogEvent != null)
                        {
                            dialogEvent.Set();
                        }
                        _chargeRelease.Set();
                        _currentChargeRelease.Value = _currentChargeRelease.Max;
                    }
                    else if (connector == _optimizerId)
                    {
                        if (connector.Value.HasValueGT0)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer-ID:" + connector.Value.ToString() + " Add Station:" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString());
                            }
                            _optimizer = FunctionBlock.Schema.GetChargePortOptimizer(this);
                        }
                        else if (_optimizer != null)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer-ID:" + connector.Value.ToString() + " Remove Station:" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString());
                            }
                            FunctionBlock.Schema.RemoveChargePortOptimizer(this);
                            _optimizer = null;
                        }
                    }
                }

                // Sets Current from the plug state. Unplugging also removes the port from the
                // optimizer and sets the release to Min, which applies only while an optimizer is
                // attached.
                if (connector == _plugState)
                {
                    if (_plugState.Value.HasValue)
                    {
                        if (_plugState.Value.HasValueGT0)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + (_iServerCommunication != null ? _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID : string.Empty) + " ConnectorValueChanged>> Charging");
                            }
                            Current.Value = 100;
                        }
                        else
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + (_iServerCommunication != null ? _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID : string.Empty) + " ConnectorValueChanged>> Not charging");
                            }
                            Current.Value = 0;
                            if (_optimizer != null)
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer Remove " + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID);
                                }
                                _optimizer.Remove(this);
                                _currentChargeRelease.Value = _currentChargeRelease.Min;
                            }
                        }
                    }
                    else
                    {
                        Current.Value = NullReasons.NotAvailable;
                    }
                }
                if (connector == _priorityEnabled && _optimizer != null)
                {
                    if (Trace)
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer PriorityChanged " + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID);
                    }
                    _optimizer.PriorityChanged(this);
                }

                // DataChange is the default. The block below runs only when the schema is running,
                // start has completed, and it is neither starting nor loading. Otherwise the
                // change goes straight to DoPortBaseConnectorValueChanged.
                _data.DataType = ChargePointDataType.DataChange;
                if (FunctionBlock != null &&
                     FunctionBlock.Schema != null &&
                     FunctionBlock.Schema.IsRunning &&
                    !FunctionBlock.Schema.IsStarting &&
                     FunctionBlock.Schema.StartCompleted &&
                    !FunctionBlock.Schema.IsLoading)
                {
                    // A card check needs a card number change with a value that is not blank, not
                    // one of the two excluded literals, and arrives while the plug state is
                    // positive.
                    bool cardCheck = connector == _cardNumber &&
                        _cardNumber.Value.HasValue &&
                        _cardNumber.Value.ToString() != "MFAB" &&
                         _cardNumber.Value.ToString() != "0000000000000000" &&
                         !string.IsNullOrWhiteSpace(_cardNumber.Value.ToString())
                        && _plugState.Value.HasValueGT0;

                    // Plugging in starts a transaction with a new Guid and an empty card number.
                    // Unplugging produces StopTransaction, and the fields are cleared after the
                    // send.
                    if (connector == _plugState)
                    {

                        if (_plugState.Value.HasValueGT0)
                        {
                            _data.DataType = ChargePointDataType.StartTransaction;
                            _data.TransactionId = Guid.NewGuid();
                            _data.CardNumber = string.Empty;
                        }
                        else
                        {
                            _data.DataType = ChargePointDataType.StopTransaction;
                        }
                    }
                    else if (connector == _status)
                    {
                        _data.DataType = ChargePointDataType.StatusUpdate;
                    }
                    else if (cardCheck)
                    {
                        _data.DataType = ChargePointDataType.CardCheck;


                        // When the file-based check is enabled and a file matches the card, the
                        // release is set to Max directly, which also wakes a waiting start
                        // authorization.
                        if (_enableComandoTrace && RequestFileExists(_cardNumber.Value.ToString()))
                        {
                            LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + _iServerCommunication.ChargePointID + " DoAuthorizeIdToken >> CheckFile:" + _cardNumber.Value.ToString() + "<< ");
                            _currentChargeRelease.Value = _currentChargeRelease.Max;
                        }

                    }
                    if (Trace)
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector" + connector.ConID.ToString() + " ConnectorValueChanged>>" + _data.DataType.ToString());
                    }
                    // Once the count is 0, changes to the five key connectors and card checks go
                    // through base.ConnectorValueChanged with the prepared record. All other
                    // changes take DoPortBaseConnectorValueChanged. While the count is above 0, a
                    // running schema forwards nothing to the base class.
                    if (_triggerCountDown == 0)
                    {
                        if (connector == Trigger ||
                            connector == _address ||
                            connector == _connectorId ||
                            connector == _plugState ||
                            connector == _status ||
                            cardCheck)
                        {
                            if (Trace)
                            {
                                _data.LogDebugInfo();
                            }
                            _data.Trace = Trace;
                            base.ConnectorValueChanged(connector);

                        }
                        else
                        {
                            DoPortBaseConnectorValueChanged(connector);
                        }
                    }
                    else if (Trace)
                    {
                        LogMfc.Debug("ChargePointPortMfc " + Name + ": Connector:" + connector.ConID.ToString() + " DataType:" + _data.DataType.ToString() + " CountDown:" + _triggerCountDown.ToString());
                    }
                    // This cleanup runs after the send, so the StopTransaction record still
                    // carries the transaction id and card number. The control flags are then
                    // cleared, and the card number is set to Unknown.
                    if (_data.DataType == ChargePointDataType.StopTransaction)
                    {
                        _data.TransactionId = Guid.Empty;
                        _data.CardNumber = string.Empty;
                        _currentChargeRelease.Value = 0;
                        _suspendCharge.Value = 0;
                        if (_triggerReset != null)
                        {
                            _triggerReset.Value = 0;
                        }
                        if (_triggerFirmware != null)
                        {
                            _triggerFirmware.Value = 0;
                        }
                        if (_triggerAvailable != null)
                        {
                            _triggerAvailable.Value = 0;
                        }
                        _priorityEnabled.Value = 0;
                        _cardNumber.Value = NullReasons.Unknown;
                    }
                }
                else
                {
                    DoPortBaseConnectorValueChanged(connector);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Rejects null and any name containing characters from Path.GetInvalidFileNameChars, which
        /// on Windows include the directory separators. It then tests for a file whose path is a
        /// fixed prefix concatenated with the card number.
        /// </summary>
        private static bool RequestFileExists(string cardNumber)
        {
            if (cardNumber == null || cardNumber.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            return File.Exists(@"c:\work\request_ok" + cardNumber);
        }

        /// <summary>
        /// Address runs before ConnectorId, and both push their results into the OCPP connector.
        /// PrepareChargePrice runs last, so its ChargePrice and ChargeDuration values are the ones
        /// left in _data.
        /// </summary>
        private void PrepareConnectorConfiguration()
        {
            PrepareAddress();
            PrepareConnectorId();
            PrepareStopCondition();
            PrepareCardNumber();
            PrepareCardCheckActive();
            PrepareStatus();
            PrepareCheckType();
            PrepareChargePrice();
        }
        /// <summary>
        /// Fills the measurement fields using fallback values. SOC becomes 255, MaxPowerW becomes
        /// -1, and ChargeDuration and MeterValue become -1 when missing. CurrentPowerW is the value
        /// times 1000, truncated, so 7.4 gives 7400. Zero or negative power, although -1000 is
        /// allowed, gives 0.
        /// </summary>
        private void PrepareChargePrice()
        {
            if (_chargePrice.Value.HasValueGT0)
            {
                _data.ChargePrice = _chargePrice.Value.Value;
            }
            else
            {
                _data.ChargePrice = 0;
            }
            if (_chargeAmount.Value.HasValueGT0)
            {
                _data.ChargeAmount = (long)_chargeAmount.Value.Value;
            }
            else
            {
                _data.ChargeAmount = 0;
            }
            if (_soc.Value.HasValueGT0)
            {
                // The SOC connector is limited to 0 through 100, so the byte cast holds it. 255
                // stands for no positive SOC.
                _data.SOC = (byte)_soc.Value.Value;
            }
            else
            {
                _data.SOC = 255;
            }
            if (_currentPower.Value.HasValueGT0)
            {
                _data.CurrentPowerW = (int)(_currentPower.Value.Value * 1000);
            }
            else
            {
                _data.CurrentPowerW = 0;
            }
            if (_stationMaxPower != null)
            {
                if (_stationMaxPower.Value.HasValueGT0)
                {
                    _data.MaxPowerW = (int)_stationMaxPower.Value.Value;
                }
                else
                {
                    _data.MaxPowerW = -1;
                }
            }
            else
            {
                _data.MaxPowerW = -1;
            }
            // Unlike the fields above, ChargeDuration and MeterValue test only HasValue, so a
            // value of 0 is passed through unchanged.
            if (_chargeDuration.Value.HasValue)
            {
                _data.ChargeDuration = (int)_chargeDuration.Value.Value;
            }
            else
            {
                _data.ChargeDuration = -1;
            }
            if (_meterValue.Value.HasValue)
            {
                _data.MeterValue = (long)_meterValue.Value.Value;
            }
            else
            {
                _data.MeterValue = -1;
            }

        }
        /// <summary>
        /// Copies the address into _data.Name and the OCPP ChargePointID. Connector name and type
        /// fall back to an empty string and 0 when their connector is null or has no value.
        /// </summary>
        private void PrepareAddress()
        {
            if (_address.Value.HasValue)
            {
                _data.Name = _address.Value.ToString();
            }
            else
            {
                _data.Name = string.Empty;
            }

            if (_iServerCommunication != null)
            {
                _iServerCommunication.ChargePointID = _data.Name;
            }

            if (_connectorName != null)
            {
                if (_connectorName.Value.HasValue)
                {
                    _data.ConnectorName = _connectorName.Value.ToString();
                }
                else
                {
                    _data.ConnectorName = string.Empty;
                }

            }
            else
            {
                _data.ConnectorName = string.Empty;
            }

            if (_connectorType != null)
            {
                if (_connectorType.Value.HasValue)
                {
                    _data.ConnectorType = (byte)_connectorType.Value.Value;
                }
                else
                {
                    _data.ConnectorType = 0;
                }

            }
            else
            {
                _data.ConnectorType = 0;
            }
        }

        /// <summary>
        /// A missing value and a non-positive value both give false.
        /// </summary>
        private void PrepareCardCheckActive()
        {
            if (_cardCheckActive.Value.HasValue)
            {
                _data.CardCheckActive = _cardCheckActive.Value.HasValueGT0;
            }
            else
            {
                _data.CardCheckActive = false;
            }
        }
        /// <summary>
        /// A missing connector id falls back to 1, the lower limit of _connectorId. The OCPP
        /// connector gets the same id.
        /// </summary>
        private void PrepareConnectorId()
        {
            if (_connectorId.Value.HasValue)
            {
                _data.ConnectorId = (int)_connectorId.Value.Value;
            }
            else
            {
                _data.ConnectorId = 1;
            }
            if (_iServerCommunication != null)
            {
                _iServerCommunication.ConnectorID = _data.ConnectorId;
            }
        }
        /// <summary>
        /// The check type is limited to 0 through 3, so the byte cast holds it. A missing value
        /// gives 0.
        /// </summary>
        private void PrepareCheckType()
        {
            if (_checkType.Value.HasValue)
            {
                _data.CheckType = (byte)_checkType.Value.Value;
            }
            else
            {
                _data.CheckType = 0;
            }
        }
        /// <summary>
        /// A missing status is sent as -1, which is also the lower limit of the _status connector.
        /// </summary>
        private void PrepareStatus()
        {
            if (_status.Value.HasValue)
            {
                _data.Status = (int)_status.Value.Value;
            }
            else
            {
                _data.Status = -1;
            }
        }
        /// <summary>
        /// Stamps times from the plug state. Because this runs on every change, StartTime is
        /// re-stamped with the current UTC time on each change while plugged, and StopTime on each
        /// change while unplugged. With no plug state, every field is reset.
        /// </summary>
        private void PrepareStopCondition()
        {
            if (_plugState.Value.HasValue)
            {
                if (_plugState.Value.HasValueGT0)
                {
                    _data.StartTime = DateTime.UtcNow;
                    _data.StopTime = DateTime.MinValue;
                    if (_meterValue.Value.HasValue)
                    {
                        // MeterStart takes the current meter reading, or 0 when there is none.
                        // MeterStop is cleared until the plug is pulled.
                        _data.MeterStart = (long)_meterValue.Value.Value;
                    }
                    else
                    {
                        _data.MeterStart = 0;
                    }
                    _data.MeterStop = 0;
                    _data.ChargeDuration = -1;
                }
                else
                {
                    _data.StopTime = DateTime.UtcNow;
                    if (_chargeDuration.Value.HasValue)
                    {
                        _data.ChargeDuration = (int)_chargeDuration.Value.Value;
                    }
                    else
                    {
                        _data.ChargeDuration = -1;
                    }
                    if (_meterValue.Value.HasValue)
                    {
                        _data.MeterStop = (long)_meterValue.Value.Value;
                    }
                    else
                    {
                        _data.MeterStop = 0;
                    }
                    if (_chargePrice.Value.HasValueGT0)
                    {
                        _data.ChargePrice = _chargePrice.Value.Value;
                    }
                    else
                    {
                        _data.ChargePrice = 0;
                    }
                }
            }
            else
            {
                _data.StartTime = DateTime.MinValue;
                _data.StopTime = DateTime.MinValue;
                _data.MeterStart = 0;
                _data.MeterStop = 0;
                _data.ChargeDuration = -1;
            }
        }
        /// <summary>
        /// Copies the card number, or an empty string, together with the current release state and
        /// the stop-with-card flag into _data.
        /// </summary>
        private void PrepareCardNumber()
        {
            if (_cardNumber.Value.HasValue)
            {
                _data.CardNumber = _cardNumber.Value.ToString();
            }
            else
            {
                _data.CardNumber = string.Empty;
            }
            _data.CurrentChargeRelease = _currentChargeRelease.Value.HasValueGT0;
            if (_stopWithCard != null)
            {
                _data.StopWithCard = _stopWithCard.Value.HasValueGT0;
            }
            else
            {
                _data.StopWithCard = false;
            }

        }

        /// <summary>
        /// Disposes the connectors through DisposeConnector. The OCPP event handler is detached
        /// before the connector object is disposed, so no status event reaches this port during its
        /// own disposal. The optimizer is detached before the remaining connectors.
        /// </summary>
        public override void Dispose()
		{
			DisposeConnector(ref _address);
			DisposeConnector(ref _connectorId);
			DisposeConnector(ref _plugState);
			DisposeConnector(ref _meterValue);
			DisposeConnector(ref _cardNumber);
			DisposeConnector(ref _maxPower);
			DisposeConnector(ref _energyMax);
			DisposeConnector(ref _minPower);
			DisposeConnector(ref _chargeTimeMax);
			DisposeConnector(ref _currentChargeRelease);
			DisposeConnector(ref _cardCheckActive);
			DisposeConnector(ref _chargePrice);
			DisposeConnector(ref _chargeDuration);
			DisposeConnector(ref _priorityEnabled);
			DisposeConnector(ref _suspendCharge);
			DisposeConnector(ref _triggerReset);
			DisposeConnector(ref _triggerFirmware);
			DisposeConnector(ref _triggerAvailable);
			DisposeConnector(ref _status);
			DisposeConnector(ref _checkType);
			DisposeConnector(ref _heartBeatInterval);
			DisposeConnector(ref _meterValueInterval);
			DisposeConnector(ref _stationTimeout);
			DisposeConnector(ref _stopWithCard);
			DisposeConnector(ref _ocppEnabled);
			DisposeConnector(ref _connectorStatus);
			DisposeConnector(ref _chargingOnOff);
			DisposeConnector(ref _authorizeConnector);
            if (_iServerCommunication != null)
            {
                _iServerCommunication.ConnectorStatusChanged -= CiEvents_ConnectorStatusChanged;
                _iServerCommunication.Dispose();
            }

            if (_optimizer != null)
            {
                if (Trace)
                {
                    LogMfc.Debug("ChargePointPortMfc " + Name + ": Optimizer-ID:" + _optimizerId.Value.ToString() + " Dispose:" + _iServerCommunication.ChargePointID + "-" + _iServerCommunication.ConnectorID.ToString());
                }
                FunctionBlock.Schema.RemoveChargePortOptimizer(this);
                _optimizer = null;
            }

			DisposeConnector(ref _currentPower);
			DisposeConnector(ref _optimizerId);
			DisposeConnector(ref _optimizerRelease);
			DisposeConnector(ref _soc);
			DisposeConnector(ref _socLimit);
			DisposeConnector(ref _historyDays);
			DisposeConnector(ref _chargeDurationMax);
			DisposeConnector(ref _chargeAmount);
			DisposeConnector(ref _stationMaxPower);
			DisposeConnector(ref _authorizeAll);
			DisposeConnector(ref _timeOut);

			base.Dispose();
		}
		/// <summary>
		/// Adjusts the listed connectors for older serialize formats. Up to V521, the OCPP and
		/// charge groups are removed. V530 keeps the OCPP group and drops the charge group. V531 to
		/// V534 drop 47 to 49. V540 drops 53 to 55. V541 and later keep everything. Groups that are
		/// kept are re-created if null and added only when their ID is not already listed, so
		/// repeated calls add no duplicates.
		/// </summary>
		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);
			switch (version)
			{
				case SerializeVersion.V312:
				case SerializeVersion.V32x:
				case SerializeVersion.V33x:
				case SerializeVersion.V400:
				case SerializeVersion.V410:
				case SerializeVersion.V420:
				case SerializeVersion.V500:
				case SerializeVersion.V501:
				case SerializeVersion.V502:
				case SerializeVersion.V510:
				case SerializeVersion.V511:
				case SerializeVersion.V520:
				case SerializeVersion.V521:
					// For these versions, connectors 34 to 39 and 41 to 45 are removed. The other
					// feature connectors are left as they are.
					RemoveNewFeatureConnector(ref _ocppEnabled);
					RemoveNewFeatureConnector(ref _connectorStatus);
					RemoveNewFeatureConnector(ref _chargingOnOff);
					RemoveNewFeatureConnector(ref _authorizeConnector);
					RemoveNewFeatureConnector(ref _currentPower);
					RemoveNewFeatureConnector(ref _optimizerId);
					RemoveNewFeatureConnector(ref _soc);
					RemoveNewFeatureConnector(ref _socLimit);
					RemoveNewFeatureConnector(ref _chargeDurationMax);
					RemoveNewFeatureConnector(ref _historyDays);
					RemoveNewFeatureConnector(ref _chargeAmount);
					return;
				case SerializeVersion.V530:
					RemoveNewFeatureConnector(ref _soc);
					RemoveNewFeatureConnector(ref _socLimit);
					RemoveNewFeatureConnector(ref _chargeDurationMax);
					RemoveNewFeatureConnector(ref _historyDays);
					RemoveNewFeatureConnector(ref _chargeAmount);
					// Re-creates any null connector in the OCPP group before the ID checks, so
					// each Add below receives an instance.
					InitializePort();
					if (ConnectorList.FindConnectorByConID(34) == null)
					{
						ConnectorList.Add(_ocppEnabled);
					}
					if (ConnectorList.FindConnectorByConID(35) == null)
					{
						ConnectorList.Add(_connectorStatus);
					}
					if (ConnectorList.FindConnectorByConID(36) == null)
					{
						ConnectorList.Add(_chargingOnOff);
					}
					if (ConnectorList.FindConnectorByConID(37) == null)
					{
						ConnectorList.Add(_authorizeConnector);
					}
					if (ConnectorList.FindConnectorByConID(38) == null)
					{
						ConnectorList.Add(_currentPower);
					}
					if (ConnectorList.FindConnectorByConID(39) == null)
					{
						ConnectorList.Add(_optimizerId);
					}
					return;
				case SerializeVersion.V531:
				case SerializeVersion.V532:
				case SerializeVersion.V533:
				case SerializeVersion.V534:

                    RemoveNewFeatureConnector(ref _connectorType);
                    RemoveNewFeatureConnector(ref _connectorName);
                    RemoveNewFeatureConnector(ref _ccsProtocolSlot);
                    InitializePort();
                    // Both groups are restored here. The explicit adds below cover IDs 34 to 39
                    // and 41 to 45.
                    InitializePortCharge();
					if (ConnectorList.FindConnectorByConID(34) == null)
					{
						ConnectorList.Add(_ocppEnabled);
					}
					if (ConnectorList.FindConnectorByConID(35) == null)
					{
						ConnectorList.Add(_connectorStatus);
					}
					if (ConnectorList.FindConnectorByConID(36) == null)
					{
						ConnectorList.Add(_chargingOnOff);
					}
					if (ConnectorList.FindConnectorByConID(37) == null)
					{
						ConnectorList.Add(_authorizeConnector);
					}
					if (ConnectorList.FindConnectorByConID(38) == null)
					{
						ConnectorList.Add(_currentPower);
					}
					if (ConnectorList.FindConnectorByConID(39) == null)
					{
						ConnectorList.Add(_optimizerId);
					}
					if (ConnectorList.FindConnectorByConID(41) == null)
					{
						ConnectorList.Add(_soc);
					}
					if (ConnectorList.FindConnectorByConID(42) == null)
					{
						ConnectorList.Add(_socLimit);
					}
					if (ConnectorList.FindConnectorByConID(43) == null)
					{
						ConnectorList.Add(_historyDays);
					}
					if (ConnectorList.FindConnectorByConID(44) == null)
					{
						ConnectorList.Add(_chargeDurationMax);
					}
					if (ConnectorList.FindConnectorByConID(45) == null)
					{
						ConnectorList.Add(_chargeAmount);
					}
					return;
				case SerializeVersion.V540:
					RemoveNewFeatureConnector(ref _stationMaxPower);
					RemoveNewFeatureConnector(ref _authorizeAll);
					RemoveNewFeatureConnector(ref _timeOut);
					InitializePortOCPP();
					if (ConnectorList.FindConnectorByConID(47) == null)
					{
						ConnectorList.Add(_connectorType);
					}
					if (ConnectorList.FindConnectorByConID(48) == null)
					{
						ConnectorList.Add(_connectorName);
					}
					if (ConnectorList.FindConnectorByConID(49) == null)
					{
						ConnectorList.Add(_ccsProtocolSlot);
					}
					return;
				case SerializeVersion.V541:
				default:
                    // Also handles any version newer than V541, which keeps the full set of
                    // connectors.
                    InitializePortCCS();
					if (ConnectorList.FindConnectorByConID(53) == null)
					{
						ConnectorList.Add(_stationMaxPower);
					}
					if (ConnectorList.FindConnectorByConID(54) == null)
					{
						ConnectorList.Add(_authorizeAll);
					}
					if (ConnectorList.FindConnectorByConID(55) == null)
					{
						ConnectorList.Add(_timeOut);
					}
					return;
			}
		}
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The version byte comes before the base data, and DeSerialize reads it back in the
			// same order.
			stream.WriteByte(DataVersion);
			base.Serialize(serializer, stream);
		}
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at the end of the stream, and the byte cast turns that into 255,
			// which reaches the NotSupportedException branch.
			byte dataVersion = (byte)stream.ReadByte();
			switch (dataVersion)
			{
				case 1:
					base.DeSerialize(serializer, stream);
                    // After the base data has been read, sets _chargeAmount's value type and
                    // limits again with the same upper bound its constructor uses.
                    _chargeAmount.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 2251799813685248d, 0, true);
					return;
				default:
					throw new NotSupportedException(@"DataVersion != 1:" + dataVersion.ToString());

			}
		}
	}
}
