using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Shelly Pro 3EM: readings come as JSON on Topic/status/em:0 (power) and
    /// Topic/status/emdata:0 (energy); a reading missing from a message keeps its last value.
    /// </summary>
    public class MQTTShellypro3em : MQTTInputBase
    {
        public MQTTShellypro3em() : base() { }

        public double? Voltage1 { get; private set; }
        public double? Voltage2 { get; private set; }
        public double? Voltage3 { get; private set; }
        public double? Current1 { get; private set; }
        public double? Current2 { get; private set; }
        public double? Current3 { get; private set; }
        public double? CurrentTotal { get; private set; }
        public double? ActivePowerTotal { get; private set; }
        public double? ApparentPowerTotal { get; private set; }
        public double? ReactivePowerTotal { get; private set; }
        public double? ActivePower1 { get; private set; }
        public double? ActivePower2 { get; private set; }
        public double? ActivePower3 { get; private set; }
        public double? ApparentPower1 { get; private set; }
        public double? ApparentPower2 { get; private set; }
        public double? ApparentPower3 { get; private set; }
        public double? ReactivePower1 { get; private set; }
        public double? ReactivePower2 { get; private set; }
        public double? ReactivePower3 { get; private set; }
        public double? PowerFactor1 { get; private set; }
        public double? Powerfaktor2 { get; private set; }
        public double? Powerfaktor3 { get; private set; }
        public double? ActiveEnergyInput { get; private set; }
        public double? ActiveEnergyInput1 { get; private set; }
        public double? ActiveEnergyInput2 { get; private set; }
        public double? ActiveEnergyInput3 { get; private set; }
        public double? ActiveEnergyOutput { get; private set; }
        public double? ActiveEnergyOutput1 { get; private set; }
        public double? ActiveEnergyOutput2 { get; private set; }
        public double? ActiveEnergyOutput3 { get; private set; }

        public override string GetSubscribeTopic()
        {
            if (string.IsNullOrEmpty(Topic)) return string.Empty;
            // "+" matches exactly one level, so both status/em:0 and status/emdata:0 arrive here,
            // along with any other status topic. The client filters them.
            return Topic.TrimEnd('/') + "/status/+";
        }
        public override MQTT_ClientBase CreateNewClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) => new MQTT_SPRO3EMClient(connectInfos, clientInfos);

        /// <summary>
        /// The em and emdata messages carry different keys, so each message updates only its own
        /// group and keeps the other's values. OnDataReceived is raised for both kinds.
        /// </summary>
        public void Received(JObject o)
        {
            Voltage1 = Read(o, "a_voltage", Voltage1);
            Voltage2 = Read(o, "b_voltage", Voltage2);
            Voltage3 = Read(o, "c_voltage", Voltage3);
            Current1 = Read(o, "a_current", Current1);
            Current2 = Read(o, "b_current", Current2);
            Current3 = Read(o, "c_current", Current3);
            CurrentTotal = Read(o, "total_current", CurrentTotal);
            ActivePowerTotal = Read(o, "total_act_power", ActivePowerTotal);
            ApparentPowerTotal = Read(o, "total_aprt_power", ApparentPowerTotal);
            ActivePower1 = Read(o, "a_act_power", ActivePower1);
            ActivePower2 = Read(o, "b_act_power", ActivePower2);
            ActivePower3 = Read(o, "c_act_power", ActivePower3);
            ApparentPower1 = Read(o, "a_aprt_power", ApparentPower1);
            ApparentPower2 = Read(o, "b_aprt_power", ApparentPower2);
            ApparentPower3 = Read(o, "c_aprt_power", ApparentPower3);
            PowerFactor1 = Read(o, "a_pf", PowerFactor1);
            Powerfaktor2 = Read(o, "b_pf", Powerfaktor2);
            Powerfaktor3 = Read(o, "c_pf", Powerfaktor3);
            ActiveEnergyInput = Read(o, "total_act", ActiveEnergyInput);
            ActiveEnergyInput1 = Read(o, "a_total_act_energy", ActiveEnergyInput1);
            ActiveEnergyInput2 = Read(o, "b_total_act_energy", ActiveEnergyInput2);
            ActiveEnergyInput3 = Read(o, "c_total_act_energy", ActiveEnergyInput3);
            ActiveEnergyOutput = Read(o, "total_act_ret", ActiveEnergyOutput);
            ActiveEnergyOutput1 = Read(o, "a_total_act_ret_energy", ActiveEnergyOutput1);
            ActiveEnergyOutput2 = Read(o, "b_total_act_ret_energy", ActiveEnergyOutput2);
            ActiveEnergyOutput3 = Read(o, "c_total_act_ret_energy", ActiveEnergyOutput3);
            OnDataReceived();
        }
        private static double? Read(JObject o, string key, double? last)
        {
            // A key that is present with a JSON null sets the reading to null. A non-numeric value
            // throws, which leaves the readings before it already updated.
            return o.ContainsKey(key) ? (double?)o[key] : last;
        }
    }

    public class MQTT_SPRO3EMClient : MQTT_ClientBase
    {
        public MQTT_SPRO3EMClient(MQTT_ConnectInfos connectInfos, MQTT_ClientInfos clientInfos) : base(connectInfos, clientInfos)
        {
        }

        public override void Received(string jsonMessage, string topic)
        {
            // Only the meter's em/emdata status carries readings.
            if (!topic.Contains("/status/em")) return;
            try
            {
                // Parse throws for text that is not a JSON object; the catch below stores that
                // error.
                var o = JObject.Parse(jsonMessage);
                // The device is looked up by the creator's DeviceID. A running device of another
                // type is reported as not defined as well.
                if (RunningDevices.TryGetValue(ClientInfos.CreatorDevice.DeviceID, out IMQTTInputDevice device) && device is MQTTShellypro3em meter)
                    meter.Received(o);
                else
                    StatusInfo = "Device " + ClientInfos.CreatorDevice.DeviceID + " not defined";
            }
            catch (System.Exception ex)
            {
                // A parse error changes no reading; only StatusInfo records it.
                StatusInfo = MQTTDeviceManager.GetExceptionInfo("Received", ex);
            }
        }
    }
}
