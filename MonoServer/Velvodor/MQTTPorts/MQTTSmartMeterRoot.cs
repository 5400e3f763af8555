using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Message class received by SHM device messages
    /// </summary>
    public class MQTTSmartMeterRoot
    {
        /// <summary>
        /// Meter-ID
        /// </summary>
        [JsonProperty("0-0:96.1.0")]
        public MQTTSMRootStringValue MeterID { get; set; }
        /// <summary>
        /// Software version
        /// </summary>
        [JsonProperty("0-0:2.0.1")]
        public MQTTSMRootIntValueWithTime _00201 { get; set; }
        /// <summary>
        /// Device timestamp
        /// </summary>
        [JsonProperty("0-0:1.0.0")]
        public MQTTSMRootIntValueWithTime Timestamp { get; set; }
        /// <summary>
        /// Active energy demand in Wh
        /// </summary>
        [JsonProperty("1-0:1.8.0")]
        public MQTTSMRootLongValueWithTime ActiveEnergyInput { get; set; }
        /// <summary>
        /// Active energy output in Wh
        /// </summary>
        [JsonProperty("1-0:2.8.0")]
        public MQTTSMRootLongValueWithTime ActiveEnergyOutput { get; set; }
        /// <summary>
        /// Active Power current in W
        /// </summary>
        [JsonProperty("1-0:1.7.0")]
        public MQTTSMRootLongValueWithTime ActivePowerInput { get; set; }
        /// <summary>
        /// Active Power supply current in W
        /// </summary>
        [JsonProperty("1-0:2.7.0")]
        public MQTTSMRootLongValueWithTime ActivePowerOutput { get; set; }
        /// <summary>
        /// Voltage of phase 1 in V
        /// </summary>
        [JsonProperty("1-0:32.7.0")]
        public MQTTSMRootDoubleValueWithTime Voltage1 { get; set; }
        /// <summary>
        /// Voltage of phase 2 in V
        /// </summary>
        [JsonProperty("1-0:52.7.0")]
        public MQTTSMRootDoubleValueWithTime Voltage2 { get; set; }
        /// <summary>
        /// Voltage of phase 3 in V
        /// </summary>
        [JsonProperty("1-0:72.7.0")]
        public MQTTSMRootDoubleValueWithTime Voltage3 { get; set; }
        /// <summary>
        /// Current of phase 1 in A
        /// </summary>
        [JsonProperty("1-0:31.7.0")]
        public MQTTSMRootDoubleValueWithTime Current1 { get; set; }
        /// <summary>
        /// Current of phase 2 in A
        /// </summary>
        [JsonProperty("1-0:51.7.0")]
        public MQTTSMRootDoubleValueWithTime Current2 { get; set; }
        /// <summary>
        /// Current of phase 3 in A
        /// </summary>
        [JsonProperty("1-0:71.7.0")]
        public MQTTSMRootDoubleValueWithTime Current3 { get; set; }
        /// <summary>
        /// Power factor of all phases
        /// </summary>
        [JsonProperty("1-0:13.7.0")]
        public MQTTSMRootDoubleValueWithTime PowerFactorTotal { get; set; }
        /// <summary>
        /// message number
        /// </summary>
        [JsonProperty("0-0:2.0.0")]
        public MQTTSMRootIntValueWithTime MessageNumber { get; set; }
        /// <summary>
        /// API version string
        /// </summary>
        [JsonProperty("api_version")]
        public string ApiVersion { get; set; }
        /// <summary>
        /// Device name
        /// </summary>
        [JsonProperty("name")]
        public string DeviceID { get; set; }
        /// <summary>
        /// Unix timestamp of sending
        /// </summary>
        [JsonProperty("sma_time")]
        public double SmaTime { get; set; }
    }
}
