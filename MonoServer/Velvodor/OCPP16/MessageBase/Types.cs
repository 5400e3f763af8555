using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.Enums;

namespace Velvodor.OCPP16.MessageBase
{
    /// <summary>
    /// The status of an id tag as the central system gives it.
    /// </summary>
    public class IdTagInfo
    {
        private IdTagInfo() { }

        public IdTagInfo(AuthorizationStatus status, DateTime? expiry = null, IdToken? parentIdTag = null)
        {
            Status = status;
            Expiry = expiry;
            ParentIdTag = parentIdTag;
        }

        [JsonProperty("status", Required = Required.Always)]
        public AuthorizationStatus Status { get; private set; }

        [JsonProperty("expiryDate")]
        public DateTime? Expiry { get; private set; }

        [JsonProperty("parentIdTag")]
        public IdToken? ParentIdTag { get; private set; }

        public JObject ToJSON() { return OCPPJson.ToJSON(this); }

        public static IdTagInfo Parse(string json)
        {
            // Malformed text throws from JObject.Parse itself. FormatException only covers
            // well-formed JSON that does not fit.
            if (OCPPJson.TryParse(JObject.Parse(json), out IdTagInfo info))
                return info;
            throw new FormatException("Invalid idTagInfo " + json);
        }
    }

    /// <summary>
    /// One reading of a meter value; fields left out on the wire take the defaults of OCPP 1.6.
    /// </summary>
    public class SampledValue
    {
        private SampledValue() { }

        /// <summary>
        /// Null arguments take the same defaults that an absent field gets on the wire.
        /// </summary>
        public SampledValue(string value, ReadingContexts? context, ValueFormats? format, Measurands? measurand, Phases? phase, Locations? location, UnitsOfMeasure? unit)
        {
            Value = value;
            Context = context ?? ReadingContexts.SamplePeriodic;
            Format = format ?? ValueFormats.Raw;
            Measurand = measurand ?? Measurands.EnergyActiveImportRegister;
            Phase = phase;
            Location = location ?? Locations.Outlet;
            Unit = unit ?? UnitsOfMeasure.Wh;
        }

        [JsonProperty("value", Required = Required.Always)]
        public string Value { get; private set; }

        /// <summary>
        /// IgnoreAndPopulate leaves a value equal to its default out on writing. On reading, an
        /// absent field is filled with that default. A periodic raw energy-register reading in Wh
        /// at the outlet is written with "value" alone.
        /// </summary>
        [JsonProperty("context", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(ReadingContexts.SamplePeriodic)]
        public ReadingContexts Context { get; private set; }

        [JsonProperty("format", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(ValueFormats.Raw)]
        public ValueFormats Format { get; private set; }

        [JsonProperty("measurand", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(Measurands.EnergyActiveImportRegister)]
        public Measurands Measurand { get; private set; }

        /// <summary>
        /// Phase has no default, so null leaves it out.
        /// </summary>
        [JsonProperty("phase")]
        public Phases? Phase { get; private set; }

        [JsonProperty("location", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(Locations.Outlet)]
        public Locations Location { get; private set; }

        [JsonProperty("unit", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(UnitsOfMeasure.Wh)]
        public UnitsOfMeasure Unit { get; private set; }
    }

    /// <summary>
    /// Sampled values taken at one point in time.
    /// </summary>
    public class MeterValue
    {
        private MeterValue() { }

        public MeterValue(DateTime timestamp, IEnumerable<SampledValue> sampledValues)
        {
            Timestamp = timestamp;
            // The readings are copied into a new list. A null sampledValues throws from ToList.
            SampledValues = sampledValues.ToList();
        }

        [JsonProperty("timestamp", Required = Required.Always)]
        public DateTime Timestamp { get; private set; }

        [JsonProperty("sampledValue", Required = Required.Always)]
        public List<SampledValue> SampledValues { get; private set; }
    }

    /// <summary>
    /// One entry of a GetConfiguration answer.
    /// </summary>
    public class ConfigurationKey
    {
        private ConfigurationKey() { }

        public ConfigurationKey(string key, bool readOnly, string value)
        {
            Key = key;
            Readonly = readOnly;
            Value = value;
        }

        [JsonProperty("key", Required = Required.Always)]
        public string Key { get; private set; }

        /// <summary>
        /// The wire name is all lower case, "readonly".
        /// </summary>
        [JsonProperty("readonly", Required = Required.Always)]
        public bool Readonly { get; private set; }

        [JsonProperty("value")]
        public string Value { get; private set; }
    }

    /// <summary>
    /// The outcome of handling a request; an error code of OCPP-J when it failed.
    /// </summary>
    public class Result
    {
        private Result(string errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public string ErrorCode { get; }
        public string Description { get; }
        /// <summary>
        /// Success depends only on the error code being null; Description plays no part.
        /// Result.OK() has both null.
        /// </summary>
        public bool Succeeded { get { return ErrorCode == null; } }

        public static Result OK() { return new Result(null, null); }
        public static Result Server(string description) { return new Result("InternalError", description); }
    }

    /// <summary>
    /// The action names of OCPP 1.6J.
    /// </summary>
    public static class Actions
    {
        public const string Authorize = "Authorize";
        public const string BootNotification = "BootNotification";
        public const string CancelReservation = "CancelReservation";
        public const string ChangeAvailability = "ChangeAvailability";
        public const string ChangeConfiguration = "ChangeConfiguration";
        public const string ClearCache = "ClearCache";
        public const string ClearChargingProfile = "ClearChargingProfile";
        public const string DataTransfer = "DataTransfer";
        public const string DiagnosticsStatusNotification = "DiagnosticsStatusNotification";
        public const string FirmwareStatusNotification = "FirmwareStatusNotification";
        public const string GetCompositeSchedule = "GetCompositeSchedule";
        public const string GetConfiguration = "GetConfiguration";
        public const string GetDiagnostics = "GetDiagnostics";
        public const string GetLocalListVersion = "GetLocalListVersion";
        public const string Heartbeat = "Heartbeat";
        public const string MeterValues = "MeterValues";
        public const string RemoteStartTransaction = "RemoteStartTransaction";
        public const string RemoteStopTransaction = "RemoteStopTransaction";
        public const string ReserveNow = "ReserveNow";
        public const string Reset = "Reset";
        public const string SendLocalList = "SendLocalList";
        public const string SetChargingProfile = "SetChargingProfile";
        public const string StartTransaction = "StartTransaction";
        public const string StatusNotification = "StatusNotification";
        public const string StopTransaction = "StopTransaction";
        public const string TriggerMessage = "TriggerMessage";
        public const string UnlockConnector = "UnlockConnector";
        public const string UpdateFirmware = "UpdateFirmware";
    }

    public interface IRequest
    {
        DateTime RequestTimestamp { get; set; }
        JObject ToJSON();
    }

    public interface IResponse
    {
        Result Result { get; }
        JObject ToJSON();
    }

    /// <summary>
    /// A request; the action on the wire is the class name less "Request".
    /// </summary>
    public abstract class RequestBase<T> : IRequest where T : RequestBase<T>
    {
        /// <summary>
        /// This is set whenever the object is constructed, including by the deserializer, so a
        /// parsed request carries its parse time. JsonIgnore keeps it off the wire.
        /// </summary>
        [JsonIgnore]
        public DateTime RequestTimestamp { get; set; } = DateTime.UtcNow;

        public virtual JObject ToJSON() { return OCPPJson.ToJSON(this); }

        /// <summary>
        /// T is the derived type, so this yields a typed request without a cast.
        /// </summary>
        public static bool TryParse(JObject json, out T request)
        {
            return OCPPJson.TryParse(json, out request);
        }
    }

    /// <summary>
    /// The answer to a request of type TRequest.
    /// </summary>
    public abstract class ResponseBase<TRequest, T> : IResponse where T : ResponseBase<TRequest, T>
    {
        /// <summary>
        /// The deserializer uses this path. Result starts as OK, and Request stays null until
        /// ResponseBase.TryParse sets it.
        /// </summary>
        protected ResponseBase() { Result = Result.OK(); }

        protected ResponseBase(TRequest request, Result result = null)
        {
            Request = request;
            // A null result means OK.
            Result = result ?? Result.OK();
        }

        [JsonIgnore]
        public TRequest Request { get; private set; }

        [JsonIgnore]
        public Result Result { get; protected set; }

        public virtual JObject ToJSON() { return OCPPJson.ToJSON(this); }

        public static bool TryParse(TRequest request, JObject json, out T response)
        {
            if (!OCPPJson.TryParse(json, out response))
                return false;
            // Request is ignored by JSON, so it is linked after parsing. Parsing through OCPPJson
            // alone leaves it null.
            response.Request = request;
            return true;
        }

        public static bool TryParse(TRequest request, out T response)
        {
            // This only succeeds for responses without required fields, such as
            // StatusNotificationResponse. The rest fail on the empty object.
            return TryParse(request, new JObject(), out response);
        }
    }
}
