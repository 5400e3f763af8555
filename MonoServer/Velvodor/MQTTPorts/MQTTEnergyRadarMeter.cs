/*
 * Holds the latest readings of a three-phase energy meter. CreateNewClient pairs the device with
 * an MQTT_ERMClient, and Received takes a JToken whose entries each carry a key, a decimal power
 * and a values array. Each entry's values are scaled by ten to that power and stored through
 * private setters, so callers can only read the public getters. Voltages and currents keep their
 * fractions, while power and energy readings are rounded to whole numbers. OnDataReceived is
 * raised once per message, after all entries have been processed.
 */
using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;
using System;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Base class for ER meters
    /// </summary>
    public class MQTTEnergyRadarMeter : MQTTInputBase
    {
        /// <summary>
        /// Constructor, 2024-06-13
        /// </summary>
        public MQTTEnergyRadarMeter()
        {
        }

        /// <summary>
        /// Each reading stays null until a message carries its key. After that it keeps the last
        /// value received, and no code here clears it.
        /// </summary>
        private double? _v1;
        /// <summary>
        /// Get instantaneous voltage L1 (V), 2024-06-13
        /// </summary>
        public double? Voltage1
        {
            get { return _v1; }
        }
        private void SetVoltage1(double? value)
        {
            _v1 = value;
        }

        private double? _v2;
        /// <summary>
        /// Get instantaneous voltage L2 (V), 2024-06-13
        /// </summary>
        public double? Voltage2
        {
            get { return _v2; }
        }
        private void SetVoltage2(double? value)
        {
            _v2 = value;
        }

        private double? _v3;
        /// <summary>
        /// Get instantaneous voltage L3 (V), 2024-06-13
        /// </summary>
		public double? Voltage3
        {
            get { return _v3; }
        }
        private void SetVoltage3(double? value)
        {
            _v3 = value;
        }

        private double? _i1;
        /// <summary>
        /// Get instantaneous current L1 (A),2024-06-13
        /// </summary>
        public double? Current1
        {
            get { return _i1; }
        }
        private void SetCurrent1(double? value)
        {
            _i1 = value;
        }

        private double? _i2;
        /// <summary>
        /// Get instantaneous current L2 (A), 2024-06-13
        /// </summary>
        public double? Current2
        {
            get { return _i2; }
        }
        private void SetCurrent2(double? value)
        {
            _i2 = value;
        }

        private double? _i3;
        /// <summary>
        /// Get instantaneous current L3 (A), 2024-06-13
        /// </summary>
		public double? Current3
        {
            get { return _i3; }
        }
        private void SetCurrent3(double? value)
        {
            _i3 = value;
        }

        /// <summary>
        /// The Input and Output pairs are filled from keys ending in 1 and 2: p1/p2, a1/a2 and
        /// r1/r2.
        /// </summary>
        private long? _p1;
        /// <summary>
        /// Total system power (W), 2024-06-13
        /// </summary>
        public long? ActivePowerInput
        {
            get { return _p1; }
        }
        private void SetActivePowerInput(long? value)
        {
            _p1 = value;
        }

        private long? _p2;
        /// <summary>
        /// Total system power (W), 2024-06-13
        /// </summary>
        public long? ActivePowerOutput
        {
            get { return _p2; }
        }
        private void SetActivePowerOutput(long? value)
        {
            _p2 = value;
        }

        private long? _a1;
        /// <summary>
        /// Total system consumed active energy (Wh), 2024-06-13
        /// </summary>
        public long? ActiveEnergyInput
        {
            get { return _a1; }
        }
        private void SetActiveEnergyInput(long? value)
        {
            _a1 = value;
        }

        private long? _a2;
        /// <summary>
        /// Total system consumed active energy (Wh), 2024-06-13
        /// </summary>
		public long? ActiveEnergyOutput
        {
            get { return _a2; }
        }
        private void SetActiveEnergyOutput(long? value)
        {
            _a2 = value;
        }

        private long? _r1;
        /// <summary>
        /// Total system consumed reactive energy (VARh), 2024-06-13
        /// </summary>
        public long? ReactiveEnergyInput
        {
            get { return _r1; }
        }
        private void SetReactiveEnergyInput(long? value)
        {
            _r1 = value;
        }

        private long? _r2;
        /// <summary>
        /// Total system consumed reactive energy (VARh), 2024-06-13
        /// </summary>
		public long? ReactiveEnergyOutput
        {
            get { return _r2; }
        }
        private void SetReactiveEnergyOutput(long? value)
        {
            _r2 = value;
        }

        /// <summary>
        /// Schema started, 2024-06-13
        /// </summary>
        public void SchemaStarted()
        {
            base.SchemaStarted();
        }
        /// <summary>
        /// Schema stopped
        /// </summary>
        public void SchemaStopping()
        {
            base.SchemaStopping();
        }

        /// <summary>
        /// Get Subscribe topic, 2024-06-13
        /// </summary>
        /// <returns></returns>
        public override string GetSubscribeTopic()
        {
            // An empty Topic yields an empty filter, which MQTT_Connection.MessageReceived treats
            // as no subscription, so the meter then receives nothing.
            if (string.IsNullOrEmpty(Topic))
            {
                return string.Empty;
            }
            string tosub = Topic;
            // A trailing slash is added only once: Topic "meters/erm" gives "meters/erm/", while
            // "meters/erm/" is returned unchanged.
            if (!Topic.EndsWith("/"))
            {
                tosub += "/";
            }
            return tosub;
        }

        /// <summary>
        /// Create new client, 2024-06-13
        /// </summary>
        /// <param name="connectInfos"></param>
        /// <param name="clientInfos"></param>
        /// <returns></returns>
        public override MQTT_ClientBase CreateNewClient(
            MQTT_ConnectInfos connectInfos,
                MQTT_ClientInfos clientInfos)
        {
            return new MQTT_ERMClient(
                connectInfos,
                    clientInfos);
        }

        /// <summary>
        /// Received data from ERM, 2024-06-13
        /// </summary>
        /// <param name="datas"></param>
        public void Received(JToken datas)
        {
            string tempName;
            // Each element of datas is one register entry. An exception is caught per entry, so a
            // failing entry does not stop the remaining entries from being read.
            foreach (JToken data in datas)
            {
                try
                {
                    tempName = (string)data["key"];
                    var power = Convert.ToInt32(data["power"]);
                    // The two loops build the factor 10^power one step at a time. Power -1 gives
                    // 0.1, so a raw 2305 for v1 becomes 230.5 V; power 2 gives 100; power 0 leaves
                    // the factor at 1.
                    double divisor = 1.0;
                    while (power < 0)
                    {
                        divisor = divisor / 10.0;
                        power++;
                    }
                    while (power > 0)
                    {
                        divisor = divisor * 10.0;
                        power--;
                    }
                    Convert.ToInt32(data["logScale"]);

                    // If an entry's values array has several elements, each one is written in
                    // turn, and the last one is what remains stored.
                    foreach (JToken v in data["values"])
                    {
                        // Keys not listed below fall through the switch and are ignored.
                        switch (tempName)
                        {
                            case "v1":
                                SetVoltage1(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            case "v2":
                                SetVoltage2(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            case "v3":
                                SetVoltage3(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            case "i1":
                                SetCurrent1(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            case "i2":
                                SetCurrent2(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            case "i3":
                                SetCurrent3(Convert.ToDouble(v["value"]) * divisor);
                                break;
                            // Power and energy values are stored as whole numbers after the power
                            // factor is applied to them.
                            case "p1":
                                // Convert.ToInt64 rounds the scaled double to the nearest whole
                                // number rather than truncating it: a raw 12346 with power -1
                                // becomes 1234.6 and is stored as 1235.
                                SetActivePowerInput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                            case "p2":
                                SetActivePowerOutput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                            case "a1":
                                SetActiveEnergyInput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                            case "a2":
                                SetActiveEnergyOutput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                            case "r1":
                                SetReactiveEnergyInput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                            case "r2":
                                SetReactiveEnergyOutput(Convert.ToInt64(Convert.ToDouble(v["value"]) * divisor));
                                break;
                        }
                    }
                }
                catch (Exception m)
                {
                    // Only the latest failure is kept, since each caught exception overwrites
                    // StatusInfo with its message and stack trace.
                    StatusInfo = "Exception: " + m.Message + @"
Trace: " + m.StackTrace;
                }
            }
            // This is raised even when some or all entries failed, so listeners see whichever
            // readings were updated before the failure.
            OnDataReceived();
        }

    }
}
