/*
 * Holds one connector's last reported status and session values as plain settable properties, with
 * no checks or derived values. RestoreFromHistory copies them onto an OCPP_ConnectorISERVER and
 * picks what to copy from the timestamps. A set StopTimestamp also brings the stop meter and
 * reason. A set StartTimestamp alone brings only start values. Neither being set clears the
 * transaction values. EnergyIn, SOC and CPStatus are copied in every case.
 */
using System;
using Velvodor.OCPP16.MessageBase;
using Velvodor.OCPP16.Enums;

namespace Velvodor.OCPP16.INTERN
{
    //21032110: Assembly version for internal ISERVER use only!

    /// <summary>
    /// Shows last OCPP Connector status
    /// </summary>
    public class ConnectorHistoryISERVER
    {
        ChargePointStatus _cpStatus;
        int _connectorId;
        string _idTag;
        DateTime? _startTimestamp;
        DateTime? _meterTimestamp;
        ulong _startMeter;
        /// <summary>
        /// RestoreFromHistory reads StartTransId.Value whenever StartTimestamp or StopTimestamp is
        /// set, so it should hold a transaction id in those cases.
        /// </summary>
        Transaction_Id _startTransId;
        DateTime? _stopTimestamp;
        ulong _stopMeter;
        /// <summary>
        /// A null reason reaches the connector as an empty string, because RestoreFromHistory calls
        /// ToString on the nullable value.
        /// </summary>
        Reasons? _stopReason;
        ulong _energyIn;
        double? _SOC;
        int _seconds;
        bool _isActive;

        /// <summary>
        /// Only IdTag is set here. Every other value keeps its default: null timestamps, zero
        /// meters and IsActive false. RestoreFromHistory reads that state as no session.
        /// </summary>
        public ConnectorHistoryISERVER(string anonymousIdTag)
        {
            IdTag = anonymousIdTag;
        }

        public ChargePointStatus CPStatus
        {
            get { return _cpStatus; }
            set { _cpStatus = value; }
        }

        public int ConnectorId
        {
            get { return _connectorId; }
            set { _connectorId = value; }
        }

        public string IdTag
        {
            get { return _idTag; }
            set { _idTag = value; }
        }

        public DateTime? StartTimestamp
        {
            get { return _startTimestamp; }
            set { _startTimestamp = value; }
        }

        public DateTime? MeterTimestamp
        {
            get { return _meterTimestamp; }
            set { _meterTimestamp = value; }
        }

        public ulong StartMeter
        {
            get { return _startMeter; }
            set { _startMeter = value; }
        }

        public Transaction_Id StartTransId
        {
            get { return _startTransId; }
            set { _startTransId = value; }
        }

        public DateTime? StopTimestamp
        {
            get { return _stopTimestamp; }
            set { _stopTimestamp = value; }
        }

        public ulong StopMeter
        {
            get { return _stopMeter; }
            set { _stopMeter = value; }
        }

        public Reasons? StopReason
        {
            get { return _stopReason; }
            set { _stopReason = value; }
        }

        public ulong EnergyIn
        {
            get { return _energyIn; }
            set { _energyIn = value; }
        }

        public double? SOC
        {
            get { return _SOC; }
            set { _SOC = value; }
        }

        public int Seconds
        {
            get { return _seconds; }
            set { _seconds = value; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }
    }
}
