using System;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// A connector of a charging point as the program sees it; the manager binds it to the
    /// charging point with the same ServerHostPathID and to the listener of its ListenerKey.
    /// </summary>
    public abstract class OCPP_ConnectorBase : IDisposable
    {
        protected string _chargePointID;
        protected int _connectorID;
        protected string _serverHostPath;
        protected bool _chargingOnOff;
        protected int _connectorStatusID;
        protected bool _enabled;
        private IOCPP_ChargingPoint _chargingPoint;
        private IOCPP_Listener _listener;

        protected OCPP_ConnectorBase()
        {
            EnabledListenerKey = string.Empty;
        }

        public OCPP_Manager OcppManager { get; protected set; }

        public bool TraceChargingPoint { get; set; }

        /// <summary>
        /// The listener key the connector is enabled on; empty while it is not enabled.
        /// </summary>
        public string EnabledListenerKey { get; set; }

        public abstract string ListenerKey { get; }

        public virtual IOCPP_ChargingPoint ChargingPoint
        {
            get { return _chargingPoint; }
            set { _chargingPoint = value; }
        }

        public virtual string ChargePointID
        {
            get { return _chargePointID; }
            set
            {
                if (_chargePointID == value)
                    return;
                _chargePointID = value;
                if (IsEnabledOnListener)
                    OcppManager.ChangeChargePoint(this);
            }
        }

        public virtual int ConnectorID
        {
            get { return _connectorID; }
            set
            {
                if (_connectorID == value)
                    return;
                _connectorID = value;
                if (IsEnabledOnListener)
                    OcppManager.ChangeConnectorID(this);
            }
        }

        public Connector_Id ID { get { return new Connector_Id(ConnectorID); } }

        public virtual string ServerHostPath
        {
            get { return _serverHostPath; }
            set
            {
                if (_serverHostPath == value)
                    return;
                _serverHostPath = value;
                if (IsEnabledOnListener)
                    OcppManager.ChangeProcessor(this);
            }
        }

        public string ServerHostPathID
        {
            get
            {
                if (ServerHostPath.EndsWith("/"))
                    return ServerHostPath + ChargePointID;
                return ServerHostPath + "/" + ChargePointID;
            }
        }

        private bool IsEnabledOnListener
        {
            get { return OcppManager != null && !string.IsNullOrEmpty(EnabledListenerKey); }
        }

        /// <summary>
        /// Switching charging on or off starts or stops a transaction.
        /// </summary>
        public virtual bool ChargingOnOff
        {
            get { return _chargingOnOff; }
            set
            {
                _chargingOnOff = value;
                StartStopCharging();
            }
        }

        protected abstract void StartStopCharging();

        /// <summary>
        /// The charging point, while the connector is enabled.
        /// </summary>
        protected IOCPP_ChargingPoint GetEnabledChargingPoint()
        {
            return _enabled ? ChargingPoint : null;
        }

        /// <summary>
        /// Refreshes the connector from its charging point and tells whether it is enabled.
        /// </summary>
        internal bool RefreshEnabled()
        {
            GetEnabledChargingPoint()?.RefreshConnector(this);
            return _enabled;
        }

        /// <summary>
        /// Enables or disables the connector at its manager.
        /// </summary>
        internal void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            if (enabled)
                OcppManager.EnableConnector(this);
            else
                OcppManager.DisableConnector(this);
        }

        /// <summary>
        /// The listener the connector is bound to.
        /// </summary>
        internal IOCPP_Listener BoundListener()
        {
            return _listener;
        }

        internal void BindListener(IOCPP_Listener listener)
        {
            _listener = listener;
        }

        public virtual void Dispose()
        {
            OcppManager?.DisableConnector(this);
        }
    }
}
