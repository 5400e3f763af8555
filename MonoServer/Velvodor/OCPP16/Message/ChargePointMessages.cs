using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16.Message
{
    // Messages a charge point sends to the central system, and their answers (OCPP 1.6J).

    public class AuthorizeRequest : RequestBase<AuthorizeRequest>
    {
        /// <summary>
        /// The private parameterless constructors are the ones the deserializer uses, since
        /// OCPPJson allows non-public default constructors. The [JsonProperty] attributes let it
        /// fill the private setters.
        /// </summary>
        private AuthorizeRequest() { }
        public AuthorizeRequest(IdToken idTag) { IdTag = idTag; }

        [JsonProperty("idTag", Required = Required.Always)] public IdToken IdTag { get; private set; }
    }

    public class AuthorizeResponse : ResponseBase<AuthorizeRequest, AuthorizeResponse>
    {
        private AuthorizeResponse() { }
        public AuthorizeResponse(AuthorizeRequest request, IdTagInfo idTagInfo) : base(request) { IdTagInfo = idTagInfo; }

        /// <summary>
        /// Required.Always also holds on writing. A response built with a null IdTagInfo makes
        /// ToJSON throw; the field is not just left out.
        /// </summary>
        [JsonProperty("idTagInfo", Required = Required.Always)] public IdTagInfo IdTagInfo { get; private set; }
    }

    public class BootNotificationRequest : RequestBase<BootNotificationRequest>
    {
        private BootNotificationRequest() { }
        /// <summary>
        /// Only four fields can be set here. ChargeBoxSerialNumber, Iccid, Imsi and the meter
        /// fields are filled only when parsed. Otherwise they stay null and are left out of the
        /// JSON.
        /// </summary>
        public BootNotificationRequest(string chargePointVendor, string chargePointModel, string firmwareVersion, string chargePointSerialNumber)
        {
            ChargePointVendor = chargePointVendor;
            ChargePointModel = chargePointModel;
            FirmwareVersion = firmwareVersion;
            ChargePointSerialNumber = chargePointSerialNumber;
        }

        [JsonProperty("chargePointVendor", Required = Required.Always)] public string ChargePointVendor { get; private set; }
        [JsonProperty("chargePointModel", Required = Required.Always)] public string ChargePointModel { get; private set; }
        [JsonProperty("chargePointSerialNumber")] public string ChargePointSerialNumber { get; private set; }
        [JsonProperty("chargeBoxSerialNumber")] public string ChargeBoxSerialNumber { get; private set; }
        [JsonProperty("firmwareVersion")] public string FirmwareVersion { get; private set; }
        [JsonProperty("iccid")] public string Iccid { get; private set; }
        [JsonProperty("imsi")] public string Imsi { get; private set; }
        [JsonProperty("meterType")] public string MeterType { get; private set; }
        [JsonProperty("meterSerialNumber")] public string MeterSerialNumber { get; private set; }
    }

    public class BootNotificationResponse : ResponseBase<BootNotificationRequest, BootNotificationResponse>
    {
        private BootNotificationResponse() { }
        public BootNotificationResponse(BootNotificationRequest request, RegistrationStatus status, DateTime currentTime, uint interval) : base(request)
        {
            Status = status;
            CurrentTime = currentTime;
            Interval = interval;
        }

        [JsonProperty("status", Required = Required.Always)] public RegistrationStatus Status { get; private set; }
        [JsonProperty("currentTime", Required = Required.Always)] public DateTime CurrentTime { get; private set; }
        /// <summary>
        /// A uint cannot hold a negative interval, so a negative number on the wire fails parsing.
        /// </summary>
        [JsonProperty("interval", Required = Required.Always)] public uint Interval { get; private set; }
    }

    public class DataTransferRequest : RequestBase<DataTransferRequest>
    {
        private DataTransferRequest() { }
        public DataTransferRequest(string vendorId, string messageId, string data)
        {
            VendorId = vendorId;
            MessageId = messageId;
            Data = data;
        }

        [JsonProperty("vendorId", Required = Required.Always)] public string VendorId { get; private set; }
        [JsonProperty("messageId")] public string MessageId { get; private set; }
        [JsonProperty("data")] public string Data { get; private set; }
    }

    public class DataTransferResponse : ResponseBase<DataTransferRequest, DataTransferResponse>
    {
        private DataTransferResponse() { }
        /// <summary>
        /// A null data drops the field from the JSON instead of writing null.
        /// </summary>
        public DataTransferResponse(DataTransferRequest request, DataTransferStatus status, string data = null) : base(request)
        {
            Status = status;
            Data = data;
        }

        [JsonProperty("status", Required = Required.Always)] public DataTransferStatus Status { get; private set; }
        [JsonProperty("data")] public string Data { get; private set; }
    }

    public class DiagnosticsStatusNotificationRequest : RequestBase<DiagnosticsStatusNotificationRequest>
    {
        private DiagnosticsStatusNotificationRequest() { }
        public DiagnosticsStatusNotificationRequest(DiagnosticsStatus status) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public DiagnosticsStatus Status { get; private set; }
    }

    public class DiagnosticsStatusNotificationResponse : ResponseBase<DiagnosticsStatusNotificationRequest, DiagnosticsStatusNotificationResponse>
    {
        private DiagnosticsStatusNotificationResponse() { }
        public DiagnosticsStatusNotificationResponse(DiagnosticsStatusNotificationRequest request) : base(request) { }
    }

    public class FirmwareStatusNotificationRequest : RequestBase<FirmwareStatusNotificationRequest>
    {
        private FirmwareStatusNotificationRequest() { }
        public FirmwareStatusNotificationRequest(FirmwareStatus status) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public FirmwareStatus Status { get; private set; }
    }

    public class FirmwareStatusNotificationResponse : ResponseBase<FirmwareStatusNotificationRequest, FirmwareStatusNotificationResponse>
    {
        private FirmwareStatusNotificationResponse() { }
        public FirmwareStatusNotificationResponse(FirmwareStatusNotificationRequest request) : base(request) { }
    }

    /// <summary>
    /// This type has no fields and keeps the implicit public constructor. It is written as an empty
    /// JSON object, and a null or empty payload parses to an instance.
    /// </summary>
    public class HeartbeatRequest : RequestBase<HeartbeatRequest>
    {
    }

    public class HeartbeatResponse : ResponseBase<HeartbeatRequest, HeartbeatResponse>
    {
        private HeartbeatResponse() { }
        public HeartbeatResponse(HeartbeatRequest request, DateTime currentTime) : base(request) { CurrentTime = currentTime; }

        [JsonProperty("currentTime", Required = Required.Always)] public DateTime CurrentTime { get; private set; }
    }

    public class MeterValuesRequest : RequestBase<MeterValuesRequest>
    {
        private MeterValuesRequest() { }
        /// <summary>
        /// meterValues is copied into a new list. Passing no values gives an empty list, which
        /// still meets Required.Always. An explicit null array throws from ToList.
        /// </summary>
        public MeterValuesRequest(Connector_Id connectorId, Transaction_Id? transactionId, params MeterValue[] meterValues)
        {
            ConnectorId = connectorId;
            TransactionId = transactionId;
            MeterValues = meterValues.ToList();
        }

        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        /// <summary>
        /// A null transaction id leaves the field out of the JSON.
        /// </summary>
        [JsonProperty("transactionId")] public Transaction_Id? TransactionId { get; private set; }
        [JsonProperty("meterValue", Required = Required.Always)] public List<MeterValue> MeterValues { get; private set; }
    }

    public class MeterValuesResponse : ResponseBase<MeterValuesRequest, MeterValuesResponse>
    {
        private MeterValuesResponse() { }
        /// <summary>
        /// This is the only response here that takes a Result. The others always carry Result.OK().
        /// </summary>
        public MeterValuesResponse(MeterValuesRequest request, Result result) : base(request, result) { }
    }

    public class StartTransactionRequest : RequestBase<StartTransactionRequest>
    {
        private StartTransactionRequest() { }
        /// <summary>
        /// meterStart is a ulong, so a negative reading on the wire fails parsing.
        /// </summary>
        public StartTransactionRequest(Connector_Id connectorId, IdToken idTag, DateTime startTimestamp, ulong meterStart, int? reservationId)
        {
            ConnectorId = connectorId;
            IdTag = idTag;
            StartTimestamp = startTimestamp;
            MeterStart = meterStart;
            ReservationId = reservationId;
        }

        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("idTag", Required = Required.Always)] public IdToken IdTag { get; private set; }
        [JsonProperty("meterStart", Required = Required.Always)] public ulong MeterStart { get; private set; }
        [JsonProperty("reservationId")] public int? ReservationId { get; private set; }
        /// <summary>
        /// The serializer is set to UTC, so this timestamp is read and written in UTC.
        /// </summary>
        [JsonProperty("timestamp", Required = Required.Always)] public DateTime StartTimestamp { get; private set; }
    }

    public class StartTransactionResponse : ResponseBase<StartTransactionRequest, StartTransactionResponse>
    {
        private StartTransactionResponse() { }
        public StartTransactionResponse(StartTransactionRequest request, Transaction_Id transactionId, IdTagInfo idTagInfo) : base(request)
        {
            TransactionId = transactionId;
            IdTagInfo = idTagInfo;
        }

        [JsonProperty("idTagInfo", Required = Required.Always)] public IdTagInfo IdTagInfo { get; private set; }
        [JsonProperty("transactionId", Required = Required.Always)] public Transaction_Id TransactionId { get; private set; }
    }

    public class StatusNotificationRequest : RequestBase<StatusNotificationRequest>
    {
        private StatusNotificationRequest() { }
        /// <summary>
        /// A null timestamp, info or vendor string is left out of the JSON rather than sent as
        /// null.
        /// </summary>
        public StatusNotificationRequest(Connector_Id connectorId, ChargePointStatus status, ChargePointErrorCodes errorCode, string info, DateTime? timestamp, string vendorId, string vendorErrorCode)
        {
            ConnectorId = connectorId;
            Status = status;
            ErrorCode = errorCode;
            Info = info;
            Timestamp = timestamp;
            VendorId = vendorId;
            VendorErrorCode = vendorErrorCode;
        }

        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("errorCode", Required = Required.Always)] public ChargePointErrorCodes ErrorCode { get; private set; }
        [JsonProperty("info")] public string Info { get; private set; }
        [JsonProperty("status", Required = Required.Always)] public ChargePointStatus Status { get; private set; }
        [JsonProperty("timestamp")] public DateTime? Timestamp { get; private set; }
        [JsonProperty("vendorId")] public string VendorId { get; private set; }
        [JsonProperty("vendorErrorCode")] public string VendorErrorCode { get; private set; }
    }

    public class StatusNotificationResponse : ResponseBase<StatusNotificationRequest, StatusNotificationResponse>
    {
        private StatusNotificationResponse() { }
        public StatusNotificationResponse(StatusNotificationRequest request) : base(request) { }
    }

    public class StopTransactionRequest : RequestBase<StopTransactionRequest>
    {
        private StopTransactionRequest() { }
        /// <summary>
        /// TransactionData is not set here. It is filled only when the request is parsed.
        /// </summary>
        public StopTransactionRequest(Transaction_Id transactionId, DateTime timestamp, ulong meterStop, IdToken? idTag, Reasons? reason)
        {
            TransactionId = transactionId;
            Timestamp = timestamp;
            MeterStop = meterStop;
            // An empty id tag becomes null so the field is left out. Written as it is, it would go
            // out as "", which IdToken.Parse rejects when read back.
            IdTag = idTag.HasValue && idTag.Value.IsNullOrEmpty ? null : idTag;
            Reason = reason;
        }

        [JsonProperty("idTag")] public IdToken? IdTag { get; private set; }
        [JsonProperty("meterStop", Required = Required.Always)] public ulong MeterStop { get; private set; }
        [JsonProperty("timestamp", Required = Required.Always)] public DateTime Timestamp { get; private set; }
        [JsonProperty("transactionId", Required = Required.Always)] public Transaction_Id TransactionId { get; private set; }
        [JsonProperty("reason")] public Reasons? Reason { get; private set; }
        [JsonProperty("transactionData")] public List<MeterValue> TransactionData { get; private set; }
    }

    public class StopTransactionResponse : ResponseBase<StopTransactionRequest, StopTransactionResponse>
    {
        private StopTransactionResponse() { }
        public StopTransactionResponse(StopTransactionRequest request, IdTagInfo idTagInfo) : base(request) { IdTagInfo = idTagInfo; }

        /// <summary>
        /// Unlike the other answers, idTagInfo is optional here. A null value is left out.
        /// </summary>
        [JsonProperty("idTagInfo")] public IdTagInfo IdTagInfo { get; private set; }
    }
}
