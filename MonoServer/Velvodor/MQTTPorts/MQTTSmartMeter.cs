/*
 * Describes a smart meter JSON message in which each register is a nested object rather than a
 * bare number, and feeds it into the MQTT input pipeline. MQTTSmartMeterRoot declares the fields
 * as virtual. MQTTSmartMeterRootFullOBIS and MQTTSmartMeterRootShortOBIS override them to bind
 * either prefixed keys such as "1-0:1.8.0" and "0-0:96.1.0" or the same keys without the prefix.
 * Each register object derives from MQTTSMRootBase, so it carries its own sma_time beside its
 * value. MQTTSmartMeter subscribes to the configured topic, creates an MQTT_SMClient and publishes
 * a parsed root through Received.
 */
using Newtonsoft.Json;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Prefixes differ by register: meter id, firmware, timestamp and message number use "0-0:",
    /// while the measured registers use "1-0:". The root-level api_version, name and sma_time keys
    /// have no prefix.
    /// </summary>
    public class MQTTSmartMeterRootFullOBIS : MQTTSmartMeterRoot
    {
        [JsonProperty("0-0:96.1.0")]
        public override MQTTSMRootStringValue MeterID { get; set; }

        [JsonProperty("0-0:2.0.1")]
        public override MQTTSMRootIntValueWithTime FirmwareVersion { get; set; }

        [JsonProperty("0-0:1.0.0")]
        public override MQTTSMRootIntValueWithTime Timestamp { get; set; }

        /// <summary>
        /// Each register binds a whole object, so a message lacking "1-0:1.8.0" leaves
        /// ActiveEnergyInput null, and reading ActiveEnergyInput.Value then throws
        /// NullReferenceException.
        /// </summary>
        [JsonProperty("1-0:1.8.0")]
        public override MQTTSMRootLongValueWithTime ActiveEnergyInput { get; set; }

        [JsonProperty("1-0:2.8.0")]
        public override MQTTSMRootLongValueWithTime ActiveEnergyOutput { get; set; }

        [JsonProperty("1-0:1.7.0")]
        public override MQTTSMRootLongValueWithTime ActivePowerInput { get; set; }

        [JsonProperty("1-0:2.7.0")]
        public override MQTTSMRootLongValueWithTime ActivePowerOutput { get; set; }

        [JsonProperty("1-0:32.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage1 { get; set; }

        [JsonProperty("1-0:52.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage2 { get; set; }

        [JsonProperty("1-0:72.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage3 { get; set; }

        [JsonProperty("1-0:31.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current1 { get; set; }

        [JsonProperty("1-0:51.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current2 { get; set; }

        [JsonProperty("1-0:71.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current3 { get; set; }

        [JsonProperty("1-0:13.7.0")]
        public override MQTTSMRootDoubleValueWithTime PowerFactorTotal { get; set; }

        [JsonProperty("0-0:2.0.0")]
        public override MQTTSMRootIntValueWithTime MessageNumber { get; set; }

        [JsonProperty("api_version")]
        public override string ApiVersion { get; set; }

        /// <summary>
        /// The payload's "name" key, not an id key, fills DeviceID.
        /// </summary>
        [JsonProperty("name")]
        public override string DeviceID { get; set; }

        /// <summary>
        /// This is the root-level sma_time. Each nested register reads its own sma_time separately
        /// through MQTTSMRootBase.
        /// </summary>
        [JsonProperty("sma_time")]
        public override double SmaTime { get; set; }
    }

    /// <summary>
    /// Identical to the full layout except that the "0-0:" and "1-0:" prefixes are stripped, so
    /// "96.1.0" fills MeterID and "1.8.0" fills ActiveEnergyInput.
    /// </summary>
    public class MQTTSmartMeterRootShortOBIS : MQTTSmartMeterRoot
    {
        [JsonProperty("96.1.0")]
        public override MQTTSMRootStringValue MeterID { get; set; }

        [JsonProperty("2.0.1")]
        public override MQTTSMRootIntValueWithTime FirmwareVersion { get; set; }

        [JsonProperty("1.0.0")]
        public override MQTTSMRootIntValueWithTime Timestamp { get; set; }

        [JsonProperty("1.8.0")]
        public override MQTTSMRootLongValueWithTime ActiveEnergyInput { get; set; }

        [JsonProperty("2.8.0")]
        public override MQTTSMRootLongValueWithTime ActiveEnergyOutput { get; set; }

        [JsonProperty("1.7.0")]
        public override MQTTSMRootLongValueWithTime ActivePowerInput { get; set; }

        [JsonProperty("2.7.0")]
        public override MQTTSMRootLongValueWithTime ActivePowerOutput { get; set; }

        [JsonProperty("32.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage1 { get; set; }

        [JsonProperty("52.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage2 { get; set; }

        [JsonProperty("72.7.0")]
        public override MQTTSMRootDoubleValueWithTime Voltage3 { get; set; }

        [JsonProperty("31.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current1 { get; set; }

        [JsonProperty("51.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current2 { get; set; }

        [JsonProperty("71.7.0")]
        public override MQTTSMRootDoubleValueWithTime Current3 { get; set; }

        [JsonProperty("13.7.0")]
        public override MQTTSMRootDoubleValueWithTime PowerFactorTotal { get; set; }

        [JsonProperty("2.0.0")]
        public override MQTTSMRootIntValueWithTime MessageNumber { get; set; }

        [JsonProperty("api_version")]
        public override string ApiVersion { get; set; }

        [JsonProperty("name")]
        public override string DeviceID { get; set; }

        [JsonProperty("sma_time")]
        public override double SmaTime { get; set; }
    }
    /// <summary>
    /// Holds no JSON mapping itself; its virtual properties give callers one shape to read
    /// whichever layout was parsed.
    /// </summary>
    public class MQTTSmartMeterRoot
    {
        public virtual string ApiVersion { get; set; }
        public virtual string DeviceID { get; set; }
        public virtual double SmaTime { get; set; }

        public virtual MQTTSMRootStringValue MeterID { get; set; }
        public virtual MQTTSMRootIntValueWithTime FirmwareVersion { get; set; }
        public virtual MQTTSMRootIntValueWithTime Timestamp { get; set; }
        public virtual MQTTSMRootLongValueWithTime ActiveEnergyInput { get; set; }
        public virtual MQTTSMRootLongValueWithTime ActiveEnergyOutput { get; set; }
        public virtual MQTTSMRootLongValueWithTime ActivePowerInput { get; set; }
        public virtual MQTTSMRootLongValueWithTime ActivePowerOutput { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Voltage1 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Voltage2 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Voltage3 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Current1 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Current2 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime Current3 { get; set; }
        public virtual MQTTSMRootDoubleValueWithTime PowerFactorTotal { get; set; }
        public virtual MQTTSMRootIntValueWithTime MessageNumber { get; set; }
    }

    /// <summary>
    /// Shared base that gives each register object its own sma_time field.
    /// </summary>
    public class MQTTSMRootBase
    {
        [JsonProperty("sma_time")]
        public double SmaTime { get; set; }
    }

    /// <summary>
    /// Meter identity is carried only as text in value_str, with no numeric value.
    /// </summary>
    public class MQTTSMRootStringValue : MQTTSMRootBase
    {
        [JsonProperty("value_str")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Integer registers carry three forms of the value: value as an int, and value_str and
    /// value_abs_str as text. The class derives none of them from another, so each holds whatever
    /// the payload sent.
    /// </summary>
    public class MQTTSMRootIntValueWithTime : MQTTSMRootBase
    {
        [JsonProperty("value_abs_str")]
        public string AbsValue { get; set; }

        [JsonProperty("value")]
        public int Value { get; set; }

        [JsonProperty("value_str")]
        public string StrValue { get; set; }
    }

    /// <summary>
    /// Same shape as the integer register but with a long Value, used for the energy and active
    /// power registers.
    /// </summary>
    public class MQTTSMRootLongValueWithTime : MQTTSMRootBase
    {
        [JsonProperty("value_abs_str")]
        public string AbsValue { get; set; }

        /// <summary>
        /// A long holds counts past the int limit of 2,147,483,647 that the integer register type
        /// could not.
        /// </summary>
        [JsonProperty("value")]
        public long Value { get; set; }

        [JsonProperty("value_str")]
        public string StrValue { get; set; }
    }

    /// <summary>
    /// Double registers differ from integer ones: value_abs is numeric rather than text, there is
    /// no value_str, and a unit string travels with the number.
    /// </summary>
    public class MQTTSMRootDoubleValueWithTime : MQTTSMRootBase
    {
        [JsonProperty("value_abs")]
        public double AbsValue { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }
}

namespace Velvodor.MQTTPorts
{
    using Velvodor.MQTTBase;

    /// <summary>
    /// Smart meter whose messages carry its name as DeviceID.
    /// </summary>
    public class MQTTSmartMeter : MQTTInputBase
    {
        /// <summary>
        /// Replaced on each Received call; typed as the base so either key layout can be held.
        /// </summary>
        public MQTTSmartMeterRoot Root { get; private set; }

        public MQTTSmartMeter() : base() { }

        public override string GetSubscribeTopic()
        {
            // A null or empty Topic returns an empty string.
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            return Topic;
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_SMClient(connectInfos, clientInfos);

        public void Received(MQTTSmartMeterRoot root)
        {
            Root = root;
            // Called after Root is assigned, so the new message is in place when OnDataReceived
            // runs.
            OnDataReceived();
        }
    }
}
