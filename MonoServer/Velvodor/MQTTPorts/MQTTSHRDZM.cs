/*
 * Describes one JSON reading from a meter in two key layouts and hands it to the MQTT input
 * pipeline. MQTTSHRDZMRoot declares every field as virtual with no JSON mapping.
 * MQTTSHRDZMRootFullOBIS and MQTTSHRDZMRootShortOBIS override each field only to attach its key.
 * The full layout puts a "1-0:" prefix on register keys and the short layout leaves it off.
 * MQTTSHRDZM subscribes to the configured topic and creates an MQTT_SHRDZMClient. Its Received
 * stores a parsed root of either layout in Root before calling OnDataReceived.
 */
using Newtonsoft.Json;
using Velvodor.MQTTBase;

namespace Velvodor.MQTTPorts
{
    public class MQTTSHRDZM : MQTTInputBase
    {
        /// <summary>
        /// Typed as the base class so either layout can be stored; readers go through the virtual
        /// properties and need not know which subclass was parsed.
        /// </summary>
        public MQTTSHRDZMRoot Root { get; private set; }

        public MQTTSHRDZM() : base() { }

        public override string GetSubscribeTopic()
        {
            // Null and empty Topic both yield an empty string.
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            return Topic;
        }

        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_SHRDZMClient(connectInfos, clientInfos);

        public void Received(MQTTSHRDZMRoot root)
        {
            Root = root;
            OnDataReceived();
        }
    }

    /// <summary>
    /// Register keys here carry the "1-0:" prefix, so a payload entry "1-0:1.8.0" fills
    /// ActiveEnergyInput.
    /// </summary>
    public class MQTTSHRDZMRootFullOBIS : MQTTSHRDZMRoot
    {
        [JsonProperty("timestamp")]
        public override System.DateTime LocalTime { get; set; }

        [JsonProperty("id")]
        public override string DeviceID { get; set; }

        [JsonProperty("1-0:1.8.0")]
        public override long ActiveEnergyInput { get; set; }

        [JsonProperty("1-0:2.8.0")]
        public override long ActiveEnergyOutput { get; set; }

        [JsonProperty("1-0:1.7.0")]
        public override long ActivePowerInput { get; set; }

        [JsonProperty("1-0:2.7.0")]
        public override long ActivePowerOutput { get; set; }

        [JsonProperty("1-0:32.7.0")]
        public override double Voltage1 { get; set; }

        /// <summary>
        /// Phase 2 and 3 values are nullable. A payload without "1-0:52.7.0" leaves Voltage2 null,
        /// while a payload without "1-0:32.7.0" leaves Voltage1 at 0, so only the nullable ones
        /// show that a key was absent.
        /// </summary>
        [JsonProperty("1-0:52.7.0")]
        public override double? Voltage2 { get; set; }

        [JsonProperty("1-0:72.7.0")]
        public override double? Voltage3 { get; set; }

        [JsonProperty("1-0:31.7.0")]
        public override double Current1 { get; set; }

        [JsonProperty("1-0:51.7.0")]
        public override double? Current2 { get; set; }

        [JsonProperty("1-0:71.7.0")]
        public override double? Current3 { get; set; }

        [JsonProperty("1-0:13.7.0")]
        public override double PowerFactorTotal { get; set; }

        [JsonProperty("1-0:16.7.0")]
        public override double ApparenPowerTotal { get; set; }

        [JsonProperty("uptime")]
        public override string UpTime { get; set; }

        [JsonProperty("UTC")]
        public override System.DateTime UtcTime { get; set; }
    }

    /// <summary>
    /// Same fields as the full layout with the "1-0:" prefix dropped from register keys, e.g.
    /// "1.8.0" instead of "1-0:1.8.0". The timestamp, id, uptime and UTC keys are identical in both
    /// layouts.
    /// </summary>
    public class MQTTSHRDZMRootShortOBIS : MQTTSHRDZMRoot
    {
        [JsonProperty("timestamp")]
        public override System.DateTime LocalTime { get; set; }

        [JsonProperty("id")]
        public override string DeviceID { get; set; }

        [JsonProperty("1.8.0")]
        public override long ActiveEnergyInput { get; set; }

        [JsonProperty("2.8.0")]
        public override long ActiveEnergyOutput { get; set; }

        [JsonProperty("1.7.0")]
        public override long ActivePowerInput { get; set; }

        [JsonProperty("2.7.0")]
        public override long ActivePowerOutput { get; set; }

        [JsonProperty("32.7.0")]
        public override double Voltage1 { get; set; }

        [JsonProperty("52.7.0")]
        public override double? Voltage2 { get; set; }

        [JsonProperty("72.7.0")]
        public override double? Voltage3 { get; set; }

        [JsonProperty("31.7.0")]
        public override double Current1 { get; set; }

        [JsonProperty("51.7.0")]
        public override double? Current2 { get; set; }

        [JsonProperty("71.7.0")]
        public override double? Current3 { get; set; }

        [JsonProperty("13.7.0")]
        public override double PowerFactorTotal { get; set; }

        [JsonProperty("16.7.0")]
        public override double ApparenPowerTotal { get; set; }

        [JsonProperty("uptime")]
        public override string UpTime { get; set; }

        [JsonProperty("UTC")]
        public override System.DateTime UtcTime { get; set; }
    }

    /// <summary>
    /// Carries no JsonProperty attributes, so Newtonsoft deserializing straight into this type
    /// matches keys against the property names. The OBIS-keyed layouts bind only through the
    /// subclasses.
    /// </summary>
    public class MQTTSHRDZMRoot
    {
        public virtual System.DateTime LocalTime { get; set; }

        public virtual string DeviceID { get; set; }

        public virtual long ActiveEnergyInput { get; set; }
        public virtual long ActiveEnergyOutput { get; set; }

        public virtual long ActivePowerInput { get; set; }
        public virtual long ActivePowerOutput { get; set; }

        public virtual double Voltage1 { get; set; }
        public virtual double? Voltage2 { get; set; }
        public virtual double? Voltage3 { get; set; }

        public virtual double Current1 { get; set; }
        public virtual double? Current2 { get; set; }
        public virtual double? Current3 { get; set; }

        public virtual double PowerFactorTotal { get; set; }
        public virtual double ApparenPowerTotal { get; set; }

        public virtual string UpTime { get; set; }
        /// <summary>
        /// LocalTime ("timestamp") and UtcTime ("UTC") are read from two separate keys; nothing
        /// here converts one into the other.
        /// </summary>
        public virtual System.DateTime UtcTime { get; set; }
    }
}
