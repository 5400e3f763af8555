using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Velvodor.OCPP16.MessageBase
{
    /// <summary>
    /// The JSON form of OCPP-J payloads: camelCase fields, enums as their wire text, absent
    /// optional fields instead of nulls, date-times in UTC.
    /// </summary>
    public static class OCPPJson
    {
        /// <summary>
        /// One serializer is shared by all payloads. The camel-case resolver also rewrites names
        /// given in [JsonProperty], so a name starting with an upper-case letter would change on
        /// the wire.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Converters = { new StringEnumConverter(), new ValueConverter() }
        });

        public static JObject ToJSON(object payload)
        {
            return JObject.FromObject(payload, Serializer);
        }

        /// <summary>
        /// Reads a payload; a missing required field or an unknown enum text gives false.
        /// </summary>
        public static bool TryParse<T>(JObject json, out T payload) where T : class
        {
            try
            {
                // A null JSON is read as an empty object. Payloads without required fields still
                // parse; the others fail.
                payload = (json ?? new JObject()).ToObject<T>(Serializer);
                return payload != null;
            }
            catch (Exception ex)
            {
                // Every exception becomes false here, including those from IdToken.Parse and
                // Connector_Id.Parse inside ValueConverter.
                LogOCPP.DebugExc("TryParse " + typeof(T).Name + " " + json, ex);
                payload = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the identifier structs as the plain JSON value they stand for.
        /// </summary>
        private class ValueConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                Type type = Nullable.GetUnderlyingType(objectType) ?? objectType;
                return type == typeof(IdToken) || type == typeof(Connector_Id) || type == typeof(Transaction_Id);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A default IdToken is written as "".
                if (value is IdToken token) writer.WriteValue(token.ToString());
                else if (value is Connector_Id connectorId) writer.WriteValue(connectorId.Value);
                else writer.WriteValue(((Transaction_Id)value).Value);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                // JSON null yields null, which only fits nullable targets such as IdToken?.
                if (token.Type == JTokenType.Null)
                    return null;
                Type type = Nullable.GetUnderlyingType(objectType) ?? objectType;
                if (type == typeof(IdToken))
                    return IdToken.Parse(token.Value<string>());
                if (type == typeof(Connector_Id))
                    return Connector_Id.Parse(token.Value<int>());
                return new Transaction_Id(token.Value<ulong>());
            }
        }
    }
}
