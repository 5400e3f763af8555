/*
 * Turns this interface into a protocol-specific com-port object chosen by type and links that
 * object back to the interface through ConnectInfo. In simulation mode every type gets a
 * SimulatorComPort instead. For serial types GetComPort first checks that the COM setting names an
 * existing file; if it does not, a NoComPort placeholder is returned in place of the real port.
 * Exceptions are reported and give null.
 */
using System;
using Lorralor.Assemble.Model.Communication.Bacnet;
using Lorralor.Assemble.Model.Communication.Beckhoff;
using Lorralor.Assemble.Model.Communication.CustomProtocol;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Communication.DundH;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.Eap;
using Lorralor.Assemble.Model.Communication.KNX;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Nayax;
using Lorralor.Assemble.Model.Communication.OpcUa;
using Lorralor.Assemble.Model.Communication.OpcXml;
using Lorralor.Assemble.Model.Communication.Phoenix;
using Lorralor.Assemble.Model.Communication.Raspberry;
using Lorralor.Assemble.Model.Communication.Snmp;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Communication.SMI;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.OCPP;
using Lorralor.Assemble.Model.Communication.MQTT;
using Lorralor.Assemble.Model.Communication.MecMeter;
using Lorralor.Assemble.Model.Communication.Consolinno;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
    public partial class CommunicationInterface
    {
        public IComPortMfc ToComPort()
        {
            return ToComPort(false);
        }

        public IComPortMfc ToComPort(bool simulateInterfaces)
        {
            try
            {
                // Stays null for OpcDa and for types not in the switch. The ConnectInfo assignment
                // then throws, and the catch reports the error and returns null.
                IComPortMfc p = null;
                if (!simulateInterfaces)
                {
                    switch (_type)
                    {
                        case CommunicationInterfaceTypes.OpcDa:
                            break;
                        case CommunicationInterfaceTypes.Futus:
                            IConnectRS485 cr = new ConnectRS485();
                            // The setting passes through GetStringSetting, so it carries the
                            // "COM-" prefix, or in test-connection mode it is the TestConnection
                            // value.
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            // A non-null result from GetComPort is always the NoComPort
                            // placeholder, and it is returned in place of the real port.
                            if (p != null)
                            {
                                break;
                            }

                            p = new FutusRS485ComPort(cr);
							break;
                        case CommunicationInterfaceTypes.FutusModbus:
                            p = new FutusModbusComPort();
                            ((FutusModbusComPort)p).ConnectionType = Modbus.ConnectionTypes.RTU;
                            break;
                        case CommunicationInterfaceTypes.EapModbus:
                            p = new EapModbusComPort();
                            break;
                        case CommunicationInterfaceTypes.EapModbusTcp:
                            p = new EapModbusTcpComPort();
                            break;
                        case CommunicationInterfaceTypes.Consolinno:
                            p = new ConsolinnoModbusTcpComPort();
                            break;
                        case CommunicationInterfaceTypes.Beckhoff:
                            p = new BeckhoffADSComPort();
							break;
                        case CommunicationInterfaceTypes.MBus:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new MBus.MBus();
                            break;
                        case CommunicationInterfaceTypes.KNXIP:
                            p = new KNXComPort();
                            ((KNXComPort)p).ConnectionType = KNX.ConnectionTypes.IP;
                            break;
                        case CommunicationInterfaceTypes.KNXTinySerial:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new KNXComPort();
                            ((KNXComPort)p).ConnectionType = KNX.ConnectionTypes.TinySerial;
                            break;
                        case CommunicationInterfaceTypes.ModbusRTU:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new ModbusComPort();
                            ((ModbusComPort)p).ConnectionType = Modbus.ConnectionTypes.RTU;
                            break;
                        case CommunicationInterfaceTypes.ModbusIP:
                            p = new ModbusComPort();
                            ((ModbusComPort)p).ConnectionType = Modbus.ConnectionTypes.TCP;
                            break;
                        case CommunicationInterfaceTypes.DaliIP:
                            p = new DaliComPort();
                            ((DaliComPort)p).ConnectionType = Dali.ConnectionTypes.TCP;
                            break;
                        case CommunicationInterfaceTypes.DaliRS232:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new DaliComPort();
                            ((DaliComPort)p).ConnectionType = Dali.ConnectionTypes.RS232;
                            break;
                        case CommunicationInterfaceTypes.SmiRS485:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new SmiComPort();
                            break;
                        case CommunicationInterfaceTypes.PhoenixModbus:
                            p = new PhoenixModbusComPort();
                            ((PhoenixModbusComPort)p).ConnectionType = Modbus.ConnectionTypes.TCP;
                            break;
                        case CommunicationInterfaceTypes.PhoenixAxl:
                            // This port type is the only one here that receives the interface ID
                            // in its constructor.
                            p = new PhoenixAxlComPort(_ID);
                            break;
                        case CommunicationInterfaceTypes.OblerioModbus:
                            p = new OblerioModbusComPort();
                            ((OblerioModbusComPort)p).ConnectionType = Modbus.ConnectionTypes.TCP;
                            break;
                        case CommunicationInterfaceTypes.Oblerio:
                            p = new OblerioComPort();
                            ((OblerioComPort)p).ConnectionType = Modbus.ConnectionTypes.TCP;
                            break;
                        case CommunicationInterfaceTypes.OblerioSRC:
                            p = new SRCComPort();
							break;
                        case CommunicationInterfaceTypes.OblerioSRCExtension:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new OblerioSrcExtComPort();
                            ((OblerioSrcExtComPort)p).ConnectionType = Modbus.ConnectionTypes.RTU;
                            break;
                        case CommunicationInterfaceTypes.OblerioSRCDali:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new OblerioSrcDaliComPort();
                            break;
                        case CommunicationInterfaceTypes.EnoceanESP3:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new EnoceanComPort(EnOcean.ConnectionTypes.ESP3);
                            break;
                        case CommunicationInterfaceTypes.EnoceanEVC:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new EnoceanComPort(EnOcean.ConnectionTypes.EVC);
                            break;
                        case CommunicationInterfaceTypes.CustomBusEthernet:
                            p = new CustomComPort();
                            ((CustomComPort)p).ConnectionType = CustomProtocol.ConnectionTypes.Ethernet;
                            break;
                        case CommunicationInterfaceTypes.CustomBusSerial:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new CustomComPort();
                            ((CustomComPort)p).ConnectionType = CustomProtocol.ConnectionTypes.Serial;
                            break;
                        case CommunicationInterfaceTypes.Codesys:
                            p = new CodesysComPort();
							break;
                        case CommunicationInterfaceTypes.Snmp:
                            p = new SnmpComPort();
                            break;
                        case CommunicationInterfaceTypes.NayaxRS232:
                            p = new NayaxComPort();
                            break;
                        case CommunicationInterfaceTypes.OpcXml:
                            p = new OpcXmlComPort();
							break;
						case CommunicationInterfaceTypes.OpcUa:
                            p = new OpcUaComPort();
							break;
                        case CommunicationInterfaceTypes.BacnetIP:
                            p = new BacnetComPort();
                            ((BacnetComPort)p).ConnectionType = Bacnet.ConnectionTypes.IP;
                            break;
                        case CommunicationInterfaceTypes.DundH:
                            p = GetComPort(GetStringSetting(InterfaceSettingIndex.COM));
                            if (p != null)
                            {
                                break;
                            }
                            p = new DundHComPort();
                            break;
                        case CommunicationInterfaceTypes.Raspberry:
                            p = new RaspberryComPort();
							break;
						case CommunicationInterfaceTypes.OCPP:
							p = new OCPPComPort();
							break;
						case CommunicationInterfaceTypes.MQTT:
							p = new MQTTComPort();
							break;
						case CommunicationInterfaceTypes.MecMeter:
							p = new MecMeterComPort();
							break;
						default:
							break;
					}
                }
                else
                {
                    // Used for every type, including those that have no case in the switch above.
                    p = new SimulatorComPort();
                }

                // Also set on a NoComPort. AddPorts finds this interface's ports by comparing
                // ComPort.ConnectInfo.ID with ID, so this link is what connects ports to the
                // interface.
                p.ConnectInfo = this;
                return p;
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehlerhafte ComPort am Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the path exists, so the caller builds the real port, and a new
        /// NoComPort when it does not. The trace messages follow _nocomPortError, so each change of
        /// state is reported once.
        /// </summary>
        private IComPortMfc GetComPort(string value)
        {
            IComPortMfc ret = null;
            if (!System.IO.File.Exists(value))
            {
                ret = new NoComPort();
                if (!_nocomPortError)
                {
                    _nocomPortError = true;
                    MsgMfc.SendTraceMessage(_schema, "COM-Port " + value + " existiert nicht! " + ID.ToString() + " - " + Name);
                }
            }
            else if (_nocomPortError)
            {
                _nocomPortError = false;
                MsgMfc.SendTraceMessage(_schema, "COM-Port " + value + " existiert! " + ID.ToString() + " - " + Name);
            }
            return ret;
        }
    }
}
