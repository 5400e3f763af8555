using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16.Message
{
    // Messages the central system sends to a charge point, and their answers (OCPP 1.6J).
    // Charging profiles, schedules and authorization lists are kept as their JSON objects.

    public class CancelReservationRequest : RequestBase<CancelReservationRequest>
    {
        /// <summary>
        /// Required.Always makes Json.NET reject a missing or null value when reading and refuse to
        /// write a null one. The private setter is still filled because the property carries
        /// JsonProperty. The same holds for every such field below.
        /// </summary>
        [JsonProperty("reservationId", Required = Required.Always)] public int ReservationId { get; private set; }
    }

    /// <summary>
    /// ResponseBase takes both the request and the response type, so each reply type is bound to
    /// exactly one request type.
    /// </summary>
    public class CancelReservationResponse : ResponseBase<CancelReservationRequest, CancelReservationResponse>
    {
        private CancelReservationResponse() { }
        /// <summary>
        /// Replies are built from the request they answer, which is handed to the base.
        /// </summary>
        public CancelReservationResponse(CancelReservationRequest request, CancelReservationStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public CancelReservationStatus Status { get; private set; }
    }

    public class ChangeAvailabilityRequest : RequestBase<ChangeAvailabilityRequest>
    {
        /// <summary>
        /// Connector_Id is not nullable here, so the field must carry a value. Compare the optional
        /// connector ids below, which use Connector_Id?.
        /// </summary>
        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("type", Required = Required.Always)] public AvailabilityTypes Type { get; private set; }
    }

    public class ChangeAvailabilityResponse : ResponseBase<ChangeAvailabilityRequest, ChangeAvailabilityResponse>
    {
        private ChangeAvailabilityResponse() { }
        public ChangeAvailabilityResponse(ChangeAvailabilityRequest request, AvailabilityStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public AvailabilityStatus Status { get; private set; }
    }

    public class ChangeConfigurationRequest : RequestBase<ChangeConfigurationRequest>
    {
        private ChangeConfigurationRequest() { }
        public ChangeConfigurationRequest(string key, string value)
        {
            Key = key;
            Value = value;
        }

        [JsonProperty("key", Required = Required.Always)] public string Key { get; private set; }
        [JsonProperty("value", Required = Required.Always)] public string Value { get; private set; }
    }

    public class ChangeConfigurationResponse : ResponseBase<ChangeConfigurationRequest, ChangeConfigurationResponse>
    {
        private ChangeConfigurationResponse() { }
        public ChangeConfigurationResponse(ChangeConfigurationRequest request, ConfigurationStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ConfigurationStatus Status { get; private set; }
    }

    /// <summary>
    /// No fields; the request is just its action.
    /// </summary>
    public class ClearCacheRequest : RequestBase<ClearCacheRequest>
    {
    }

    public class ClearCacheResponse : ResponseBase<ClearCacheRequest, ClearCacheResponse>
    {
        private ClearCacheResponse() { }
        public ClearCacheResponse(ClearCacheRequest request, ClearCacheStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ClearCacheStatus Status { get; private set; }
    }

    public class ClearChargingProfileRequest : RequestBase<ClearChargingProfileRequest>
    {
        /// <summary>
        /// All four filters are optional, and a request with none of them set leaves each property
        /// null.
        /// </summary>
        [JsonProperty("id")] public int? Id { get; private set; }
        [JsonProperty("connectorId")] public Connector_Id? ConnectorId { get; private set; }
        [JsonProperty("chargingProfilePurpose")] public string ChargingProfilePurpose { get; private set; }
        [JsonProperty("stackLevel")] public int? StackLevel { get; private set; }
    }

    public class ClearChargingProfileResponse : ResponseBase<ClearChargingProfileRequest, ClearChargingProfileResponse>
    {
        private ClearChargingProfileResponse() { }
        /// <summary>
        /// result defaults to null, so a normal reply passes no Result to the base.
        /// </summary>
        public ClearChargingProfileResponse(ClearChargingProfileRequest request, ClearChargingProfileStatus status, Result result = null) : base(request, result) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ClearChargingProfileStatus Status { get; private set; }

        /// <summary>
        /// Failure is reported through the normal Unknown status, plus a Result made from the
        /// description.
        /// </summary>
        public static ClearChargingProfileResponse Failed(ClearChargingProfileRequest request, string description = null)
        {
            return new ClearChargingProfileResponse(request, ClearChargingProfileStatus.Unknown, Result.Server(description));
        }
    }

    public class GetCompositeScheduleRequest : RequestBase<GetCompositeScheduleRequest>
    {
        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("duration", Required = Required.Always)] public int Duration { get; private set; }
        [JsonProperty("chargingRateUnit")] public string ChargingRateUnit { get; private set; }
    }

    public class GetCompositeScheduleResponse : ResponseBase<GetCompositeScheduleRequest, GetCompositeScheduleResponse>
    {
        private GetCompositeScheduleResponse() { }
        public GetCompositeScheduleResponse(GetCompositeScheduleRequest request, GetCompositeScheduleStatus status, Result result = null) : base(request, result) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public GetCompositeScheduleStatus Status { get; private set; }
        /// <summary>
        /// connectorId, scheduleStart and chargingSchedule are optional, and a Failed reply leaves
        /// all three null.
        /// </summary>
        [JsonProperty("connectorId")] public Connector_Id? ConnectorId { get; private set; }
        [JsonProperty("scheduleStart")] public DateTime? ScheduleStart { get; private set; }
        [JsonProperty("chargingSchedule")] public JObject ChargingSchedule { get; private set; }

        /// <summary>
        /// Failure maps to Rejected, with the description carried in the result.
        /// </summary>
        public static GetCompositeScheduleResponse Failed(GetCompositeScheduleRequest request, string description = null)
        {
            return new GetCompositeScheduleResponse(request, GetCompositeScheduleStatus.Rejected, Result.Server(description));
        }
    }

    public class GetConfigurationRequest : RequestBase<GetConfigurationRequest>
    {
        private GetConfigurationRequest() { }
        /// <summary>
        /// With no keys the list stays empty and ToJSON sends an empty object. An explicit null
        /// array makes the List constructor throw ArgumentNullException.
        /// </summary>
        public GetConfigurationRequest(params string[] keys) { Keys = new List<string>(keys); }

        /// <summary>
        /// Starts empty, so Keys is not null when the incoming JSON has no key field.
        /// </summary>
        [JsonProperty("key")] public List<string> Keys { get; private set; } = new List<string>();

        public override JObject ToJSON()
        {
            // An empty key list asks for every key, so it is left out.
            return Keys.Count == 0 ? new JObject() : base.ToJSON();
        }
    }

    public class GetConfigurationResponse : ResponseBase<GetConfigurationRequest, GetConfigurationResponse>
    {
        private GetConfigurationResponse() { }
        public GetConfigurationResponse(GetConfigurationRequest request, List<ConfigurationKey> keys, List<string> unknown, Result result = null) : base(request, result)
        {
            ConfigurationKeys = keys;
            // An empty unknown list is stored as null, the same as when none is given.
            UnknownKeys = unknown != null && unknown.Count > 0 ? unknown : null;
        }

        [JsonProperty("configurationKey")] public List<ConfigurationKey> ConfigurationKeys { get; private set; }
        [JsonProperty("unknownKey")] public List<string> UnknownKeys { get; private set; }

        public static GetConfigurationResponse Failed(GetConfigurationRequest request, string description = null)
        {
            // A failed reply carries neither known nor unknown keys, only the result.
            return new GetConfigurationResponse(request, null, null, Result.Server(description));
        }
    }

    public class GetDiagnosticsRequest : RequestBase<GetDiagnosticsRequest>
    {
        [JsonProperty("location", Required = Required.Always)] public string Location { get; private set; }
        [JsonProperty("retries")] public int? Retries { get; private set; }
        [JsonProperty("retryInterval")] public int? RetryInterval { get; private set; }
        /// <summary>
        /// startTime and stopTime are both optional, and a missing bound stays null.
        /// </summary>
        [JsonProperty("startTime")] public DateTime? StartTime { get; private set; }
        [JsonProperty("stopTime")] public DateTime? StopTime { get; private set; }
    }

    public class GetDiagnosticsResponse : ResponseBase<GetDiagnosticsRequest, GetDiagnosticsResponse>
    {
        private GetDiagnosticsResponse() { }
        public GetDiagnosticsResponse(GetDiagnosticsRequest request) : base(request) { }
        /// <summary>
        /// Use this constructor when there is a file name to report. The other two leave FileName
        /// null.
        /// </summary>
        public GetDiagnosticsResponse(GetDiagnosticsRequest request, string fileName) : base(request) { FileName = fileName; }
        public GetDiagnosticsResponse(GetDiagnosticsRequest request, Result result) : base(request, result) { }

        [JsonProperty("fileName")] public string FileName { get; private set; }
    }

    public class GetLocalListVersionRequest : RequestBase<GetLocalListVersionRequest>
    {
    }

    public class GetLocalListVersionResponse : ResponseBase<GetLocalListVersionRequest, GetLocalListVersionResponse>
    {
        private GetLocalListVersionResponse() { }
        public GetLocalListVersionResponse(GetLocalListVersionRequest request, int listVersion, Result result = null) : base(request, result) { ListVersion = listVersion; }

        [JsonProperty("listVersion", Required = Required.Always)] public int ListVersion { get; private set; }

        public static GetLocalListVersionResponse Failed(GetLocalListVersionRequest request, string description = null)
        {
            // listVersion is required, so even a failed reply needs a number, and -1 is the one it
            // sends.
            return new GetLocalListVersionResponse(request, -1, Result.Server(description));
        }
    }

    public class RemoteStartTransactionRequest : RequestBase<RemoteStartTransactionRequest>
    {
        private RemoteStartTransactionRequest() { }
        /// <summary>
        /// connectorId is optional, so null leaves the choice of connector to the charge point.
        /// </summary>
        public RemoteStartTransactionRequest(IdToken idTag, Connector_Id? connectorId)
        {
            IdTag = idTag;
            ConnectorId = connectorId;
        }

        [JsonProperty("connectorId")] public Connector_Id? ConnectorId { get; private set; }
        [JsonProperty("idTag", Required = Required.Always)] public IdToken IdTag { get; private set; }
        /// <summary>
        /// No constructor sets this, so only a deserialized request carries a profile.
        /// </summary>
        [JsonProperty("chargingProfile")] public JObject ChargingProfile { get; private set; }
    }

    public class RemoteStartTransactionResponse : ResponseBase<RemoteStartTransactionRequest, RemoteStartTransactionResponse>
    {
        private RemoteStartTransactionResponse() { }
        public RemoteStartTransactionResponse(RemoteStartTransactionRequest request, RemoteStartStopStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public RemoteStartStopStatus Status { get; private set; }
    }

    public class RemoteStopTransactionRequest : RequestBase<RemoteStopTransactionRequest>
    {
        private RemoteStopTransactionRequest() { }
        public RemoteStopTransactionRequest(Transaction_Id transactionId) { TransactionId = transactionId; }

        [JsonProperty("transactionId", Required = Required.Always)] public Transaction_Id TransactionId { get; private set; }
    }

    public class RemoteStopTransactionResponse : ResponseBase<RemoteStopTransactionRequest, RemoteStopTransactionResponse>
    {
        private RemoteStopTransactionResponse() { }
        public RemoteStopTransactionResponse(RemoteStopTransactionRequest request, RemoteStartStopStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public RemoteStartStopStatus Status { get; private set; }
    }

    public class ReserveNowRequest : RequestBase<ReserveNowRequest>
    {
        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("expiryDate", Required = Required.Always)] public DateTime ExpiryDate { get; private set; }
        [JsonProperty("idTag", Required = Required.Always)] public IdToken IdTag { get; private set; }
        /// <summary>
        /// Uses the nullable form because IdToken is a value type and the parent tag is optional.
        /// </summary>
        [JsonProperty("parentIdTag")] public IdToken? ParentIdTag { get; private set; }
        [JsonProperty("reservationId", Required = Required.Always)] public int ReservationId { get; private set; }
    }

    public class ReserveNowResponse : ResponseBase<ReserveNowRequest, ReserveNowResponse>
    {
        private ReserveNowResponse() { }
        public ReserveNowResponse(ReserveNowRequest request, ReservationStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ReservationStatus Status { get; private set; }
    }

    public class ResetRequest : RequestBase<ResetRequest>
    {
        private ResetRequest() { }
        public ResetRequest(ResetTypes type) { Type = type; }

        [JsonProperty("type", Required = Required.Always)] public ResetTypes Type { get; private set; }
    }

    public class ResetResponse : ResponseBase<ResetRequest, ResetResponse>
    {
        private ResetResponse() { }
        public ResetResponse(ResetRequest request, ResetStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ResetStatus Status { get; private set; }
    }

    public class SendLocalListRequest : RequestBase<SendLocalListRequest>
    {
        [JsonProperty("listVersion", Required = Required.Always)] public int ListVersion { get; private set; }
        /// <summary>
        /// Optional in the JSON, although listVersion and updateType are required.
        /// </summary>
        [JsonProperty("localAuthorizationList")] public JArray LocalAuthorizationList { get; private set; }
        [JsonProperty("updateType", Required = Required.Always)] public UpdateType UpdateType { get; private set; }
    }

    public class SendLocalListResponse : ResponseBase<SendLocalListRequest, SendLocalListResponse>
    {
        private SendLocalListResponse() { }
        public SendLocalListResponse(SendLocalListRequest request, UpdateStatus status, Result result = null) : base(request, result) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public UpdateStatus Status { get; private set; }

        public static SendLocalListResponse Failed(SendLocalListRequest request, string description = null)
        {
            // Failure is reported as NotSupported, with the description carried in the result.
            return new SendLocalListResponse(request, UpdateStatus.NotSupported, Result.Server(description));
        }
    }

    public class SetChargingProfileRequest : RequestBase<SetChargingProfileRequest>
    {
        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
        [JsonProperty("csChargingProfiles", Required = Required.Always)] public JObject CsChargingProfiles { get; private set; }
    }

    public class SetChargingProfileResponse : ResponseBase<SetChargingProfileRequest, SetChargingProfileResponse>
    {
        private SetChargingProfileResponse() { }
        public SetChargingProfileResponse(SetChargingProfileRequest request, ChargingProfileStatus status, Result result = null) : base(request, result) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public ChargingProfileStatus Status { get; private set; }

        public static SetChargingProfileResponse Failed(SetChargingProfileRequest request, string description = null)
        {
            // Same pattern as the other Failed helpers: a Rejected status and the description in
            // the result.
            return new SetChargingProfileResponse(request, ChargingProfileStatus.Rejected, Result.Server(description));
        }
    }

    public class TriggerMessageRequest : RequestBase<TriggerMessageRequest>
    {
        private TriggerMessageRequest() { }
        /// <summary>
        /// Nullable connector as in RemoteStartTransactionRequest, so null means the trigger is not
        /// tied to one connector.
        /// </summary>
        public TriggerMessageRequest(MessageTriggers requestedMessage, Connector_Id? connectorId)
        {
            RequestedMessage = requestedMessage;
            ConnectorId = connectorId;
        }

        [JsonProperty("requestedMessage", Required = Required.Always)] public MessageTriggers RequestedMessage { get; private set; }
        [JsonProperty("connectorId")] public Connector_Id? ConnectorId { get; private set; }
    }

    public class TriggerMessageResponse : ResponseBase<TriggerMessageRequest, TriggerMessageResponse>
    {
        private TriggerMessageResponse() { }
        public TriggerMessageResponse(TriggerMessageRequest request, TriggerMessageStatus status, Result result = null) : base(request, result) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public TriggerMessageStatus Status { get; private set; }

        public static TriggerMessageResponse Failed(TriggerMessageRequest request, string description = null)
        {
            return new TriggerMessageResponse(request, TriggerMessageStatus.Rejected, Result.Server(description));
        }
    }

    public class UnlockConnectorRequest : RequestBase<UnlockConnectorRequest>
    {
        [JsonProperty("connectorId", Required = Required.Always)] public Connector_Id ConnectorId { get; private set; }
    }

    public class UnlockConnectorResponse : ResponseBase<UnlockConnectorRequest, UnlockConnectorResponse>
    {
        private UnlockConnectorResponse() { }
        public UnlockConnectorResponse(UnlockConnectorRequest request, UnlockStatus status) : base(request) { Status = status; }

        [JsonProperty("status", Required = Required.Always)] public UnlockStatus Status { get; private set; }
    }

    public class UpdateFirmwareRequest : RequestBase<UpdateFirmwareRequest>
    {
        [JsonProperty("location", Required = Required.Always)] public string Location { get; private set; }
        [JsonProperty("retries")] public int? Retries { get; private set; }
        /// <summary>
        /// retrieveDate is required, while retries and retryInterval are optional and may be null.
        /// </summary>
        [JsonProperty("retrieveDate", Required = Required.Always)] public DateTime RetrieveDate { get; private set; }
        [JsonProperty("retryInterval")] public int? RetryInterval { get; private set; }
    }

    public class UpdateFirmwareResponse : ResponseBase<UpdateFirmwareRequest, UpdateFirmwareResponse>
    {
        private UpdateFirmwareResponse() { }
        /// <summary>
        /// The reply to a firmware update has no fields of its own.
        /// </summary>
        public UpdateFirmwareResponse(UpdateFirmwareRequest request) : base(request) { }
    }
}
