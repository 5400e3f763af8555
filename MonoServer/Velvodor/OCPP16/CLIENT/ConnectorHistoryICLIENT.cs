using System;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16.CLIENT
{
    /// <summary>
    /// The state of one connector of a charge point client: its transaction and the requests of
    /// the central system that the connector has not taken yet.
    /// </summary>
    public class ConnectorHistoryICLIENT
    {
        public int ConnectorId { get; set; }
        public bool Available { get; set; } = true;
        public IdToken ActiveIdToken { get; set; }
        public IdTagInfo IdTagInfo { get; set; } = new IdTagInfo(AuthorizationStatus.Invalid);
        public DateTime? StartTimestamp { get; set; }
        public DateTime? StopTimestamp { get; set; }
        public ulong? StartMeter { get; set; }
        public ulong? StopMeter { get; set; }
        public Transaction_Id StartTransId { get; set; }
        public int? Seconds { get; set; }

        /// <summary>
        /// A transaction was started and not stopped.
        /// </summary>
        public bool IsCharging { get { return StartTimestamp.HasValue && !StopTimestamp.HasValue; } }

        public bool IdTagAuthorized { get; set; }
        public bool TransactionChanged { get; set; }
        public bool SendRemoteStart { get; set; }
        public bool SendRemoteStop { get; set; }
        public bool UnlockConnector { get; set; }

        /// <summary>
        /// 1 for a soft and 2 for a hard reset asked for, else 0.
        /// </summary>
        public int Reset { get; set; }

        public SetChargingProfileRequest ChargingProfileRequest { get; set; }
        public MessageTriggers? RequestedMessage { get; set; }
    }
}
