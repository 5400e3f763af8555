/*
 * Connects one MQTT device to the function-block connector model. The configured device type
 * selects an MQTT input object, builds the connectors that device delivers, and copies each
 * received reading onto them. MQTTPortMfc_ConfigChanged is the central switch: it tears down the
 * previous input and its connectors, creates the new input, sends its DataReceived to a per-device
 * copy method and its StatusChanged to a status refresh. The input stays idle until SchemaStarted,
 * or a FreigabeEuI change to true, hands it the topic, device ID and the MQTT client of the
 * module's com port. TimedGetValue blanks the readings while the link is down, the plug types send
 * an output request back to the device, and the timetable type saves received timetables to a file
 * instead of exposing readings. mInput and mInputType are the shared state every switch reads, so
 * they have to be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

using Velvodor.MQTTBase;
using Velvodor.MQTTPorts;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.MQTT;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Port whose connector set is not fixed. Six connectors are created in the constructor, and
    /// the rest are created and destroyed whenever ConfigType selects a different MQTT device type.
    /// </summary>
    public class MQTTPortMfc : BasicPortBaseMfc, ISerializeMfc, IDisposable, ITimedGetValue
    {
        /// <summary>
        /// Connector IDs passed to each PortConnector as its ConID. The declaration order is not
        /// numeric (46–48 sit before 40), so go by the assigned values. Every ID above DeviceID
        /// (14), plus TimetablePrefix (11), belongs to a device-specific or timetable connector,
        /// and MQTTPortMfc_ConfigChanged relies on exactly that split.
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// Connection flag, driven to Max or Min from mInput.IsConnected. TimedGetValue tests
            /// it with HasValueGT0 to decide whether readings are valid.
            /// </summary>
            Current = 1,
            /// <summary>
            /// Driven to Max or Min from mInput.Subscribed.
            /// </summary>
            Subscribed = 10,
            /// <summary>
            /// Only listed in ConnectorList while the Timetable type is active, and it is one of
            /// the connectors that lock the type once wired.
            /// </summary>
            TimetablePrefix = 11,
            /// <summary>
            /// Receives the input's StatusInfo text.
            /// </summary>
            StatusInfo = 12,
            /// <summary>
            /// Topic configuration. Its last path segment is also reused in timetable file names.
            /// </summary>
            Topic = 13,
            DeviceID = 14,
            Voltage1 = 15,
            Voltage2 = 16,
            Voltage3 = 17,
            Current1 = 18,
            Current2 = 19,
            Current3 = 20,
            CurrentTotal = 21,
            ActivePowerTotal = 22,
            ApparentPowerTotal = 23,
            ReactivePowerTotal = 24,
            ActivePower1 = 25,
            ActivePower2 = 26,
            ActivePower3 = 27,
            ApparentPower1 = 28,
            ApparentPower2 = 29,
            ApparentPower3 = 30,
            ReactivePower1 = 31,
            ReactivePower2 = 32,
            ReactivePower3 = 33,
            PowerFactor1 = 34,
            PowerFactor2 = 35,
            PowerFactor3 = 36,
            ActiveEnergyInput1 = 37,
            ActiveEnergyInput2 = 38,
            ActiveEnergyInput3 = 39,
            ActiveEnergyOutput1 = 46,
            ActiveEnergyOutput2 = 47,
            ActiveEnergyOutput3 = 48,
            ActivePowerInput = 40,
            ActiveEnergyInput = 41,
            ReactiveEnergyInput = 42,
            ActivePowerOutput = 43,
            ActiveEnergyOutput = 44,
            ReactiveEnergyOutput = 45,
            PowerFactorTotal = 49,
            /// <summary>
            /// ID of the connector that publishes the timetable save log, not of a reading.
            /// </summary>
            Timetable = 50,
            ActiveEnergyMinute1 = 51,
            ActiveEnergyMinute2 = 52,
            ActiveEnergyMinute3 = 53,
            TemperatureC = 54,
            OutputStatus = 55,
            /// <summary>
            /// The only ID whose connector acts as an input towards the device;
            /// ConnectorValueChanged turns it into a switch command.
            /// </summary>
            OutputRequest = 56
        }

        #region Felder

        /// <summary>
        /// The current device object, of the concrete type chosen in MQTTPortMfc_ConfigChanged. It
        /// is null before the first configuration and after removeChangeValueProps. Every
        /// DataReceived handler casts it to the type it was attached for.
        /// </summary>
        private MQTTInputBase mInput;
        /// <summary>
        /// Device type that mInput was built for, stored as the MQTTPortTypes value. byte.MaxValue
        /// means no device has been built yet. StopInput and the type switches read this field, so
        /// it has to be assigned only after the old handlers are detached.
        /// </summary>
        private byte mInputType;
        /// <summary>
        /// One client-info object is kept for the port's lifetime and re-pointed at each new input
        /// through SetDevice.
        /// </summary>
        private MQTT_ClientInfos mMqttClient = new MQTT_ClientInfos();
        /// <summary>
        /// Collects the text written while saving timetables. This class never clears it, so each
        /// publish to PCTimetableSaveFn carries everything appended so far.
        /// </summary>
        private StringBuilder mTimetableLog = new StringBuilder();
        /// <summary>
        /// Written as the first byte by Serialize. DeSerialize accepts this value and the earlier
        /// value 1.
        /// </summary>
        private byte currentVersion = 2;

        #region common Input

        /// <summary>
        /// These five connectors are created in the constructor and live until Dispose. The
        /// device-specific connectors below are null until a device type that uses them is
        /// configured.
        /// </summary>
        private PortConnector PCSubscribed;                                         // 10
        private PortConnector PCTimetablePrefix;                                    // 11
        private PortConnector PCStatusInfo;                                         // 12
        private PortConnector PCMQTTTopic;                                          // 13
        private PortConnector PCMQTTDeviceID;                                       // 14

        #endregion

        #region Shelly EM 3 pro

        /// <summary>
        /// Created by addchangeValueProps1 for the Pro 3EM. The single-phase fields Voltage1,
        /// Current1, ActivePower1 and ActiveEnergyOutput1 are also recreated by the plug builders,
        /// and the three-phase voltages and currents by the energy radar and smart meter builders.
        /// </summary>
        private PortConnector PCVoltage1;                                           // 15
        private PortConnector PCVoltage2;                                           // 16
        private PortConnector PCVoltage3;                                           // 17
        private PortConnector PCCurrent1;                                           // 18
        private PortConnector PCCurrent2;                                           // 19
        private PortConnector PCCurrent3;                                           // 20
        private PortConnector PCCurrentTotal;                                       // 21
        private PortConnector PCActivePowerTotal;                                   // 22
        private PortConnector PCApparentPowerTotal;                                 // 23
        private PortConnector PCReactivePowerTotal;                                 // 24
        private PortConnector PCActivePower1;                                       // 25
        private PortConnector PCActivePower2;                                       // 26
        private PortConnector PCActivePower3;                                       // 27
        private PortConnector PCApparentPower1;                                     // 28
        private PortConnector PCApparentPower2;                                     // 29
        private PortConnector PCApparentPower3;                                     // 30
        private PortConnector PCReactivePower1;                                     // 31
        private PortConnector PCReactivePower2;                                     // 32
        private PortConnector PCReactivePower3;                                     // 33
        private PortConnector PCPowerFactor1;                                       // 34
        private PortConnector PCPowerFactor2;                                       // 35
        private PortConnector PCPowerFactor3;                                       // 36
        private PortConnector PCActiveEnergyInput1;                                 // 37
        private PortConnector PCActiveEnergyInput2;                                 // 38
        private PortConnector PCActiveEnergyInput3;                                 // 39
        private PortConnector PCActiveEnergyOutput1;                                // 46
        private PortConnector PCActiveEnergyOutput2;                                // 47
        private PortConnector PCActiveEnergyOutput3;                                // 48

        #endregion

        #region Energie Radar

        /// <summary>
        /// Created by addchangeValueProps5. ActivePowerInput/Output and ActiveEnergyInput/Output
        /// are also built by addchangeValueProps6, and ActiveEnergyInput/Output by
        /// addchangeValueProps1. PowerFactorTotal only comes from addchangeValueProps6.
        /// </summary>
        private PortConnector PCActivePowerInput;                                   // 40
        private PortConnector PCActiveEnergyInput;                                  // 41
        private PortConnector PCReactiveEnergyInput;                                // 42
        private PortConnector PCActivePowerOutput;                                  // 43
        private PortConnector PCActiveEnergyOutput;                                 // 44
        private PortConnector PCReactiveEnergyOutput;                               // 45
        private PortConnector PCPowerFactorTotal;                                   // 49

        #endregion

        #region Timetable

        /// <summary>
        /// Created only by addchangeValueProps7 for the Timetable type; carries the save log text.
        /// </summary>
        private PortConnector PCTimetableSaveFn;                                    // 50

        #endregion

        #region MQTT Plug (Plus)

        /// <summary>
        /// Built by addchangeValueProps3 for the Plus Plug. PCOutputStatus and PCOutputRequest are
        /// also built by addchangeValueProps4 for the plain plug.
        /// </summary>
        private PortConnector PCActiveEnergyMinute1;                                // 51
        private PortConnector PCActiveEnergyMinute2;                                // 52
        private PortConnector PCActiveEnergyMinute3;                                // 53
        private PortConnector PCTemperatureC;                                       // 54
        private PortConnector PCOutputStatus;                                       // 55
        private PortConnector PCOutputRequest;                                      // 56

        #endregion
        #endregion

        /// <summary>
        /// Builds the fixed connectors with their initial values. No device input is created here;
        /// that waits for the first ConfigChanged.
        /// </summary>
        public MQTTPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.SWITCH_OUTPUT_A)
        {

            // Subscribed before anything else, so a later ConfigType assignment builds the
            // device-specific connectors and the input.
            ConfigChanged += MQTTPortMfc_ConfigChanged;

            // Current starts at Min, meaning not connected, and is kept out of Send2Flash like
            // every live status value.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Byte);
            Current.CanChangeLimits = false;
            Current.Value = Current.Min;
            Current.Send2Flash = false;

            PCSubscribed = new PortConnector(this, (byte)Connectors.Subscribed, false, true, PortConnectorValueTypes.Byte);
            PCSubscribed.CanChangeLimits = false;
            // Starts at Current.Min; PCCurrent_SetValue later sets it from its own Min/Max.
            PCSubscribed.Value = Current.Min;
            PCSubscribed.Send2Flash = false;

            PCStatusInfo = new PortConnector(this, (byte)Connectors.StatusInfo, false, true, PortConnectorValueTypes.Zeichenkette);
            PCStatusInfo.CanChangeLimits = false;
            PCStatusInfo.Send2Flash = false;

            PCMQTTTopic = new PortConnector(this, (byte)Connectors.Topic, false, false, PortConnectorValueTypes.Zeichenkette);
            PCMQTTTopic.CanChangeLimits = false;
            PCMQTTTopic.Send2Flash = true;

            PCMQTTDeviceID = new PortConnector(this, (byte)Connectors.DeviceID, false, false, PortConnectorValueTypes.Zeichenkette);
            PCMQTTDeviceID.CanChangeLimits = false;
            PCMQTTDeviceID.Send2Flash = true;

            // Unlike the other string connectors, this one gets an explicit PortConnectorValues
            // with the numbers 0, 0, 200. It is added to ConnectorList below, so it stays visible
            // until a non-timetable type removes it.
            PCTimetablePrefix = new PortConnector(this, (byte)Connectors.TimetablePrefix, false, false, new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, 0, 200));
            PCTimetablePrefix.CanChangeLimits = false;
            PCTimetablePrefix.Send2Flash = true;

            ConnectorList.Add(Current);
            ConnectorList.Add(PCSubscribed);
            ConnectorList.Add(PCStatusInfo);
            ConnectorList.Add(PCMQTTTopic);
            ConnectorList.Add(PCMQTTDeviceID);
            ConnectorList.Add(PCTimetablePrefix);

            // Sentinel telling MQTTPortMfc_ConfigChanged that there is no previous input to tear
            // down and no wiring check to run on the first configuration.
            mInputType = byte.MaxValue;
        }

        /// <summary>
        /// Handler for the port's own ConfigChanged. It rebuilds everything for the type now in
        /// ConfigType. Once a device exists, the change is refused if any device-specific connector
        /// is wired. Otherwise the old input is unsubscribed, disposed and its connectors removed
        /// before the new input and connectors are built. Every call rebuilds, even when the type
        /// is unchanged.
        /// </summary>
        private void MQTTPortMfc_ConfigChanged(object b)
        {
            if (mInputType != byte.MaxValue)
            {
                foreach (var item in ConnectorList.Values)
                {
                    if (item != null && item.Connector != null)
                    {
                        // Example: a wired Voltage1 (ConID 15 > 14) or TimetablePrefix (11) blocks
                        // the change, while a wired Topic (13) or DeviceID (14) does not.
                        if (item.Connector.ConID > (byte)Connectors.DeviceID ||
                            item.Connector.ConID == (byte)Connectors.TimetablePrefix)
                        {
                            if (item.Connector.IsConnected)
                            {
                                // Writing the old type back into ConfigType restores the stored
                                // configuration to match the still-running input. mInputType is
                                // left untouched.
                                ConfigType = mInputType; // ändern nicht möglich
                                return;
                            }
                        }
                    }
                }

                if (mInput != null)
                {
                    // StopInput picks the handlers to detach from mInputType, so it has to run
                    // before mInputType is overwritten below.
                    StopInput();
                    mInput.Dispose();
                    // Removes and disposes every device-specific connector still referenced, then
                    // disposes mInput and sets it to null.
                    removeChangeValueProps();
                }
            }

            mInputType = ConfigType;

            // A ConfigType that matches no case leaves mInput null and no device connectors, so
            // the status refreshes and handlers all stay inactive.
            switch ((MQTTPortTypes)mInputType)
            {
                case MQTTPortTypes.ShellyPro3EM:
                    // Each non-timetable type drops the prefix connector from the list; only the
                    // Timetable case adds it back.
                    ConnectorList.Remove(PCTimetablePrefix);

                    mInput = new Velvodor.MQTTPorts.MQTTShellypro3em();

                    // The client is pointed at the new input before any handlers exist.
                    // startInputMqtt repeats this call before the connection is set up.
                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += shellyPro3eim_DataReceived;
                    // StatusChanged goes to the two-argument overload, which only refreshes status
                    // connectors. It does not go to this reconfiguration handler.
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;
                    addchangeValueProps1();
                    // Shows the new input's initial connection, subscription and status text right
                    // away, before any data arrives.
                    PCCurrent_SetValue();
                    break;
                case MQTTPortTypes.ShellyPlusPlug:
                    ConnectorList.Remove(PCTimetablePrefix);

                    mInput = new Velvodor.MQTTPorts.MQTTShellyPlusPlug();

                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += mInput_DataReceived_plusplug;
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;
                    addchangeValueProps3();
                    PCCurrent_SetValue();
                    break;
                case MQTTPortTypes.ShellyPlug:
                    ConnectorList.Remove(PCTimetablePrefix);

                    mInput = new Velvodor.MQTTPorts.MQTTShellyPlug();

                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += mInput_DataReceived_plug;
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;
                    addchangeValueProps4();
                    PCCurrent_SetValue();
                    break;
                case MQTTPortTypes.EnergyRadar:
                    ConnectorList.Remove(PCTimetablePrefix);

                    mInput = new Velvodor.MQTTPorts.MQTTEnergyRadarMeter();

                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += mInput_DataReceived;
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;
                    addchangeValueProps5();
                    PCCurrent_SetValue();
                    break;
                case MQTTPortTypes.SmartMeter:
                    ConnectorList.Remove(PCTimetablePrefix);

                    mInput = new Velvodor.MQTTPorts.MQTTSmartMeter();

                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += mInput_DataReceived_smartMeter;
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;
                    addchangeValueProps6();
                    PCCurrent_SetValue();
                    break;
                case MQTTPortTypes.Timetable:
                    // Unlike the other types, the timetable input exposes no readings; its data is
                    // saved to a file by mInput_DataReceived_timetable.
                    mInput = new MQTTTimetable();
                    mMqttClient.SetDevice(mInput);

                    mInput.DataReceived += mInput_DataReceived_timetable;
                    mInput.StatusChanged += MQTTPortMfc_ConfigChanged;

                    ConnectorList.Add(PCTimetablePrefix);

                    // The save-log connector is created after the prefix is re-added. The plain
                    // ConnectorList has no ordering rule shown here, so this order only affects
                    // the list.
                    addchangeValueProps7();
                    PCCurrent_SetValue();
                    break;
            }
        }

        /// <summary>
        /// Detaches the DataReceived and StatusChanged handlers that MQTTPortMfc_ConfigChanged
        /// attached for the type in mInputType. Each case must mirror the matching subscription
        /// there; otherwise an old input could still call into a handler that casts mInput to the
        /// wrong type.
        /// </summary>
        private void StopInput()
        {
            switch ((MQTTPortTypes)mInputType)
            {
                case MQTTPortTypes.ShellyPro3EM:
                    mInput.DataReceived -= shellyPro3eim_DataReceived;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
                case MQTTPortTypes.ShellyPlusPlug:
                    mInput.DataReceived -= mInput_DataReceived_plusplug;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
                case MQTTPortTypes.ShellyPlug:
                    mInput.DataReceived -= mInput_DataReceived_plug;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
                case MQTTPortTypes.EnergyRadar:
                    mInput.DataReceived -= mInput_DataReceived;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
                case MQTTPortTypes.SmartMeter:
                    mInput.DataReceived -= mInput_DataReceived_smartMeter;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
                case MQTTPortTypes.Timetable:
                    mInput.DataReceived -= mInput_DataReceived_timetable;
                    mInput.StatusChanged -= MQTTPortMfc_ConfigChanged;
                    break;
            }
        }

        #region communication

        /// <summary>
        /// Despite its name, this overload is the StatusChanged handler of the device input. It
        /// only refreshes the status connectors and does nothing once mInput has been cleared.
        /// </summary>
        private void MQTTPortMfc_ConfigChanged(object b, EventArgs d)
        {
            if (mInput == null) return;
            PCCurrent_SetValue();
        }

        /// <summary>
        /// Does nothing while no input device exists. Current and PCSubscribed are driven to their
        /// Max when true and their Min when false, so downstream logic sees a plain on/off.
        /// </summary>
        private void PCCurrent_SetValue()
        {
            if (mInput == null)
                return;

            // Example: with Current limits 0..1 from its byte type, a connected input gives 1 and
            // a disconnected one gives 0.
            Current.Value = mInput.IsConnected ? Current.Max : Current.Min;
            PCSubscribed.Value = mInput.Subscribed ? PCSubscribed.Max : PCSubscribed.Min;
            // The status text is wrapped in DoubleN because the connector is a Zeichenkette
            // connector and takes the text through that type.
            PCStatusInfo.Value = new DoubleN(mInput.StatusInfo);
        }

        /// <summary>
        /// Runs only while the Timetable type is active, so the cast below matches the object
        /// created in MQTTPortMfc_ConfigChanged. It saves the received timetable under a name
        /// derived from the topic and the timetable's device. Any failure goes into the log instead
        /// of being thrown, and the finally block publishes the log text whether or not the save
        /// succeeded.
        /// </summary>
        private void mInput_DataReceived_timetable(object b, EventArgs d)
        {
            var mQTTTimetable = (MQTTTimetable)mInput;

            try
            {
                // The device name comes from the received timetable itself, so the file name can
                // differ between messages on the same topic.
                var fn = GetCUFilename(mQTTTimetable.Timetable.Device);

                TimetableManager.SaveTimetable(mQTTTimetable.Timetable, mTimetableLog, fn, this, Trace);

                // Status is refreshed only after a successful save; a throwing save skips straight
                // to the catch.
                PCCurrent_SetValue();
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the stack trace is not logged.
                mTimetableLog.Append(ex.Message);
            }
            finally
            {
                // Publishes the accumulated log text, including any exception message added just
                // before.
                PCTimetableSaveFn.Value = new DoubleN(mTimetableLog.ToString());
            }
        }

        /// <summary>
        /// Builds the timetable file name from three parts. The suffix is the topic's last path
        /// segment. The prefix is the configured TimetablePrefix, or else the part of the topic
        /// before "/&lt;device&gt;/". TimetableManager joins the three parts.
        /// </summary>
        private string GetCUFilename(string device)
        {
            string prefix,
                suffix;

            string sfilename = PCMQTTTopic.Value.ToString();
            // Example: topic "a/b/dev/x" has its last slash at index 7, so i = 8 and the suffix is
            // "x". A topic without any slash gives i = 0 and keeps the whole topic as the suffix.
            int i = sfilename.LastIndexOf("/") + 1;
            if (i < 0 && i < sfilename.Length)
                suffix = sfilename;
            else
                suffix = sfilename.Substring(i);

            if (PCTimetablePrefix.Value.HasValue)
                prefix = PCTimetablePrefix.Value.ToString();
            else
            {
                // Steps back over the separator slash, the device name and the slash before it.
                // Example: "a/b/dev/x" with device "dev" gives i = 8 − 2 − 3 = 3 and prefix "a/b".
                // A topic too short for the device name gives a negative i and the prefix
                // "Unknown".
                i = i - 2 - device.Length;

                if (i < 0)
                    prefix = "Unknown";
                else
                    prefix = sfilename.Substring(0, i);
            }

            return TimetableManager.GetTimetableFilename(prefix, device, suffix);
        }

        /// <summary>
        /// Copies each smart meter value, together with its own timestamp, onto the matching
        /// connector, then refreshes status. The set of connectors matches addchangeValueProps6
        /// exactly, so these fields are non-null whenever this handler is attached.
        /// </summary>
        private void mInput_DataReceived_smartMeter(object b, EventArgs d)
        {
            var sm = (MQTTSmartMeter)mInput;
            UpdatePortConnectorSmartMeter(PCVoltage1, sm.Root.Voltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2, sm.Root.Voltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3, sm.Root.Voltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1, sm.Root.Current1);
            UpdatePortConnectorSmartMeter(PCCurrent2, sm.Root.Current2);
            UpdatePortConnectorSmartMeter(PCCurrent3, sm.Root.Current3);
            UpdatePortConnectorSmartMeter(PCPowerFactorTotal, sm.Root.PowerFactorTotal);
            UpdatePortConnectorSmartMeter(PCActivePowerInput, sm.Root.ActivePowerInput);
            UpdatePortConnectorSmartMeter(PCActivePowerOutput, sm.Root.ActivePowerOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput, sm.Root.ActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput, sm.Root.ActiveEnergyOutput);
            PCCurrent_SetValue();
        }

        /// <summary>
        /// Reset used by TimedGetValue while disconnected. It marks every smart meter connector as
        /// NoValue so no old reading is passed on.
        /// </summary>
        private void UpdatePortConnectorSmartMeter()
        {
            UpdatePortConnectorSmartMeter(PCVoltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1);
            UpdatePortConnectorSmartMeter(PCCurrent2);
            UpdatePortConnectorSmartMeter(PCCurrent3);
            UpdatePortConnectorSmartMeter(PCPowerFactorTotal);
            UpdatePortConnectorSmartMeter(PCActivePowerInput);
            UpdatePortConnectorSmartMeter(PCActivePowerOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput);
        }

        /// <summary>
        /// Shared reset helper for all device types. It sets NullReasons.NoValue rather than zero,
        /// so downstream logic can tell "no reading" from a real 0.
        /// </summary>
        private static void UpdatePortConnectorSmartMeter(PortConnector c)
        {
            c.Value = NullReasons.NoValue;
        }

        /// <summary>
        /// Passes the value together with its source time. SmaTime is cast to int as Unix seconds
        /// and converted to DateTime ticks, so the connector carries the meter's timestamp and not
        /// the arrival time.
        /// </summary>
        private static void UpdatePortConnectorSmartMeter(PortConnector c, MQTTSMRootDoubleValueWithTime mQTTSMRootDoubleValueWithTime)
        {
            c.ChangeValue(mQTTSMRootDoubleValueWithTime.Value,
                ConvertExt.UnixTime2Date((int)mQTTSMRootDoubleValueWithTime.SmaTime).Ticks);
        }

        /// <summary>
        /// Same as the double overload, for meter values delivered as long.
        /// </summary>
        private static void UpdatePortConnectorSmartMeter(PortConnector c, MQTTSMRootLongValueWithTime mQTTSMRootDoubleValueWithTime)
        {
            c.ChangeValue(mQTTSMRootDoubleValueWithTime.Value,
                ConvertExt.UnixTime2Date((int)mQTTSMRootDoubleValueWithTime.SmaTime).Ticks);
        }

        /// <summary>
        /// Handler for the energy radar meter. It copies twelve nullable readings; any missing one
        /// becomes NoValue through the double? overload. The connectors match addchangeValueProps5.
        /// </summary>
        private void mInput_DataReceived(object b, EventArgs d)
        {
            var energyRadar = (MQTTEnergyRadarMeter)mInput;

            UpdatePortConnectorSmartMeter(PCVoltage1, energyRadar.Voltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2, energyRadar.Voltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3, energyRadar.Voltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1, energyRadar.Current1);
            UpdatePortConnectorSmartMeter(PCCurrent2, energyRadar.Current2);
            UpdatePortConnectorSmartMeter(PCCurrent3, energyRadar.Current3);
            UpdatePortConnectorSmartMeter(PCActivePowerInput, energyRadar.ActivePowerInput);
            UpdatePortConnectorSmartMeter(PCActivePowerOutput, energyRadar.ActivePowerOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput, energyRadar.ActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput, energyRadar.ActiveEnergyOutput);
            UpdatePortConnectorSmartMeter(PCReactiveEnergyInput, energyRadar.ReactiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCReactiveEnergyOutput, energyRadar.ReactiveEnergyOutput);

            PCCurrent_SetValue();
        }

        /// <summary>
        /// Reset while disconnected; it covers exactly the connectors built by
        /// addchangeValueProps5.
        /// </summary>
        private void UpdatePortConnectorEnergyRadar()
        {
            UpdatePortConnectorSmartMeter(PCVoltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1);
            UpdatePortConnectorSmartMeter(PCCurrent2);
            UpdatePortConnectorSmartMeter(PCCurrent3);
            UpdatePortConnectorSmartMeter(PCActivePowerInput);
            UpdatePortConnectorSmartMeter(PCActivePowerOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput);
            UpdatePortConnectorSmartMeter(PCReactiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCReactiveEnergyOutput);
        }

        /// <summary>
        /// Handles readings without a timestamp. Example: 230.4 is stored as is, and null becomes
        /// NullReasons.NoValue.
        /// </summary>
        private static void UpdatePortConnectorSmartMeter(PortConnector c, double? value)
        {
            if (value.HasValue)
            {
                c.Value = value.Value;
                return;
            }
            c.Value = NullReasons.NoValue;
        }

        /// <summary>
        /// Handler for the Pro 3EM. It copies all thirty values onto the connectors built by
        /// addchangeValueProps1; missing values become NoValue.
        /// </summary>
        private void shellyPro3eim_DataReceived(object b, EventArgs d)
        {
            var p = (MQTTShellypro3em)mInput;
            UpdatePortConnectorSmartMeter(PCVoltage1, p.Voltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2, p.Voltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3, p.Voltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1, p.Current1);
            UpdatePortConnectorSmartMeter(PCCurrent2, p.Current2);
            UpdatePortConnectorSmartMeter(PCCurrent3, p.Current3);
            UpdatePortConnectorSmartMeter(PCCurrentTotal, p.CurrentTotal);
            UpdatePortConnectorSmartMeter(PCActivePowerTotal, p.ActivePowerTotal);
            UpdatePortConnectorSmartMeter(PCApparentPowerTotal, p.ApparentPowerTotal);
            UpdatePortConnectorSmartMeter(PCReactivePowerTotal, p.ReactivePowerTotal);
            UpdatePortConnectorSmartMeter(PCActivePower1, p.ActivePower1);
            UpdatePortConnectorSmartMeter(PCActivePower2, p.ActivePower2);
            UpdatePortConnectorSmartMeter(PCActivePower3, p.ActivePower3);
            UpdatePortConnectorSmartMeter(PCApparentPower1, p.ApparentPower1);
            UpdatePortConnectorSmartMeter(PCApparentPower2, p.ApparentPower2);
            UpdatePortConnectorSmartMeter(PCApparentPower3, p.ApparentPower3);
            UpdatePortConnectorSmartMeter(PCReactivePower1, p.ReactivePower1);
            UpdatePortConnectorSmartMeter(PCReactivePower2, p.ReactivePower2);
            UpdatePortConnectorSmartMeter(PCReactivePower3, p.ReactivePower3);
            UpdatePortConnectorSmartMeter(PCPowerFactor1, p.PowerFactor1);
            // The source properties for phases 2 and 3 are spelled Powerfaktor2 and Powerfaktor3
            // on the input type, unlike PowerFactor1.
            UpdatePortConnectorSmartMeter(PCPowerFactor2, p.Powerfaktor2);
            UpdatePortConnectorSmartMeter(PCPowerFactor3, p.Powerfaktor3);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput, p.ActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput1, p.ActiveEnergyInput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput2, p.ActiveEnergyInput2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput3, p.ActiveEnergyInput3);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput, p.ActiveEnergyOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1, p.ActiveEnergyOutput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput2, p.ActiveEnergyOutput2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput3, p.ActiveEnergyOutput3);
            PCCurrent_SetValue();
        }

        /// <summary>
        /// Reset while disconnected; it covers exactly the connectors built by
        /// addchangeValueProps1.
        /// </summary>
        private void UpdatePortConnectorShellyPro3EM()
        {
            UpdatePortConnectorSmartMeter(PCVoltage1);
            UpdatePortConnectorSmartMeter(PCVoltage2);
            UpdatePortConnectorSmartMeter(PCVoltage3);
            UpdatePortConnectorSmartMeter(PCCurrent1);
            UpdatePortConnectorSmartMeter(PCCurrent2);
            UpdatePortConnectorSmartMeter(PCCurrent3);
            UpdatePortConnectorSmartMeter(PCCurrentTotal);
            UpdatePortConnectorSmartMeter(PCActivePowerTotal);
            UpdatePortConnectorSmartMeter(PCApparentPowerTotal);
            UpdatePortConnectorSmartMeter(PCReactivePowerTotal);
            UpdatePortConnectorSmartMeter(PCActivePower1);
            UpdatePortConnectorSmartMeter(PCActivePower2);
            UpdatePortConnectorSmartMeter(PCActivePower3);
            UpdatePortConnectorSmartMeter(PCApparentPower1);
            UpdatePortConnectorSmartMeter(PCApparentPower2);
            UpdatePortConnectorSmartMeter(PCApparentPower3);
            UpdatePortConnectorSmartMeter(PCReactivePower1);
            UpdatePortConnectorSmartMeter(PCReactivePower2);
            UpdatePortConnectorSmartMeter(PCReactivePower3);
            UpdatePortConnectorSmartMeter(PCPowerFactor1);
            UpdatePortConnectorSmartMeter(PCPowerFactor2);
            UpdatePortConnectorSmartMeter(PCPowerFactor3);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyInput3);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput3);
        }

        /// <summary>
        /// Builds and lists the Pro 3EM connectors. Every value here has Send2Flash false and its
        /// limits fixed per connector, so changing a limit means editing the matching line in every
        /// builder that creates the same field.
        /// </summary>
        private void addchangeValueProps1()
        {
            PCVoltage1 = new PortConnector(this, (byte)Connectors.Voltage1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage1.Send2Flash = false;

            PCVoltage2 = new PortConnector(this, (byte)Connectors.Voltage2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage2.Send2Flash = false;

            PCVoltage3 = new PortConnector(this, (byte)Connectors.Voltage3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage3.Send2Flash = false;

            PCCurrent1 = new PortConnector(this, (byte)Connectors.Current1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent1.Send2Flash = false;

            PCCurrent2 = new PortConnector(this, (byte)Connectors.Current2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent2.Send2Flash = false;

            PCCurrent3 = new PortConnector(this, (byte)Connectors.Current3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent3.Send2Flash = false;

            PCCurrentTotal = new PortConnector(this, (byte)Connectors.CurrentTotal, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrentTotal.Send2Flash = false;

            PCActivePowerTotal = new PortConnector(this, (byte)Connectors.ActivePowerTotal, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePowerTotal.Send2Flash = false;

            PCApparentPowerTotal = new PortConnector(this, (byte)Connectors.ApparentPowerTotal, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCApparentPowerTotal.Send2Flash = false;

            PCReactivePowerTotal = new PortConnector(this, (byte)Connectors.ReactivePowerTotal, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCReactivePowerTotal.Send2Flash = false;

            PCActivePower1 = new PortConnector(this, (byte)Connectors.ActivePower1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePower1.Send2Flash = false;

            PCActivePower2 = new PortConnector(this, (byte)Connectors.ActivePower2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePower2.Send2Flash = false;

            PCActivePower3 = new PortConnector(this, (byte)Connectors.ActivePower3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePower3.Send2Flash = false;

            PCApparentPower1 = new PortConnector(this, (byte)Connectors.ApparentPower1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCApparentPower1.Send2Flash = false;

            PCApparentPower2 = new PortConnector(this, (byte)Connectors.ApparentPower2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCApparentPower2.Send2Flash = false;

            PCApparentPower3 = new PortConnector(this, (byte)Connectors.ApparentPower3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCApparentPower3.Send2Flash = false;

            PCReactivePower1 = new PortConnector(this, (byte)Connectors.ReactivePower1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCReactivePower1.Send2Flash = false;

            PCReactivePower2 = new PortConnector(this, (byte)Connectors.ReactivePower2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCReactivePower2.Send2Flash = false;

            PCReactivePower3 = new PortConnector(this, (byte)Connectors.ReactivePower3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCReactivePower3.Send2Flash = false;

            PCPowerFactor1 = new PortConnector(this, (byte)Connectors.PowerFactor1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 4, 0, 100));
            PCPowerFactor1.Send2Flash = false;

            PCPowerFactor2 = new PortConnector(this, (byte)Connectors.PowerFactor2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 4, 0, 100));
            PCPowerFactor2.Send2Flash = false;

            PCPowerFactor3 = new PortConnector(this, (byte)Connectors.PowerFactor3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 4, 0, 100));
            PCPowerFactor3.Send2Flash = false;

            PCActiveEnergyInput = new PortConnector(this, (byte)Connectors.ActiveEnergyInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput.Send2Flash = false;

            PCActiveEnergyInput1 = new PortConnector(this, (byte)Connectors.ActiveEnergyInput1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput1.Send2Flash = false;

            PCActiveEnergyInput2 = new PortConnector(this, (byte)Connectors.ActiveEnergyInput2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput2.Send2Flash = false;

            PCActiveEnergyInput3 = new PortConnector(this, (byte)Connectors.ActiveEnergyInput3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput3.Send2Flash = false;

            PCActiveEnergyOutput = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput.Send2Flash = false;

            PCActiveEnergyOutput1 = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput1.Send2Flash = false;

            PCActiveEnergyOutput2 = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput2.Send2Flash = false;

            PCActiveEnergyOutput3 = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput3.Send2Flash = false;

            // The list order is the same as the fields above, except that each energy total is
            // added after its three phase values.
            ConnectorList.Add(PCVoltage1);
            ConnectorList.Add(PCVoltage2);
            ConnectorList.Add(PCVoltage3);
            ConnectorList.Add(PCCurrent1);
            ConnectorList.Add(PCCurrent2);
            ConnectorList.Add(PCCurrent3);
            ConnectorList.Add(PCCurrentTotal);
            ConnectorList.Add(PCActivePowerTotal);
            ConnectorList.Add(PCApparentPowerTotal);
            ConnectorList.Add(PCReactivePowerTotal);
            ConnectorList.Add(PCActivePower1);
            ConnectorList.Add(PCActivePower2);
            ConnectorList.Add(PCActivePower3);
            ConnectorList.Add(PCApparentPower1);
            ConnectorList.Add(PCApparentPower2);
            ConnectorList.Add(PCApparentPower3);
            ConnectorList.Add(PCReactivePower1);
            ConnectorList.Add(PCReactivePower2);
            ConnectorList.Add(PCReactivePower3);
            ConnectorList.Add(PCPowerFactor1);
            ConnectorList.Add(PCPowerFactor2);
            ConnectorList.Add(PCPowerFactor3);
            ConnectorList.Add(PCActiveEnergyInput1);
            ConnectorList.Add(PCActiveEnergyInput2);
            ConnectorList.Add(PCActiveEnergyInput3);
            ConnectorList.Add(PCActiveEnergyInput);
            ConnectorList.Add(PCActiveEnergyOutput1);
            ConnectorList.Add(PCActiveEnergyOutput2);
            ConnectorList.Add(PCActiveEnergyOutput3);
            ConnectorList.Add(PCActiveEnergyOutput);
        }

        /// <summary>
        /// Builds the only extra connector the Timetable type needs; the prefix connector is
        /// re-added separately in MQTTPortMfc_ConfigChanged.
        /// </summary>
        private void addchangeValueProps7()
        {
            PCTimetableSaveFn = new PortConnector(this, (byte)Connectors.Timetable, false, true, PortConnectorValueTypes.Zeichenkette);
            PCTimetableSaveFn.CanChangeLimits = false;
            PCTimetableSaveFn.Send2Flash = false;
            ConnectorList.Add(PCTimetableSaveFn);
        }

        /// <summary>
        /// Handler for the Plus Plug. The nullable switch state becomes 100 for on, 0 for off and
        /// NoValue when unknown. The other readings follow the usual nullable rule.
        /// </summary>
        private void mInput_DataReceived_plusplug(object b, EventArgs d)
        {
            Velvodor.MQTTPorts.MQTTShellyPlusPlug p =
                (Velvodor.MQTTPorts.MQTTShellyPlusPlug)mInput;

            if (p.OutputSwitch != null)
                PCOutputStatus.Value = p.OutputSwitch.Value ? 100 : 0;
            else
                PCOutputStatus.Value = NullReasons.NoValue;
            UpdatePortConnectorSmartMeter(PCVoltage1, p.Voltage1);
            UpdatePortConnectorSmartMeter(PCCurrent1, p.Current1);
            UpdatePortConnectorSmartMeter(PCActivePower1, p.ActivePower1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1, p.ActiveEnergyOutput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute1, p.ActiveEnergyMinute1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute2, p.ActiveEnergyMinute2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute3, p.ActiveEnergyMinute3);
            UpdatePortConnectorSmartMeter(PCTemperatureC, p.TemperatureC);
            PCCurrent_SetValue();
        }

        /// <summary>
        /// Reset while disconnected. It includes PCOutputStatus but not PCOutputRequest, because
        /// the request is an input written from outside.
        /// </summary>
        private void UpdatePortConnectorShellyPlusPlug()
        {
            UpdatePortConnectorSmartMeter(PCOutputStatus);
            UpdatePortConnectorSmartMeter(PCVoltage1);
            UpdatePortConnectorSmartMeter(PCCurrent1);
            UpdatePortConnectorSmartMeter(PCActivePower1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute2);
            UpdatePortConnectorSmartMeter(PCActiveEnergyMinute3);
            UpdatePortConnectorSmartMeter(PCTemperatureC);
        }

        /// <summary>
        /// Builds the Plus Plug connectors. PCOutputRequest is the only one constructed with the
        /// first flag true and the second false, and it keeps Send2Flash true like the other
        /// configuration connectors.
        /// </summary>
        private void addchangeValueProps3()
        {
            PCVoltage1 = new PortConnector(this, (byte)Connectors.Voltage1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage1.Send2Flash = false;
            PCCurrent1 = new PortConnector(this, (byte)Connectors.Current1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent1.Send2Flash = false;
            PCActivePower1 = new PortConnector(this, (byte)Connectors.ActivePower1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePower1.Send2Flash = false;
            PCActiveEnergyOutput1 = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput1.Send2Flash = false;
            PCActiveEnergyMinute1 = new PortConnector(this, (byte)Connectors.ActiveEnergyMinute1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 9999999));
            PCActiveEnergyMinute1.Send2Flash = false;
            PCActiveEnergyMinute2 = new PortConnector(this, (byte)Connectors.ActiveEnergyMinute2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 9999999));
            PCActiveEnergyMinute2.Send2Flash = false;
            PCActiveEnergyMinute3 = new PortConnector(this, (byte)Connectors.ActiveEnergyMinute3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 9999999));
            PCActiveEnergyMinute3.Send2Flash = false;
            PCTemperatureC = new PortConnector(this, (byte)Connectors.TemperatureC, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 1, -50, 200));
            PCTemperatureC.Send2Flash = false;
            PCOutputStatus = new PortConnector(this, (byte)Connectors.OutputStatus, false, true, PortConnectorValueTypes.Byte);
            PCOutputStatus.CanChangeLimits = false;
            PCOutputStatus.Send2Flash = false;
            PCOutputRequest = new PortConnector(this, (byte)Connectors.OutputRequest, true, false, PortConnectorValueTypes.Byte);
            PCOutputRequest.CanChangeLimits = false;
            PCOutputRequest.Send2Flash = true;

            // The request connector is added first, followed by the status and readings.
            ConnectorList.Add(PCOutputRequest);

            ConnectorList.Add(PCOutputStatus);
            ConnectorList.Add(PCVoltage1);
            ConnectorList.Add(PCCurrent1);
            ConnectorList.Add(PCActivePower1);
            ConnectorList.Add(PCActiveEnergyOutput1);
            ConnectorList.Add(PCActiveEnergyMinute1);
            ConnectorList.Add(PCActiveEnergyMinute2);
            ConnectorList.Add(PCActiveEnergyMinute3);
            ConnectorList.Add(PCTemperatureC);
        }

        /// <summary>
        /// Handler for the plain plug. It reports the switch state as 100, 0 or NoValue, plus power
        /// and output energy.
        /// </summary>
        private void mInput_DataReceived_plug(object b, EventArgs d)
        {
            Velvodor.MQTTPorts.MQTTShellyPlug p =
                (Velvodor.MQTTPorts.MQTTShellyPlug)mInput;

            if (p.OutputSwitch != null)
                PCOutputStatus.Value = p.OutputSwitch.Value ? 100 : 0;
            else
                PCOutputStatus.Value = NullReasons.NoValue;
            UpdatePortConnectorSmartMeter(PCActivePower1, p.ActivePower1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1, p.ActiveEnergyOutput1);
            PCCurrent_SetValue();
        }

        /// <summary>
        /// Reset while disconnected for the three connectors the plain plug updates.
        /// </summary>
        private void UpdatePortConnectorShellyPlug()
        {
            UpdatePortConnectorSmartMeter(PCOutputStatus);
            UpdatePortConnectorSmartMeter(PCActivePower1);
            UpdatePortConnectorSmartMeter(PCActiveEnergyOutput1);
        }

        /// <summary>
        /// Builds the plain plug's reduced set: one power value, one energy counter, the switch
        /// status and the switch request.
        /// </summary>
        private void addchangeValueProps4()
        {
            PCActivePower1 = new PortConnector(this, (byte)Connectors.ActivePower1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePower1.Send2Flash = false;
            PCActiveEnergyOutput1 = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput1.Send2Flash = false;
            PCOutputStatus = new PortConnector(this, (byte)Connectors.OutputStatus, false, true, PortConnectorValueTypes.Byte);
            PCOutputStatus.CanChangeLimits = false;
            PCOutputStatus.Send2Flash = false;
            PCOutputRequest = new PortConnector(this, (byte)Connectors.OutputRequest, true, false, PortConnectorValueTypes.Byte);
            PCOutputRequest.CanChangeLimits = false;
            PCOutputRequest.Send2Flash = true;

            ConnectorList.Add(PCOutputRequest);
            ConnectorList.Add(PCOutputStatus);
            ConnectorList.Add(PCActivePower1);
            ConnectorList.Add(PCActiveEnergyOutput1);
        }

        /// <summary>
        /// Builds the energy radar connectors. Unlike the smart meter set, it has reactive energy
        /// in and out and no total power factor.
        /// </summary>
        private void addchangeValueProps5()
        {
            PCVoltage1 = new PortConnector(this, (byte)Connectors.Voltage1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage1.Send2Flash = false;

            PCVoltage2 = new PortConnector(this, (byte)Connectors.Voltage2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage2.Send2Flash = false;

            PCVoltage3 = new PortConnector(this, (byte)Connectors.Voltage3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage3.Send2Flash = false;

            PCCurrent1 = new PortConnector(this, (byte)Connectors.Current1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent1.Send2Flash = false;

            PCCurrent2 = new PortConnector(this, (byte)Connectors.Current2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent2.Send2Flash = false;

            PCCurrent3 = new PortConnector(this, (byte)Connectors.Current3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent3.Send2Flash = false;

            PCActivePowerInput = new PortConnector(this, (byte)Connectors.ActivePowerInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePowerInput.Send2Flash = false;

            PCReactiveEnergyInput = new PortConnector(this, (byte)Connectors.ReactiveEnergyInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCReactiveEnergyInput.Send2Flash = false;

            PCActivePowerOutput = new PortConnector(this, (byte)Connectors.ActivePowerOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePowerOutput.Send2Flash = false;

            PCReactiveEnergyOutput = new PortConnector(this, (byte)Connectors.ReactiveEnergyOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCReactiveEnergyOutput.Send2Flash = false;

            PCActiveEnergyInput = new PortConnector(this, (byte)Connectors.ActiveEnergyInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput.Send2Flash = false;

            PCActiveEnergyOutput = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput.Send2Flash = false;

            ConnectorList.Add(PCVoltage1);
            ConnectorList.Add(PCVoltage2);
            ConnectorList.Add(PCVoltage3);
            ConnectorList.Add(PCCurrent1);
            ConnectorList.Add(PCCurrent2);
            ConnectorList.Add(PCCurrent3);
            ConnectorList.Add(PCActivePowerInput);
            ConnectorList.Add(PCActiveEnergyInput);
            ConnectorList.Add(PCReactiveEnergyInput);
            ConnectorList.Add(PCActivePowerOutput);
            ConnectorList.Add(PCActiveEnergyOutput);
            ConnectorList.Add(PCReactiveEnergyOutput);
        }

        /// <summary>
        /// Builds the smart meter connectors. Only this builder creates PCPowerFactorTotal.
        /// </summary>
        private void addchangeValueProps6()
        {
            PCVoltage1 = new PortConnector(this, (byte)Connectors.Voltage1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage1.Send2Flash = false;

            PCVoltage2 = new PortConnector(this, (byte)Connectors.Voltage2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage2.Send2Flash = false;

            PCVoltage3 = new PortConnector(this, (byte)Connectors.Voltage3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 1000));
            PCVoltage3.Send2Flash = false;

            PCCurrent1 = new PortConnector(this, (byte)Connectors.Current1, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent1.Send2Flash = false;

            PCCurrent2 = new PortConnector(this, (byte)Connectors.Current2, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent2.Send2Flash = false;

            PCCurrent3 = new PortConnector(this, (byte)Connectors.Current3, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 2, -3000, 3000));
            PCCurrent3.Send2Flash = false;

            PCPowerFactorTotal = new PortConnector(this, (byte)Connectors.PowerFactorTotal, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 4, 0, 100));
            PCPowerFactorTotal.Send2Flash = false;

            PCActivePowerInput = new PortConnector(this, (byte)Connectors.ActivePowerInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePowerInput.Send2Flash = false;

            PCActivePowerOutput = new PortConnector(this, (byte)Connectors.ActivePowerOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 3, -1000, 1000));
            PCActivePowerOutput.Send2Flash = false;

            PCActiveEnergyInput = new PortConnector(this, (byte)Connectors.ActiveEnergyInput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyInput.Send2Flash = false;

            PCActiveEnergyOutput = new PortConnector(this, (byte)Connectors.ActiveEnergyOutput, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 2251799813685248));
            PCActiveEnergyOutput.Send2Flash = false;

            ConnectorList.Add(PCVoltage1);
            ConnectorList.Add(PCVoltage2);
            ConnectorList.Add(PCVoltage3);
            ConnectorList.Add(PCCurrent1);
            ConnectorList.Add(PCCurrent2);
            ConnectorList.Add(PCCurrent3);
            ConnectorList.Add(PCPowerFactorTotal);
            ConnectorList.Add(PCActivePowerInput);
            ConnectorList.Add(PCActivePowerOutput);
            ConnectorList.Add(PCActiveEnergyInput);
            ConnectorList.Add(PCActiveEnergyOutput);
        }

        /// <summary>
        /// Null fields are skipped, so it is harmless to call for connectors the current device
        /// type never built. DisposeConnector receives the parameter by ref, not the field, so the
        /// field itself keeps its reference after this call.
        /// </summary>
        private void removePortConnector(PortConnector c)
        {
            if (c != null)
            {
                ConnectorList.Remove(c);
                DisposeConnector(ref c);
            }
        }

        #endregion

        /// <summary>
        /// Passes straight through to the base. The getter is read in ConnectorValueChanged for
        /// debug logging and is passed to TimetableManager.SaveTimetable.
        /// </summary>
        public override bool Trace
        {
            get
            {
                return base.Trace;
            }
            set
            {
                base.Trace = value;
            }
        }

        /// <summary>
        /// Called on the timed poll. It refreshes the status first so Current reflects the present
        /// connection. While Current is not above zero, it blanks the active device's readings
        /// before the base poll runs. The Timetable type has no readings and so no reset case.
        /// </summary>
        public override bool TimedGetValue()
        {
            PCCurrent_SetValue();
            if (!Current.Value.HasValueGT0)
            {
                switch ((MQTTPortTypes)mInputType)
                {
                    case MQTTPortTypes.ShellyPro3EM:
                        UpdatePortConnectorShellyPro3EM();
                        break;
                    case MQTTPortTypes.ShellyPlusPlug:
                        UpdatePortConnectorShellyPlusPlug();
                        break;
                    case MQTTPortTypes.ShellyPlug:
                        UpdatePortConnectorShellyPlug();
                        break;
                    case MQTTPortTypes.EnergyRadar:
                        UpdatePortConnectorEnergyRadar();
                        break;
                    case MQTTPortTypes.SmartMeter:
                        UpdatePortConnectorSmartMeter();
                        break;
                }
            }

            return base.TimedGetValue();
        }

        /// <summary>
        /// The base start runs first. The MQTT input is then configured and started, and the status
        /// connectors show the result.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            startInputMqtt();

            PCCurrent_SetValue();
        }

        /// <summary>
        /// Starts the input only when a device has been built and the module's com port is an
        /// MQTTComPort with connection info; otherwise it does nothing. Topic and device ID are
        /// read from their connectors at each start, so changes there take effect on the next
        /// start.
        /// </summary>
        private void startInputMqtt()
        {
            if (mInput != null)
                if (Modul != null)
                    if (Modul.ComPort != null)
                        if (Modul.ComPort.ConnectInfo != null)
                            if (Modul.ComPort is MQTTComPort comPort)
                            {
                                if (PCMQTTTopic.Value.HasValue)
                                    mInput.Topic = PCMQTTTopic.Value.ToString();
                                else
                                    mInput.Topic = string.Empty;

                                if (PCMQTTDeviceID.Value.HasValue)
                                    mInput.DeviceID = PCMQTTDeviceID.Value.ToString();
                                else
                                    mInput.DeviceID = "DeviceID Not Set";

                                // Re-points the shared client at the current input in case it
                                // changed since configuration.
                                mMqttClient.SetDevice(mInput);

                                // The input gets the com port's connection settings and the shared
                                // client before it is started on the next line.
                                mInput.SetClient(comPort.MqttConnectInfos, mMqttClient);

                                mInput.SchemaStarted();
                            }
        }

        /// <summary>
        /// Stops the device input before the base stops, then shows the resulting status.
        /// </summary>
        public override void SchemaStopping()
        {
            if (mInput != null)
                mInput.SchemaStopping();

            base.SchemaStopping();

            PCCurrent_SetValue();
        }

        /// <summary>
        /// A FreigabeEuI change starts or stops only the MQTT input; it does not rebuild
        /// connectors. With no input built, only the base handler runs.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            if (mInput != null)
            {
                if (FreigabeEuI)
                {
                    startInputMqtt();
                }
                else
                {
                    mInput.SchemaStopping();
                }
                PCCurrent_SetValue();
            }

            base.OnFreigabeChanged();
        }

        #region Connector handling

        /// <summary>
        /// The base handler runs first. For input connectors, the plug types then forward
        /// PCOutputRequest to the device. Exceptions are reported through MsgMfc.SendCVCException
        /// instead of propagating to the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                if (Trace)
                    LogMfc.Debug(Name + ".ConnectorValueChanged Connector " + connector.ConID + ": Value=" + (connector.Value.HasValue ? connector.Value.ToString() : "0"));

                base.ConnectorValueChanged(connector);

                if (connector.IsInput)
                    switch ((MQTTPortTypes)mInputType)
                    {
                        case MQTTPortTypes.ShellyPro3EM:
                            break;
                        case MQTTPortTypes.ShellyPlusPlug:
                            // Example: a request value of 1 sends Switch(true) and 0 sends
                            // Switch(false). A request without a value sends nothing.
                            if (connector == PCOutputRequest)
                                if (connector.Value.HasValue)
                                    ((MQTTShellyPlusPlug)mInput).Switch(connector.Value.HasValueGT0);
                            break;
                        case MQTTPortTypes.ShellyPlug:
                            if (connector == PCOutputRequest)
                            {
                                if (connector.Value.HasValue)
                                    ((MQTTShellyPlug)mInput).Switch(connector.Value.HasValueGT0);
                            }
                            break;
                        case MQTTPortTypes.EnergyRadar:
                            break;
                        case MQTTPortTypes.SmartMeter:
                            break;
                        case MQTTPortTypes.Timetable:
                            break;
                    }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Detaches the input handlers, removes the device connectors and the input, disposes the
        /// six fixed connectors, and finally disposes the base.
        /// </summary>
        public override void Dispose()
        {
            StopInput();
            removeChangeValueProps();

            DisposeConnector(ref PCTimetablePrefix);
            DisposeConnector(ref Current);
            DisposeConnector(ref PCSubscribed);
            DisposeConnector(ref PCStatusInfo);
            DisposeConnector(ref PCMQTTTopic);
            DisposeConnector(ref PCMQTTDeviceID);

            base.Dispose();
        }

        /// <summary>
        /// Removes every possible device-specific connector regardless of type, because
        /// removePortConnector skips nulls. It then disposes mInput and sets it to null, which is
        /// what lets the status refreshes and the startInputMqtt check treat the port as having no
        /// device.
        /// </summary>
        private void removeChangeValueProps()
        {
            removePortConnector(PCVoltage1);
            removePortConnector(PCVoltage2);
            removePortConnector(PCVoltage3);
            removePortConnector(PCCurrent1);
            removePortConnector(PCCurrent2);
            removePortConnector(PCCurrent3);
            removePortConnector(PCCurrentTotal);
            removePortConnector(PCActivePowerTotal);
            removePortConnector(PCApparentPowerTotal);
            removePortConnector(PCReactivePowerTotal);
            removePortConnector(PCActivePower1);
            removePortConnector(PCActivePower2);
            removePortConnector(PCActivePower3);
            removePortConnector(PCApparentPower1);
            removePortConnector(PCApparentPower2);
            removePortConnector(PCApparentPower3);
            removePortConnector(PCReactivePower1);
            removePortConnector(PCReactivePower2);
            removePortConnector(PCReactivePower3);
            removePortConnector(PCPowerFactor1);
            removePortConnector(PCPowerFactor2);
            removePortConnector(PCPowerFactor3);
            removePortConnector(PCPowerFactorTotal);
            removePortConnector(PCActivePowerInput);
            removePortConnector(PCActiveEnergyInput1);
            removePortConnector(PCActiveEnergyInput2);
            removePortConnector(PCActiveEnergyInput3);
            removePortConnector(PCActiveEnergyInput);
            removePortConnector(PCReactiveEnergyInput);
            removePortConnector(PCActivePowerOutput);
            removePortConnector(PCActiveEnergyOutput1);
            removePortConnector(PCActiveEnergyOutput2);
            removePortConnector(PCActiveEnergyOutput3);
            removePortConnector(PCActiveEnergyOutput);
            removePortConnector(PCReactiveEnergyOutput);
            removePortConnector(PCTimetableSaveFn);
            removePortConnector(PCActiveEnergyMinute1);
            removePortConnector(PCActiveEnergyMinute2);
            removePortConnector(PCActiveEnergyMinute3);
            removePortConnector(PCTemperatureC);
            removePortConnector(PCOutputStatus);
            removePortConnector(PCOutputRequest);

            if (mInput != null)
            {
                mInput.Dispose();
                mInput = null;
            }
        }

        #endregion

        #region Hilfsroutinen

        /// <summary>
        /// Prefixes the base data with the version byte, so DeSerialize can pick the matching
        /// layout.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(currentVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Stream.ReadByte returns −1 at the end of the stream, and the cast turns that into
            // 255, which falls into the default case and throws.
            byte version = (byte)stream.ReadByte();

            switch (version)
            {
                default:
                    throw new NotSupportedException("MQTTInputFb SerializeVersion " + version);

                case 1:
                case 2:
                    base.DeSerialize(serializer, stream);
                    // Data saved as version 1 with an interval of 0 gets a poll interval of 10.
                    // Version 2 data keeps whatever value was stored.
                    if (version == 1 && GetValueInterval == 0)
                    {
                        GetValueInterval = 10;
                    }
                    break;
            }
        }
        #endregion
    }
}
