/*
 * Drives a group of extension modules that share one Modbus unit address, building module
 * detection, configuration and value exchange on top of a generic Modbus port. Each module kind
 * reports which of its slots are present as a bitmask in an input register. Those bits are cached
 * per kind and gate every configuration, read and write. InitializeModul writes per-module
 * settings between EnableConfiguration and DisableConfiguration, and EnablePeripherals clears the
 * presence caches before setting coil 0. Port reads and writes are queued through the base class,
 * then turn module number and channel into a coil or register address with GetAddressedRegister;
 * Modbus-type ports are handed to the base class in each port method.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Futus;
using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Consolinno
{
    /// <summary>
    /// Each bus call made in this class runs while ConnectInfo.LockObject is held; the per-port
    /// helpers also take the port itself through Enter2. A module number is the last decimal digit
    /// of the module address and is 1-based, so module address 12 is slot 2.
    /// </summary>
    public class ConsolinnoModbusBase : ModbusComPort
    {
        /// <summary>
        /// Modbus unit address passed as the slave address in every coil and register call of this
        /// class; this class only reads it.
        /// </summary>
        protected byte MODBUS_GENERAL_COM_ADDRESS;



        /// <summary>
        /// Presence cache per module kind, indexed by module number minus one; this one is filled
        /// from input register 8. The lengths 8, 4, 3 and 7 match the slot counts scanned in
        /// GetAllModules and bound the module numbers ReadFeedback will query. A true entry stays
        /// true until ResetFeedbackModules runs; a false entry is read from the bus again on each
        /// check.
        /// </summary>
        private bool[] feedbackModules4PWMOutput = new bool[8];
        /// <summary>
        /// Relay-module presence flags, filled from input register 9.
        /// </summary>
        private bool[] feedbackModules8Relais = new bool[4];
        /// <summary>
        /// Temperature-module presence flags, filled from input register 10.
        /// </summary>
        private bool[] feedbackModules16Temp = new bool[3];
        /// <summary>
        /// Analog IO presence flags, filled from input register 11.
        /// </summary>
        private bool[] feedbackModules4AnalogIO = new bool[7];


       public ConsolinnoModbusBase()
            : base()
        {
        }

        /// <summary>
        /// Left empty, so this port builds no index tables for the interface.
        /// </summary>
        public override void CreateIndexes(CommunicationInterface interf)
        {
 
        }



        /// <summary>
        /// Clears every presence cache first, so the next check of each module rereads its bit,
        /// then sets coil 0 on the unit. A failed write is only logged as "NOT ok"; nothing is
        /// returned, and exceptions are logged and swallowed. With no Modbus client the caches are
        /// still cleared and the log reports failure.
        /// </summary>
        protected void EnablePeripherals()
        {
            MonitorExt.Enter(ConnectInfo.LockObject);
            try
            {
                // Stays false when _modbus is null, so the log line reads as a failure in that
                // case.
                bool result = false;

                this.ResetFeedbackModules();

                if (_modbus != null)
                {
                    bool resets;
                    // resets is an out value required by WriteCoil and is not used afterwards.
                    result = _modbus.WriteCoil(MODBUS_GENERAL_COM_ADDRESS, 0, true, this.Trace, out resets);
                }

                LogMfc.Debug("EnablePeripherals: Ser " + (result ? "" : "NOT ") + "ok");

            }
            catch (Exception exc)
            {
                LogMfc.Debug("EnablePeripherals exc:" + exc.Message);
            }
            finally
            {
                MonitorExt.Exit(ConnectInfo.LockObject);
            }
        }


        /// <summary>
        /// Writes a fixed value into holding register 0 of the unit. InitializeModul calls this
        /// before writing a module's settings and calls DisableConfiguration after them. Success is
        /// reported only while tracing, and a failed write is always sent as InitializePortError.
        /// InitializeModul only reaches this after confirming that _modbus is set.
        /// </summary>
        protected void EnableConfiguration()
        {
            // When called from InitializeModul, the same thread already holds this lock, so this
            // enter nests inside it.
            MonitorExt.Enter(ConnectInfo.LockObject);
            try
            {
                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, 0, 0x1337, this.Trace)) //Magicnumber 0x1337 
                {
                    if (this.Trace)
                    {
                        MsgMfc.SendMessage(this, SystemMessageId.InitializePort, "EnableConfiguration");
                    }
                }
                else
                {
                    MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, "EnableConfiguration");
                }
            }
            catch (Exception exc)
            {
                LogMfc.Debug("EnableConfiguration exc:" + exc.Message);
            }
            finally
            {
                MonitorExt.Exit(ConnectInfo.LockObject);
            }
        }

        /// <summary>
        /// Counterpart to EnableConfiguration: it writes a different fixed value to the same
        /// holding register 0 once InitializeModul has written a module's settings. Results are
        /// reported the same way, with failures sent as InitializePortError and exceptions logged.
        /// </summary>
        protected void DisableConfiguration()
        {
            MonitorExt.Enter(ConnectInfo.LockObject);
            try
            {
                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, 0, 0x7321, this.Trace)) //Magicnumber 0x7321
                {
                    if (this.Trace)
                    {
                        MsgMfc.SendMessage(this, SystemMessageId.InitializePort, "DisableConfiguration");
                    }
                }
                else
                {
                    MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, "DisableConfiguration");
                }
            }
            catch (Exception exc)
            {
                LogMfc.Debug("DisableConfiguration exc:" + exc.Message);
            }
            finally
            {
                MonitorExt.Exit(ConnectInfo.LockObject);
            }
        }



        /// <summary>
        /// Checks that a module is present and, for the PWM output and analog IO kinds, writes its
        /// settings inside an EnableConfiguration/DisableConfiguration pair. Relay and temperature
        /// kinds are only checked for presence, and the leaflet kind is accepted without any bus
        /// access. Any other module type leaves the check false and returns InitializePortError. A
        /// missing Modbus client returns OK without touching the module. Exceptions are folded into
        /// the returned result instead of being thrown.
        /// </summary>
        public override ResultInfo InitializeModul(AnyModulMfc modul)
        {
            if (this.Trace)
            {
                string ModulType = ((ModulTypes)modul.ModulType).ToString();

                LogMfc.Debug("------ Set configuration for " + ModulType + " (" + modul.Address.ToString());
            }

            bool checkSuccessfullySetted;
            int iModulAddress;
            ResultInfo result = ResultInfo.OK;
            // The early OK return happens before the lock is taken, so no bus or lock work is done
            // without a client.
            if (_modbus == null)
            {
                return result;
            }
            MonitorExt.Enter(ConnectInfo.LockObject);
            try
            {
                checkSuccessfullySetted = false;
                // Only the last decimal digit selects the slot. Address 23 gives module number 3,
                // which the presence helpers turn into array index 2 and register bit 2.
                iModulAddress = (int)(modul.Address % 10);

                ModulTypes modType = (ModulTypes)modul.ModulType;
                switch (modType)
                {
                    case ModulTypes.Consolinno4PWMOutput:
                        {
                            // Presence is read, or taken from the cache, before configuring. A
                            // module absent from the bus is therefore never written to and gets
                            // the error after the switch instead.
                            checkSuccessfullySetted = this.CanWrite4OModule(iModulAddress);

                            if (checkSuccessfullySetted)
                            {
                                this.EnableConfiguration();

                                // Default period used when the setting is missing; the missing
                                // setting is reported, but configuration still continues with
                                // 1000.
                                ushort valuePeriodInUs = 1000; //us
                                if (modul.Settings.ContainsKey(CustomSettingsType.PWM_Output_Period))
                                {
                                    valuePeriodInUs = Convert.ToUInt16(modul.Settings[CustomSettingsType.PWM_Output_Period]);
                                }
                                else
                                {
                                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "PWM_Output_Period is missing from settings");
                                }

                                
                                // The period is clamped into 24..1500 before writing, and each
                                // clamp is reported: a setting of 10 is written as 24, one of 2000
                                // as 1500.
                                if (valuePeriodInUs < 24)
                                {
                                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "PWM_Output_Period value: " + valuePeriodInUs.ToString() +" is too low for module. Min 24us is supported");                                    
                                    valuePeriodInUs = 24;
                                }
                                else if (valuePeriodInUs > 1500)
                                {
                                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "PWM_Output_Period value: " + valuePeriodInUs.ToString() + " is too high for module. Max 1500us is supported");
                                    valuePeriodInUs = 1500;
                                }

                                // Period registers follow the module number directly: module 1
                                // uses holding register 30, module 3 uses 32.
                                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, (ushort)(29 + iModulAddress), valuePeriodInUs, this.Trace))
                                {
                                    if (this.Trace)
                                    {
                                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, "Write Period " + valuePeriodInUs.ToString());
                                    }
                                }
                                else
                                {
                                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "Write Period " + valuePeriodInUs.ToString());
                                }
                                // Configuration mode is left again whether or not the period write
                                // succeeded.
                                this.DisableConfiguration();
                            }
                        }
                        break;

                    case ModulTypes.Consolinno8Relay:
                        {
                            // Relay and temperature modules need no settings, so a set presence
                            // bit is all that makes them count as initialized.
                            checkSuccessfullySetted = this.Read8OFeedback(iModulAddress);
                        }
                        break;

                    case ModulTypes.Consolinno16Temperature:
                        {
                            checkSuccessfullySetted = this.Read16TFeedback(iModulAddress);
                        }
                        break;

                    case ModulTypes.Consolinno4AnalogIO:
                        {
                            checkSuccessfullySetted = this.CanWrite4AIOModule(iModulAddress);

                            if (checkSuccessfullySetted)
                            {
                                this.EnableConfiguration();

                                ushort portConfigBits = 0; //16 Bits in total; 4 bits per port, LSB-Bit 0 Port1 - MSB Bits Port4 

                                foreach (PortBaseMfc port in modul.PortListMfc.Values)
                                {
                                    // Only ports 1 to 4 carry a configuration nibble; any other
                                    // port on the module is ignored here.
                                    if (port.MAddress <= 4)
                                    {
                                        // GetAnalogIOConfig turns the port's type and ConfigType
                                        // into the module's operation code. A result of 0 means no
                                        // mapping, so that port's nibble stays 0.
                                        byte analogOperationCode = this.GetAnalogIOConfig(port.PortType, port.ConfigType);
                                        if (analogOperationCode != 0)
                                        {
                                            // Multiplication binds tighter than the shift, so the
                                            // code moves left by (MAddress - 1) * 4 bits. Example:
                                            // port 1 with code 0x07 adds 0x0007 and port 2 with
                                            // code 0x01 adds 0x0010, giving 0x0017.
                                            portConfigBits += (ushort)(analogOperationCode << (port.MAddress - 1) * 4);
                                        }
                                    }
                                }

                                // The packed word goes to holding register 15 plus the module
                                // number, so module 2 writes register 17; GetPortConfig reads the
                                // same register back.
                                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, (ushort)(15 + iModulAddress), portConfigBits, this.Trace))
                                {
                                    if (this.Trace)
                                    {
                                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, "Write Port  Config: 0x" + portConfigBits.ToString("X4"));
                                    }
                                }
                                else
                                {
                                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "Write Port  Config: 0x" + portConfigBits.ToString("X4"));
                                }
                                // Configuration mode is left regardless of whether the port
                                // configuration write succeeded.
                                this.DisableConfiguration();
                            }
                        }
                        break;

                    // Nothing is configured for this type and no presence flag is checked.
                    case ModulTypes.ConsolinnoLeaflet:
                        checkSuccessfullySetted = true;
                        break;
                }
                // Reached for every kind whose check stayed false, including module types not
                // listed in the switch. The finally block still releases the lock on this early
                // return.
                if (!checkSuccessfullySetted)
                {
                    MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "Not set " + ((ModulTypes)modul.ModulType).ToString() + " (" + modul.Address.ToString());
                    return new ResultInfo(SystemMessageId.InitializePortError, "ConsolinioModbus: Module configuration not set (" + modul.Address.ToString() + ")!");
                }
            }
            catch (Exception exc)
            {
                // Exceptions are added to the OK result rather than rethrown. One example is
                // Convert.ToUInt16 failing on a period setting that is not a whole number in
                // 0..65535.
                result = ResultInfo.Add(result,
                    new ResultInfo(exc, "ConsolinnoModbus: InitializeModul " + _connectInfo.DetailName)
                    );
            }
            finally
            {
                MonitorExt.Exit(ConnectInfo.LockObject);
            }
            return result;
        }


        /// <summary>
        /// Clears all four presence caches, so each module's bit is fetched again on its next
        /// check.
        /// </summary>
        private void ResetFeedbackModules()
        {
            this.ResetFeedbackModule(this.feedbackModules4AnalogIO);
            this.ResetFeedbackModule(this.feedbackModules8Relais);
            this.ResetFeedbackModule(this.feedbackModules16Temp);
            this.ResetFeedbackModule(this.feedbackModules4PWMOutput);
        }


        private void ResetFeedbackModule(bool[] feedbackModules)
        {
            for(int k = 0; k < feedbackModules.Length; k++)
            {
                feedbackModules[k] = false;
            }
        }


        /// <summary>
        /// Presence check for PWM output modules, with the caching rule shared by the three helpers
        /// below. A cached true returns at once; otherwise bit (module number - 1) of input
        /// register 8 is read. The module number must be at least 1, because the array index is
        /// computed and used before ReadFeedback's range check.
        /// </summary>
        private bool CanWrite4OModule(int addModNum)
        {
            int iModIndex = addModNum - 1;
            if (this.feedbackModules4PWMOutput[iModIndex])
            {
                return true;
            }
            return (this.ReadFeedback(iModIndex, 8, this.feedbackModules4PWMOutput));
        }


        /// <summary>
        /// Same check for analog IO modules, against input register 11 and its seven-entry cache.
        /// </summary>
        private bool CanWrite4AIOModule(int addModNum)
        {
            int iModIndex = addModNum - 1;
            if (this.feedbackModules4AnalogIO[iModIndex])
            {
                return true;
            }
            return (this.ReadFeedback(iModIndex, 11, this.feedbackModules4AnalogIO));
        }

        /// <summary>
        /// Same check for temperature modules, against input register 10 and its three-entry cache.
        /// </summary>
        private bool Read16TFeedback(int addModNum)
        {
            int iModIndex = addModNum - 1;
            if (this.feedbackModules16Temp[iModIndex])
            {
                return true;
            }
            return (this.ReadFeedback(iModIndex, 10, this.feedbackModules16Temp));
        }


        /// <summary>
        /// Same check for relay modules, against input register 9 and its four-entry cache.
        /// </summary>
        private bool Read8OFeedback(int addModNum)
        {
            int iModIndex = addModNum - 1;
            if (this.feedbackModules8Relais[iModIndex])
            {
                return true;
            }
            return (this.ReadFeedback(iModIndex, 9, this.feedbackModules8Relais));
        }

        /// <summary>
        /// Reads one input register holding a presence bitmask and tests bit modIndex with
        /// IsBitSet. A module index past the cache length returns false without a bus read. A
        /// failed read, or a value that does not pass HasValueGT0, counts as not present. Whatever
        /// the outcome, it is stored in the cache, so a later cached-true check skips the bus.
        /// </summary>
        private bool ReadFeedback(int modIndex, ushort regIndex, bool[] feedbackModules )
        {
            bool result = false;

            if (modIndex < feedbackModules.Length)
            {
                DoubleN statusModule = this.LockedReadInputRegister(regIndex, this.Trace);

                if (statusModule.HasValueGT0)
                {
                    result = (((ushort)statusModule.Value).IsBitSet(modIndex));
                }
                feedbackModules[modIndex] = result;
            }

            return result;
        }




        /// <summary>
        /// Nothing is undone on the unit when a module is removed; the call always reports OK.
        /// </summary>
        public override ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Modbus ports get the base configuration under the lock. Every other port only has its
        /// current pin value zeroed, and input ports then push that value with SetPortValue. A port
        /// without a module returns ComPortMissing before any bus access, and timeouts map to
        /// PortSetValueFailed.
        /// </summary>
        public override ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConsolinnoModbus: SetPortConfig null" }, true);
                }
                ResultInfo result = ResultInfo.OK;

                MonitorExt.Enter(ConnectInfo.LockObject);
                try
                {
                    if (port.PortType == PortTypes.Modbus)
                    {
                        // The return inside try still runs the finally, so the lock is released on
                        // this path too.
                        return base.SetPortConfig(port);
                    }

                }
                finally
                {
                    MonitorExt.Exit(ConnectInfo.LockObject);
                }
                // This runs after the lock has been released, so the zeroing and SetPortValue
                // happen outside ConnectInfo.LockObject.
                port.Current.PinValue = (DoubleN)0;
                if (port.Current.IsInput)
                {
                    port.SetPortValue();
                }
                return result;
            }
            catch (System.TimeoutException)
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed,"ConsolinnoModbus: SetPortValue Timeout ");
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinnoModbus: SetPortValue " + port.MAddress.ToString() + " " + port.ConfigType.ToString() + ")", exc);
                return new ResultInfo(exc, "ConsolinnoModbus: SetPortValue ");
            }
        }

        /// <summary>
        /// Reads back the configuration nibble of analog IO ports 1 to 4 and maps it onto the
        /// port's ConfigType, reversing GetAnalogIOConfig. For analog ports, code 0x05 becomes 0x08
        /// and 0x06 becomes 0x03; for the temperature family, code 0x07 becomes 0x02. Other module
        /// kinds and ports above 4 fall through with OK and no bus access. An unexpected code adds
        /// WrongPortConfigType and leaves ConfigType unchanged.
        /// </summary>
        public override ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            // The connection check comes before the module null check, so a closed connection
            // reports PortGetValueFailed even for a port without a module.
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, "ConsolinnoModbus: GetPortConfig (not connected)");
            }
            ResultInfo result = ResultInfo.OK;

            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, true);
                }
                if (port.PortType == PortTypes.Modbus)
                {
                    return base.GetPortConfig(port);
                }
                else
                {
                    if ((port.Modul.ModulType == (int)ModulTypes.Consolinno4AnalogIO) && (port.MAddress <= 4))
                    {
                        // Same register that InitializeModul writes the packed nibbles to: module
                        // number 2 reads holding register 17.
                        ushort readRegisterNr = (ushort)(15 + port.Modul.Address % 10);

                        DoubleN read = this.LockedRead16T4PWMOutputValueChecked(readRegisterNr, port, this.Trace);

                        // A failed read, or a word that does not pass HasValueGT0, goes to the
                        // else branch and is reported as WrongPortConfigType with the port type.
                        if (read.HasValueGT0)
                        {
                            // The shift brings this port's nibble to the bottom, and the mask
                            // keeps only that nibble. Example: word 0x0017 with port 1 gives 0x07.
                            byte val = (byte)(((ushort)read.Value >> (((port.MAddress - 1) * 4))) & 0x0F);
                            if (port.PortType == PortTypes.Analog)
                            {
                                switch (val)
                                {
                                    case 0x05:
                                        port.ConfigType = 0x08; //Temp signed
                                        break;
                                    case 0x06:
                                        port.ConfigType = 0x03; //Temp unsigned
                                        break;
                                    case 0x08:
                                        port.ConfigType = 0x04; //4-20mA
                                        break;
                                    case 0x02:
                                        port.ConfigType = 0x01; //0-10V
                                        break;
                                    case 0x01:
                                        port.ConfigType = 0x02; //0-5V
                                        break;
                                    default:
                                        result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.WrongPortConfigType, new string[] { "ConsolinnoModbus: GetPortConfig: Analog, but received " + port.PortType + "-Config " + val.ToString("X2") + "!" }, true));
                                        break;
                                }
                            }
                            else if (port.PortType == PortTypes.FastDI)
                            {
                                // FastDI ports only accept code 0x08 and keep their ConfigType as
                                // it is, matching GetAnalogIOConfig, which always asks for 0x08
                                // for this type.
                                if (val == 0x08) //Fast 1-10khz DI
                                {
                                   
                                }
                                else
                                {
                                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.WrongPortConfigType, new string[] { "ConsolinnoModbus: GetPortConfig: Analog, but received " + port.PortType + "-Config " + val.ToString("X2") + "!" }, true));
                                }
                                    
                            }
                            else if ((port.PortType == PortTypes.Temperature) || (port.PortType == PortTypes.TemperatureCustom) || (port.PortType == PortTypes.Impuls) || (port.PortType == PortTypes.Wmz) || (port.PortType == PortTypes.Mixing))
                            {
                                // On write, ConfigType 1, 2 and 50 to 59 all map to code 0x07, so
                                // reading back can only restore 0x02 for any of them.
                                switch (val) 
                                { 
                                    case 0x07:
                                        port.ConfigType = 0x02; //PT1000
                                        break;
                                    case 0x08:
                                        port.ConfigType = 0x04; //10-20 
                                        break;
                                    default:
                                        result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.WrongPortConfigType, new string[] { "ConsolinnoModbus: GetPortConfig: Temp, but received " + port.PortType + "-Config " + val.ToString("X2") + "!" }, true));
                                        break;
                                } 
                            }
                        }
                        else
                        {
                            result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.WrongPortConfigType, new string[] { port.PortType.ToString() }, true));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                result = ResultInfo.Add(result, new ResultInfo(exc, "ConsolinnoModbus: GetPortConfig "));
            }
            return result;
        }


        /// <summary>
        /// Mode changes only reach the bus for Modbus ports; every other port returns OK without
        /// any write. A closed connection is reported before the module is checked.
        /// </summary>
        public override ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, "ConsolinnoModbus: SetPortMode (Not connected)");
            }
            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConsolinnoModbus: SetPortMode null" }, true);
                }
                if (port.PortType == PortTypes.Modbus)
                {
                    return base.SetPortMode(port);
                }
                return ResultInfo.OK;
            }
            catch (Exception exc)
            {
                return new ResultInfo(exc, "ConsolinnoModbus: SetPortMode");
            }
        }

        /// <summary>
        /// Mirrors SetPortMode for reading: only Modbus ports are delegated, while others report OK
        /// and their mode is left as it is.
        /// </summary>
        public override ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, "ConsolinnoModbus: GetPortMode (Not connected)");
            }
            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConsolinnoModbus: GetPortMode null" }, true);
                }
                if (port.PortType == PortTypes.Modbus)
                {
                    return base.GetPortMode(port);
                }
                return ResultInfo.OK;
            }
            catch (Exception exc)
            {
                return new ResultInfo(exc, "ConsolinnoModbus: GetPortMode");
            }
        }

        /// <summary>
        /// Builds a list of detected modules as "kind_number" entries such as "Relais_2". It scans
        /// the four presence registers 8 to 11 in turn, pausing 50 ms after each read. The array
        /// has 22 slots, the sum of 8, 4, 3 and 7 possible modules, so every bit can be named;
        /// slots after the last found module stay null.
        /// </summary>
        public override string[] GetAllModules()
        {
            string[] res = new string[22];
            int resIndex = 0;

            // resIndex is passed by ref and also returned, so the assignment stores the same
            // advanced count, and the next kind's entries follow right after the previous ones.
            resIndex = this.FillModuleName(res, ref resIndex, 8, 8, "4PWMOut");
            System.Threading.Thread.Sleep(50);

            resIndex = this.FillModuleName(res, ref resIndex, 9, 4, "Relais");
            System.Threading.Thread.Sleep(50);

            resIndex = this.FillModuleName(res, ref resIndex, 10, 3, "16Temps");
            System.Threading.Thread.Sleep(50);

            resIndex = this.FillModuleName(res, ref resIndex, 11, 7, "4AnalogIO");
            System.Threading.Thread.Sleep(50);

            return res;
        }


        /// <summary>
        /// Reads one presence register and appends a name for each set bit among the lowest subMods
        /// bits, numbering modules from 1: bit k gives number k + 1. A failed read, or a value that
        /// does not pass HasValueGT0, adds nothing and returns resIndex unchanged.
        /// </summary>
        private int FillModuleName(string[] res, ref int resIndex, ushort inReg, int subMods, string modName)
        {
            DoubleN feedback = this.LockedReadInputRegister(inReg, this.Trace);

            if (feedback.HasValueGT0)
            {
                ushort value = (ushort)feedback.Value;
                for (int k = 0; k < subMods; k ++)
                {
                    if (value.IsBitSet(k))
                    {
                        res[resIndex] = modName + "_" + (k + 1).ToString();
                        resIndex = resIndex + 1;
                    }
                }
            }

            return resIndex;
        }



        /// <summary>
        /// Writes the current connector; the overload below queues the write, and the bus access
        /// happens in SetPortValueBase.
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return this.SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Hands the connector to the base class queue, with SetPortValueBase as the worker that
        /// does the actual bus write.
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return this.EnqueueSetCommand(connector, this.SetPortValueBase);
        }


        /// <summary>
        /// Writes one connector value to its module: relay coils as on/off, PWM holding registers
        /// in tenths, or analog IO registers in thousandths. Each write happens only after the
        /// module's presence check passes. Only the port's current connector can be written, Modbus
        /// ports go to the base class, and any case not handled falls through to
        /// WrongPortConfigType. PinValue is updated only when the bus write's result can continue.
        /// </summary>
        protected override ResultInfo SetPortValueBase(PortConnector connector)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, "ConsolinnoModbus: SetPortValue (Not connected)");
            }
            BasicPortBaseMfc port = (BasicPortBaseMfc)connector.Port;

            try
            {
                ResultInfo result;

                if (port.Modul == null)
                {
                    result = new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConsolinnoModbus: SetPortValue null!" }, true);
                }
                else if (port.PortType == PortTypes.Modbus)
                {
                    result = base.SetPortValueBase(connector);
                }
                else if (connector != port.Current)
                {
                    result = new ResultInfo(SystemMessageId.OutputNotConnected, new string[] { "ConsolinnoModbus: SetPortValue " + port.Name + " Not Output!" }, true);
                }
                else
                {
                    try
                    {
                        result = ResultInfo.OK;
                        DoubleN newValue = connector.Value;

                        // A connector without a value writes its minimum, which for a relay means
                        // the coil is switched off.
                        if (!newValue.HasValue)
                        {
                            newValue = connector.Min;
                        }

                        // With ReadBeforeWrite, the current hardware value is read first, and an
                        // equal value skips the write. A failed read is reported, but the write
                        // still goes ahead.
                        if (port.ReadBeforeWrite)
                        {
                            ResultInfo resultRead = this.GetPortValueBase(connector);
                            if (resultRead.CanContinue)
                            {
                                if (connector.PinValue == newValue)
                                {
                                    return result;
                                }
                            }
                            else
                            {
                                MsgMfc.SendResult(port, resultRead);
                            }
                        }

                        // Same slot rule as InitializeModul: address 12 gives module number 2.
                        int iModAddress = (int)(port.Modul.Address % 10);

                        byte writeRegisterOffset;
                        ushort writeRegister;

                        if (port.Modul.ModulType == (int)ModulTypes.Consolinno8Relay)
                        {
                            if ((port.MAddress <= 8) && (this.Read8OFeedback(iModAddress)))
                            {
                                // Relay coils start at 48, with eight per module: module 2, port 3
                                // writes coil 48 + 2 + 8 = 58.
                                writeRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 48, 8);

                                // Any value above the connector minimum switches the coil on, so
                                // with Min 0 a value of 0.3 already sets it.
                                result = this.LockedWriteRegister((newValue.Value > connector.Min), writeRegister, port, port.Trace || this.Trace);
                                if (result.CanContinue)
                                {
                                    connector.PinValue = newValue;
                                } 
                                if (port.Trace)
                                {
                                    port.SendCurrentPortValueMessage(newValue.ToString());
                                }

                                return result;
                            }
                        }
                        else if (port.Modul.ModulType == (int)ModulTypes.Consolinno4PWMOutput)
                        {
                            if ((port.MAddress <= 4) && (this.CanWrite4OModule(iModAddress)))
                            {
                                // PWM outputs use holding registers from 38, with four per module:
                                // module 1, port 4 is register 41.
                                writeRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 38, 4);

                                // The value is sent in tenths: 45.5 becomes 455, and the cast to
                                // ushort truncates, so 45.56 also becomes 455.
                                result = this.LockedWriteRegister((ushort)(double)(newValue * 10), writeRegister, port, this.Trace);
                                if (result.CanContinue)
                                {
                                    // The value is stored on port.Current, which the earlier check
                                    // has already shown to be this same connector.
                                    port.Current.PinValue = newValue;
                                }
                                if (port.Trace)
                                {
                                    port.SendCurrentPortValueMessage(newValue.ToString());
                                }

                                return result;
                            }
                        }

                        else if (port.Modul.ModulType == (int)ModulTypes.Consolinno4AnalogIO)
                        {
                            // Only analog ports write here, and their own ConfigType picks the
                            // register block: 0x02 uses the block at 102 and 0x08 the block at
                            // 130. These are the blocks GetPortValueBase reads for the mapped
                            // codes 1 and 5. Any other ConfigType leaves written false and ends in
                            // WrongPortConfigType.
                            if ((port.PortType == PortTypes.Analog) && (port.MAddress <= 4) && (this.CanWrite4AIOModule(iModAddress)))
                            {
                                writeRegisterOffset = port.ConfigType;
                                bool written = true;

                                switch (writeRegisterOffset)
                                {
                                    case 0x02: //0-10V
                                        writeRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 102, 4);
                                        // Output is sent in thousandths: 7.5 becomes 7500, written
                                        // to register 102 + (port - 1) + (module - 1) * 4.
                                        result = this.LockedWriteRegister((ushort)(double)(newValue * 1000), writeRegister, port, this.Trace);
                                        break;
                                    case 0x08: //4-20mA
                                        writeRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 130, 4);
                                        result = this.LockedWriteRegister((ushort)(double)(newValue * 1000), writeRegister, port, this.Trace);
                                        break;

                                    default:
                                        written = false;
                                        break;
                                }
                                if (written)
                                {
                                    if (result.CanContinue)
                                    {
                                        port.Current.PinValue = newValue;
                                    }

                                    if (port.Trace)
                                    {
                                        port.SendCurrentPortValueMessage(newValue.ToString());
                                    }
                                    return result;
                                }
                            }
                        }
                        // Reached when the module kind is not handled, the port number is too
                        // high, the module is absent or the ConfigType has no output register.
                        LogMfc.Debug("SetPortValue error: Port (" + port.Modul.Address.ToString() + ") (" + port.MAddress.ToString() + ") (" + port.AssignablePortType.ToString() + ") with Value: " + newValue.ToString() + ")");
                        result = new ResultInfo(SystemMessageId.WrongPortConfigType, port.AssignablePortType.ToString());
                    }
                    catch (System.TimeoutException)
                    {
                        result = new ResultInfo(SystemMessageId.PortSetValueFailed, "ConsolinnoModbus: SetPortValue Timeout!");
                    }
                    catch (Exception exc)
                    {
                        LogMfc.DebugExc("SetPortValue error: Port (" + port.MAddress.ToString() + ")", exc);
                        result = new ResultInfo(exc, "ConsolinnoModbus: SetPortValue ");
                    }
                }
                return result;
            }
            catch (System.TimeoutException)
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, "ConsolinnoModbus: SetPortValue Timeout!");
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("SetPortValue error: Port (" + port.MAddress.ToString() + ")", exc);
                return new ResultInfo(exc, "ConsolinnoModbus: SetPortValue ");
            }
        }

        /// <summary>
        /// Writes one holding register while holding both the bus lock and the port, turning a
        /// rejected write into ComPortCommandError with the register and value. Exceptions,
        /// timeouts included, pass through to the caller's catch blocks. Tracing is on when either
        /// the port or the caller asks for it.
        /// </summary>
        private ResultInfo LockedWriteRegister(ushort value, ushort writeRegisterNumber, BasicPortBaseMfc port, bool trace)
        {
            ResultInfo result = ResultInfo.OK;

            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                if (!_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, writeRegisterNumber, value, (port.Trace || trace)))
                {
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, "Set Port " + writeRegisterNumber.ToString() + " to " + value.ToString()));
                }
                return result;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }

        /// <summary>
        /// Coil version of the register write above, used for relay outputs, with the same locking
        /// and error rule.
        /// </summary>
        private ResultInfo LockedWriteRegister(bool value, ushort writeRegisterNumber, BasicPortBaseMfc port, bool trace)
        {
            ResultInfo result = ResultInfo.OK;

            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                bool resets;
                if (!_modbus.WriteCoil(MODBUS_GENERAL_COM_ADDRESS, writeRegisterNumber, value, (port.Trace || trace), out resets))
                {
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, "Set Port " + writeRegisterNumber.ToString() + " to " + value.ToString()));
                }
                return result;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }


        /// <summary>
        /// Reads into the current connector through the queued overload below.
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return this.GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Queues the read, with GetPortValueBase as the worker that touches the bus.
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return this.EnqueueGetCommand(connector, this.GetPortValueBase);
        }

        /// <summary>
        /// Reads a port's value from its module and stores it through ConnectorValueSetInput, or
        /// marks the connector null through CheckAndSetNull. Discrete inputs and relay coils become
        /// the connector's Max or Min, and PWM values are divided by 10. Temperatures are divided
        /// by 10 plus an optional calibration, and analog values by 1000. Several raw values that
        /// signal a missing sensor lead to NoInputSensor instead of a value.
        /// </summary>
        protected override ResultInfo GetPortValueBase(PortConnector connector)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, "ConsolinnoModbus: GetPortValue (Not connected)");
            }
            BasicPortBaseMfc port = (BasicPortBaseMfc)connector.Port;

            if (port.Modul == null)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConsolinnoModbus: GetPortValue null!" }, true);
            }
            if (port.PortType == PortTypes.Modbus)
            {
                return base.GetPortValueBase(connector);
            }
            if (this.Trace)
            {
                LogMfc.Debug("ConsolinnoModbus GetPortValueBase: " + port.Name + "  " + port.MAddress.ToString() + "  " + port.PortType.ToString() + "  " + port.Modul.ModulType.ToString() + " " + connector.ConID.ToString());
            }
            // To read, the connector must be an output and must be the port's current connector;
            // otherwise InputNotConnected is returned.
            if (!connector.IsOutput || connector != port.Current)
            {
                return new ResultInfo(SystemMessageId.InputNotConnected, new string[] { "ConsolinnoModbus: GetValue " + port.Name + "  Not Output!" }, true);
            }
            ResultInfo result = ResultInfo.OK;

            try
            {
                int iModAddress = (int)(port.Modul.Address % 10);

                switch ((ModulTypes)port.Modul.ModulType)
                {
                    case ModulTypes.ConsolinnoLeaflet:
                        // Leaflet inputs 1 to 9 are discrete inputs 0 to 8. A reading that passes
                        // HasValueGT0 gives the connector its Max, otherwise Min; higher port
                        // numbers read nothing.
                        if (port.MAddress <= 9)
                        {
                            ushort readRegister = (ushort)(port.MAddress-1);
                            
                            DoubleN value = this.LockedRead9DIFeedback(readRegister, port, port.Trace || this.Trace); 

                            if (value.HasValue)
                            {
                                result =  this.ConnectorValueSetInput (connector, (value.HasValueGT0 ? connector.Max : connector.Min), result, port.ReadBeforeWrite, null);
                            }
                            else
                            {
                                CheckAndSetNull(connector, value.NullReason, port.ReadBeforeWrite);
                            }
                        }
                        break;
                    case ModulTypes.Consolinno8Relay:
                        // The relay branch, like PWM and the first two analog codes, returns
                        // early, so the trace message at the end of the method is not sent for it.
                        if ((port.MAddress <= 8) && (this.Read8OFeedback(iModAddress)))
                        {
                            // The same coil that SetPortValueBase writes is read back with
                            // function code 1, for example coil 58 for module 2, port 3.
                            ushort readRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 48,   8);

                            DoubleN value = this.LockedReadRelaisFeedback(readRegister, port, port.Trace || this.Trace);

                            if (value.HasValue)
                            {
                                result = this.ConnectorValueSetInput(connector, (value.HasValueGT0 ? connector.Max : connector.Min), result, port.ReadBeforeWrite, null);
                            }
                            else
                            {
                                CheckAndSetNull(connector, value.NullReason, port.ReadBeforeWrite);
                            }
                            return result; 
                        }
                        break;
                    case ModulTypes.Consolinno4PWMOutput:
                        if ((port.MAddress <= 4) && (this.CanWrite4OModule(iModAddress)))
                        {
                            ushort readRegister = this.GetAddressedRegister(iModAddress, port.MAddress, 38, 4);

                            // Holding register read from the same block that SetPortValueBase
                            // writes, so a stored 455 comes back as 45.5.
                            DoubleN value = this.LockedRead16T4PWMOutputValueChecked(readRegister, port, (port.Trace || this.Trace));

                            if (value.HasValue)
                            {
                                result = this.ConnectorValueSetInput(connector, ((double)value / 10), result, port.ReadBeforeWrite, null);
                            }
                            else
                            {
                                CheckAndSetNull(connector, value.NullReason, port.ReadBeforeWrite);
                            }
                            return result; 
                        }
                        break;
                    case ModulTypes.Consolinno16Temperature:
                        if ((port.MAddress <= 16) && (this.Read16TFeedback(iModAddress)))
                        {
                            // Temperature channels use input registers from 38, with sixteen per
                            // module; the PWM block at the same start number is read as holding
                            // registers instead. Module 2, channel 1 reads input register 54.
                            ushort channelOffset = this.GetAddressedRegister(iModAddress, port.MAddress, 38, 16);

                            // Read as signed so readings below zero keep their sign; a failed read
                            // arrives as a CommunicationError or OutOfRange null.
                            DoubleN val = this.LockedReadInputRegisterChecked(channelOffset, true, port, this.Trace);
                            if (val.HasValue)
                            {
                                // 1128 and -32768 are treated as no sensor. SensorNotConnected is
                                // added only while the current connector's null reason is not
                                // already NoInputSensor.
                                if ((val.Value == 1128) || (val.Value == -32768))
                                {
                                    if (port.Current.NullReason != NullReasons.NoInputSensor) 
                                    {
                                        result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                    }
                                    CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                }
                                else if (port is TemperaturePortMfc)
                                {
                                    // The raw value is in tenths, and the calibration is added to
                                    // it: raw 235 with calibration 0.5 gives 23.5 + 0.5 = 24.0
                                    // before the range check.
                                    result = this.ConnectorValueSetInput(port.Current, (double)val / 10, result, port.ReadBeforeWrite, ((TemperaturePortMfc)port).Kalibri.Value);
                                }
                                else if (port is MixingPortMfc)
                                {
                                    result = this.ConnectorValueSetInput(port.Current, (double)val / 10, result, port.ReadBeforeWrite, ((MixingPortMfc)port).Kalibri.Value);
                                }
                                else
                                {
                                    result = this.ConnectorValueSetInput(port.Current, (double)val / 10, result, port.ReadBeforeWrite, null);
                                }

                            }
                            else
                            {
                                CheckAndSetNull(connector, val.NullReason, port.ReadBeforeWrite);
                            }
                        }
                        break;
                    case ModulTypes.Consolinno4AnalogIO:
                        if ((port.MAddress <= 4) && (this.CanWrite4AIOModule(iModAddress)))
                        {
                            // The operation code the port would be configured with decides which
                            // register block is read and how it is scaled; a code with no case
                            // here reads nothing.
                            byte configType = this.GetAnalogIOConfig(port.PortType, port.ConfigType);
                            switch (configType)
                            {
                                case 1: //0-10V
                                    ushort readRegister01 = this.GetAddressedRegister(iModAddress, port.MAddress, 102, 4);

                                    DoubleN value01 = this.LockedRead16T4PWMOutputValueChecked(readRegister01, port, port.Trace || this.Trace);
                                    if (value01.HasValue)
                                    {
                                        // 32768 marks a missing sensor on this unsigned
                                        // holding-register read; any other raw value is divided by
                                        // 1000, so 7500 gives 7.5.
                                        if (value01.Value == 32768) //Sensor nicht erkannt
                                        {
                                            if (port.Current.NullReason != NullReasons.NoInputSensor)
                                            {
                                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                            }
                                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                        }
                                        else
                                        {
                                            result = this.ConnectorValueSetInput(connector, ((double)value01.Value / 1000), result, port.ReadBeforeWrite, null);
                                        }
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, value01.NullReason, port.ReadBeforeWrite);
                                    }
                                    return result;
                                case 5: //4-20mA
                                    ushort readRegister05 = this.GetAddressedRegister(iModAddress, port.MAddress, 130, 4);

                                    DoubleN value05 = this.LockedRead16T4PWMOutputValueChecked(readRegister05, port, port.Trace || this.Trace);
                                    if (value05.HasValue)
                                    {
                                        if (value05.Value == 32768) //Sensor nicht erkannt
                                        {
                                            if (port.Current.NullReason != NullReasons.NoInputSensor)
                                            {
                                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                            }
                                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                        }
                                        else
                                        {
                                            result = this.ConnectorValueSetInput(connector, ((double)value05.Value / 1000), result, port.ReadBeforeWrite, null);
                                        }
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, value05.NullReason, port.ReadBeforeWrite);
                                    }
                                    return result;
                                // Code 6 reads an unsigned input register at 170 and scales by
                                // 1000, and here zero also marks a missing sensor. This and the
                                // later cases break out of the switch, so the closing trace
                                // message is sent for them.
                                case 6: //Temp-Unsigned
                                    ushort readRegister06 = this.GetAddressedRegister(iModAddress, port.MAddress, 170, 4);

                                    DoubleN value06 = this.LockedReadInputRegisterChecked(readRegister06, false, port, this.Trace);
                                    if (value06.HasValue)
                                    {
                                        if ((value06.Value == 32768) || (value06.Value == 0)) //Sensor nicht erkannt
                                        {
                                            if (port.Current.NullReason != NullReasons.NoInputSensor)
                                            {
                                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                            }
                                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                        }
                                        else
                                        {
                                            result = this.ConnectorValueSetInput(connector, ((double)value06.Value / 1000), result, port.ReadBeforeWrite, null);
                                        }
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, value06.NullReason, port.ReadBeforeWrite);
                                    }
                                    break;
                                // Code 2 is an unsigned input register at 142, divided by 1000
                                // like codes 1 and 5.
                                case 2: //PT/Ni1000 - Test
                                    ushort readRegister03 = this.GetAddressedRegister(iModAddress, port.MAddress, 142, 4);

                                    DoubleN value03 = this.LockedReadInputRegisterChecked(readRegister03, false, port, this.Trace);
                                    if (value03.HasValue)
                                    {
                                        if (value03.Value == 32768) //Sensor nicht erkannt
                                        {
                                            if (port.Current.NullReason != NullReasons.NoInputSensor)
                                            {
                                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                            }
                                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                        }
                                        else
                                        {
                                            result = this.ConnectorValueSetInput(connector, ((double)value03.Value / 1000), result, port.ReadBeforeWrite, null);
                                        }
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, value03.NullReason, port.ReadBeforeWrite);
                                    }
                                    break;
                                // Code 7 is a signed input register at 86, read in tenths, where
                                // 1570 and -32768 mean no sensor. Temperature and mixing ports add
                                // their calibration: raw 215 with calibration -1.0 gives 20.5.
                                case 7: //PT/Ni1000
                                    ushort readRegister02 = this.GetAddressedRegister(iModAddress, port.MAddress, 86, 4);

                                    DoubleN value02 = this.LockedReadInputRegisterChecked(readRegister02, true, port, this.Trace);
                                    if (value02.HasValue)
                                    {
                                        if ((value02.Value == 1570) || (value02.Value == -32768)) //Sensor nicht erkannt
                                        {
                                            if (port.Current.NullReason != NullReasons.NoInputSensor)
                                            {
                                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                                            }
                                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                                        }
                                        else
                                        {
                                            if (port is TemperaturePortMfc)
                                            {
                                                result = this.ConnectorValueSetInput(port.Current, (double)value02.Value / 10, result, port.ReadBeforeWrite, ((TemperaturePortMfc)port).Kalibri.Value);

                                            }
                                            else if (port is MixingPortMfc)
                                            {
                                                result = this.ConnectorValueSetInput(port.Current, (double)value02.Value / 10, result, port.ReadBeforeWrite, ((MixingPortMfc)port).Kalibri.Value);
                                            }
                                            else
                                            {
                                                result = this.ConnectorValueSetInput(connector, (double)value02.Value / 10, result, port.ReadBeforeWrite, null);
                                            }
                                            
                                        }
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, value02.NullReason, port.ReadBeforeWrite);
                                    }
                                    break;
                                // Code 8 is read as a discrete input from 16, four per module, and
                                // reported as the connector's Max or Min; module 1, port 2 reads
                                // input 17.
                                case 0x08: //10-20 
                                    ushort readRegisterI2v = this.GetAddressedRegister(iModAddress, port.MAddress, 16, 4);

                                    DoubleN valueI2V = this.LockedRead9DIFeedback(readRegisterI2v, port, port.Trace || this.Trace);
                                    if (valueI2V.HasValue)
                                    {
                                        result = this.ConnectorValueSetInput(connector, (valueI2V.HasValueGT0 ? connector.Max : connector.Min), result, port.ReadBeforeWrite, null);
                                    }
                                    else
                                    {
                                        CheckAndSetNull(connector, valueI2V.NullReason, port.ReadBeforeWrite);
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                // Exceptions are added to the result built so far; connector values already stored
                // by earlier steps are left in place.
                if (result == null)
                {
                    result = ResultInfo.OK;
                }
                result = ResultInfo.Add(result, new ResultInfo(exc, "ConsolinnoModbus: GetValue "));
            }
            // Trace message for the branches that break out of the switch; the early returns above
            // skip it.
            if (port.Trace)
            {
                port.SendCurrentPortValueMessage(port.Current.Value.ToString());
            }
            return result;

        }


        /// <summary>
        /// Turns a 1-based module number and a 1-based channel into an absolute address: start +
        /// (channel - 1) + (module - 1) * channels per module. Example: start 102, module 3,
        /// channel 2 and four channels give 102 + 1 + 8 = 111.
        /// </summary>
        private ushort GetAddressedRegister(int modAddress, ushort offsetInModul, ushort registerOffset, int numberChannelsPerModule)
        {
            return (ushort)(registerOffset + offsetInModul - 1 + (modAddress-1) * numberChannelsPerModule);
        }

        /// <summary>
        /// Reads one unsigned input register under the bus lock only, without locking a port, as
        /// used for the module-wide presence registers. Timeouts and other exceptions become a
        /// CommunicationError null value instead of propagating; other exceptions are logged first.
        /// </summary>
        protected DoubleN LockedReadInputRegister(ushort inputRegister, bool trace)
        {
            MonitorExt.Enter(ConnectInfo.LockObject);
            try
            {
                // Function code 4 reads one register with the low-register, high-byte order that
                // every read in this class uses.
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, inputRegister, ReadFunctions.F4_Read_Input_Registers, 1, trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);
            }
            catch (System.TimeoutException)
            {
                return (DoubleN)NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinoModbus: LockedReadInputRegister Exc Val" + inputRegister.ToString() + ")", exc);
                return (DoubleN)NullReasons.CommunicationError;
            }
            finally
            {
                MonitorExt.Exit(ConnectInfo.LockObject);
            }
        }

        /// <summary>
        /// Same input register read, with port locking and a choice of sign. A result without a
        /// value is replaced by an OutOfRange null, while exceptions give CommunicationError, so
        /// callers can tell the two apart through NullReason.
        /// </summary>
        protected DoubleN LockedReadInputRegisterChecked(ushort inputRegister, bool signed, BasicPortBaseMfc port, bool trace)
        {
            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                DoubleN result = _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, inputRegister, ReadFunctions.F4_Read_Input_Registers, 1, port.Trace || trace, DataTypes.Register, signed, ByteOrders.Low_Reg_High_Byte);

                if (result.HasValue)
                {
                    return result;
                }
                else
                {
                    return (DoubleN)(NullReasons.OutOfRange);
                }
            }
            catch (System.TimeoutException)
            {
                return (DoubleN)NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinoModbus: LockedReadInputRegister Exc Val" + inputRegister.ToString() + ")", exc);
                return (DoubleN)NullReasons.CommunicationError;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }

        /// <summary>
        /// Reads one coil with function code 1 for relay feedback; failures come back as
        /// CommunicationError nulls, as in the other readers.
        /// </summary>
        private DoubleN LockedReadRelaisFeedback(ushort readRegister, BasicPortBaseMfc port, bool trace)
        {
            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, readRegister, ReadFunctions.F1_Read_Coil, 1, port.Trace || trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);

            }
            catch (System.TimeoutException)
            {
                return (DoubleN)NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinoModbus: LockedRead8ODigital Exc Val" + readRegister.ToString() + ")", exc);
                return (DoubleN)NullReasons.CommunicationError;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }


        /// <summary>
        /// Reads one discrete input with function code 2, used for leaflet inputs and analog IO
        /// code 8.
        /// </summary>
        private DoubleN LockedRead9DIFeedback(ushort readRegister, BasicPortBaseMfc port, bool trace)
        {
            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, readRegister, ReadFunctions.F2_Read_Input, 1, port.Trace || trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);
    
            }
            catch (System.TimeoutException)
            {
                return (DoubleN)NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinoModbus: LockedRead9DI Exc Val" + readRegister.ToString() + ")", exc);
                return (DoubleN)NullReasons.CommunicationError;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }


        /// <summary>
        /// Reads one holding register with function code 3, used for PWM values, analog IO codes 1
        /// and 5 and the configuration word. Unlike LockedReadInputRegisterChecked, a value-less
        /// result is passed through as read.
        /// </summary>
        private DoubleN LockedRead16T4PWMOutputValueChecked(ushort readRegister, BasicPortBaseMfc port, bool trace)
        {
            MonitorExt.Enter2(ConnectInfo.LockObject, port);
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, readRegister, ReadFunctions.F3_Read_Holding_Registers, 1, port.Trace || trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);
    
            }
            catch (System.TimeoutException)
            {
                return (DoubleN)NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("ConsolinoModbus: LockedRead16T Exc Val" + readRegister.ToString() + ")", exc);
                return (DoubleN)NullReasons.CommunicationError;
            }
            finally
            {
                MonitorExt.Exit2(ConnectInfo.LockObject, port);
            }
        }



        /// <summary>
        /// Stores a raw reading on a connector after adding an optional calibration and checking it
        /// against Min and Max with the port's tolerances. Within range the value is set, and
        /// inside the tolerance band it is clamped to the nearer limit. Beyond that band the
        /// connector goes through CheckAndSetNull with OutOfRange, and ValueOutOfRange is added to
        /// the result. Example with Min 0, Max 100 and upper tolerance 5: 103 is stored as 100,
        /// while 106 is not stored.
        /// </summary>
        protected ResultInfo ConnectorValueSetInput(PortConnector pcon, double dValue, ResultInfo ri, bool bReadBeforeWrite, DoubleN dKalibri)
        {
            // A result that already says stop marks the connector as a communication error and is
            // returned unchanged, so no value is set after a failed step.
            if (ri.MustStop)
            {
                CheckAndSetNull(pcon, NullReasons.CommunicationError, bReadBeforeWrite);
                return ri;
            }

            if ((dKalibri != null) && dKalibri.HasValue)
            {
                dValue += dKalibri.Value;
            }


            if ((dValue < pcon.Min) || (dValue > pcon.Max))
            {
                // The tolerances widen the accepted band only for clamping; the stored value never
                // leaves Min..Max.
                if ((dValue < pcon.Min - pcon.Port.OutOfRangeToleranceDown) || (dValue > pcon.Max + pcon.Port.OutOfRangeToleranceUp))
                {
                    CheckAndSetNull(pcon, NullReasons.OutOfRange, bReadBeforeWrite);
                    ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { dValue.ToString(), pcon.Port.GetModulInfo() }, true));
                }
                else if (dValue < pcon.Min)
                {
                    // SetNull is cleared whenever a value is stored, so the next failure starts
                    // the two-step null handling from the beginning.
                    pcon.SetNull = false;
                    dValue = pcon.Min;    
                    pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                }
                else if (dValue > pcon.Max)
                {
                    pcon.SetNull = false;
                    dValue = pcon.Max;  
                    pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                }
            }
            else
            {
                pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                pcon.SetNull = false;
            }
            return ri;
        }


        /// <summary>
        /// A connector takes a null value only after two failures in a row. The first call only
        /// sets SetNull, and the null reason is passed to SetValueFromPin on the next call while
        /// SetNull is still set. Because ConnectorValueSetInput clears SetNull when it stores a
        /// value, a single failed read between good ones leaves the last value in place.
        /// </summary>
        protected static void CheckAndSetNull(PortConnector pcon, NullReasons nullReason, bool bReadBeforeWrite)
        {
            if (pcon.SetNull)
            {
                pcon.SetValueFromPin(nullReason, bReadBeforeWrite);
            }
            else
            {
                pcon.SetNull = true;
            }
        }

        //0x00: Off => Kann im AIO nicht ausgeschalten werden!
        //0x01: 0-5 V Input
        //0x02: 0-10 V Input
        //0x03: 0-20 mA Input
        //0x04: 4-20 mA Input
        //0x05: Temp Sensor -50C - 120C, signed int, 10 result for 1 degree
        //0x06: Temp Sensor -50C  - 120C, unsigned int, 10 result for 1 degree
        //0x07: Pt/Ni1000, 450Ohm Range Sensor support, 10 result for 1 degree
        //0x08: PWM IO Generation - Operation Mode / PWM - Input - Operation Mode
        //0x09: I2V PWM - Transform PWM Duty Cycle to Voltage - Operation Mode
        //0x0a: I2V - Transform RPM to Voltage - Operation Mode

        protected byte GetAnalogIOConfig(PortTypes portType, byte configType)
        {
            // Maps a port type and its ConfigType to the module operation code from the table
            // above; 0 means no mapping, and callers treat it as unconfigured. Analog ConfigType
            // 0x02 gives 0x01 and 0x01 gives 0x02, and FastDI always gives 0x08. The temperature
            // family gives 0x07 for 1, 2 and 50 to 59, and 0x08 for 4. GetPortConfig applies the
            // reverse mapping when reading back.
            byte result = 0;

            if (portType == PortTypes.Analog)
            {
                switch (configType)
                {
                    case 0x02:
                        result = 0x01;
                        break;
                    case 0x01:
                        result = 0x02;
                        break;
                    case 0x08:
                        result = 0x05;
                        break;
                    case 0x03:
                        result = 0x06;
                        break;
                    case 0x04:
                        result = 0x08;
                        break;
                }
            }
            else if (portType == PortTypes.FastDI)
            {
              
                // FastDI ignores its ConfigType entirely.
                result = 0x08;
            }
            else if ((portType == PortTypes.Temperature) || (portType == PortTypes.TemperatureCustom) || (portType == PortTypes.Impuls) || (portType == PortTypes.Wmz) || (portType == PortTypes.Mixing))
            {
                switch (configType)
                {
                    case 1:
                    case 2:
                    case 50:
                    case 51:
                    case 52:
                    case 53:
                    case 54:
                    case 55:
                    case 56:
                    case 57:
                    case 58:
                    case 59:
                        result = 0x07; //PT
                        break;
                    case 0x04:
                        result = 0x08;
                        break;
                }

            }

            return result;
        }

    }
}
