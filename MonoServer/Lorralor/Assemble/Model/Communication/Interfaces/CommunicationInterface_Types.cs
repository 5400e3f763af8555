/*
 * The Type setter is where choosing a type configures the interface. It sets ProzessAbbildLock for
 * three types and CheckAllOutputPortsAtOnce for two, rebuilds the normal and fast timed commands,
 * and gives an empty Name the display name from GetTypeName. Exceptions in the setter are
 * reported, not thrown. UseTestConnection only controls the slot redirection in GetStringSetting.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
	public partial class CommunicationInterface
	{
        public bool UseTestConnection
        {
            get { return _useTestConnection; }
            set { _useTestConnection = value; }
        }

        public CommunicationInterfaceTypes Type
        {
            get { return _type; }
            set
            {
                try
                {
                    _type = value;
                    // Only ever sets the lock flag to true; switching to a type outside these
                    // three keeps a flag that was set earlier.
                    if(_type == CommunicationInterfaceTypes.Beckhoff || _type == CommunicationInterfaceTypes.PhoenixModbus || Type == CommunicationInterfaceTypes.OblerioModbus)
                    {
                        SetInstanceIsLockedByProzessAbbild(true);
                    }
                    // Unlike the lock flag, this one is recomputed on every assignment, so
                    // changing the type can turn it off.
                    SetIsCheckedAllOutputsAtOnce(_type == CommunicationInterfaceTypes.Futus || _type == CommunicationInterfaceTypes.FutusModbus);
                    InitializeTimedCommands();
                    InitializeFastInputCommands();

                    // A name that is already set is kept. During DeSerialize the stored name is
                    // read after Type and replaces this default.
                    if (string.IsNullOrEmpty(Name))
                    {
                        Name = GetTypeName(_type);
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface" + this.ID + " - " + this.Name, ex);
                }
            }
        }

		/// <summary>
		/// Returns a display name for each type, used as the default Name. Types without a case
		/// give an empty string, so the Name stays empty and the next Type assignment tries again.
		/// </summary>
		public static string GetTypeName(CommunicationInterfaceTypes type)
		{
			switch (type)
			{
				case CommunicationInterfaceTypes.EapModbus:
					return "EapModbus";
				case CommunicationInterfaceTypes.EapModbusTcp:
					return "EapModbusTcp";
				case CommunicationInterfaceTypes.Futus:
					return "Futus";
                case CommunicationInterfaceTypes.FutusModbus:
                    return "FutusModbus";
                case CommunicationInterfaceTypes.Beckhoff:
					return "TwinCAT-ADS";
				case CommunicationInterfaceTypes.MBus:
					return "Oblerio-MBus";
                case CommunicationInterfaceTypes.KNXIP:
					return "KNX-IP";
				case CommunicationInterfaceTypes.KNXTinySerial:
					return "Szene-Commander";
				case CommunicationInterfaceTypes.ModbusRTU:
					return "Modbus-RTU";
				case CommunicationInterfaceTypes.ModbusIP:
					return "Modbus-TCP/IP";
				case CommunicationInterfaceTypes.DaliIP:
					return "DALI-IP";
				case CommunicationInterfaceTypes.DaliRS232:
					return "DALI-COM";
				case CommunicationInterfaceTypes.PhoenixModbus:
					return "Phoenix-Modbus-TCP/IP";
				case CommunicationInterfaceTypes.PhoenixAxl:
					return "Phoenix-AXL";
				case CommunicationInterfaceTypes.OblerioModbus:
					return "Oblerio-Modbus-TCP/IP";
				case CommunicationInterfaceTypes.Oblerio:
					return "Oblerio-TCP/IP";
				case CommunicationInterfaceTypes.OblerioSRCExtension:
					return "Oblerio-RTU-Extension";
				case CommunicationInterfaceTypes.OblerioSRC:
					return "Oblerio-Controller";
				case CommunicationInterfaceTypes.OblerioSRCDali:
					return "Oblerio-SRC-DALI/DMX";
				case CommunicationInterfaceTypes.EnoceanESP3:
					return "EnOcean-RS232";
				case CommunicationInterfaceTypes.EnoceanEVC:
					return "EnOcean-Funktor (USB/Ethernet)";
				case CommunicationInterfaceTypes.BacnetIP:
					return "BACnet-Server(-Simulator)";
				case CommunicationInterfaceTypes.Codesys:
					return "Codesys-Gateway";
				case CommunicationInterfaceTypes.Snmp:
					return "Snmp";
				case CommunicationInterfaceTypes.NayaxRS232:
					return "Nayax-RS232";
				case CommunicationInterfaceTypes.OpcXml:
					return "OPC/XML-DA";
				case CommunicationInterfaceTypes.OpcDa:
					return "OPC/DA";
				case CommunicationInterfaceTypes.OpcUa:
					return "OPC/UA";
				case CommunicationInterfaceTypes.DundH:
					return "D&H-RfKo";
				case CommunicationInterfaceTypes.Raspberry:
					return "Raspberry-GPIO";
				case CommunicationInterfaceTypes.CustomBusSerial:
					return "Custom-Serial";
				case CommunicationInterfaceTypes.CustomBusEthernet:
					return "Custom-ETH";
				case CommunicationInterfaceTypes.SmiRS485:
					return "Smi-RS485";
				case CommunicationInterfaceTypes.OCPP:
					return "OCPP-Client";
				case CommunicationInterfaceTypes.MQTT:
					return "MQTT";
				case CommunicationInterfaceTypes.MecMeter:
					return "MecMeter";
				case CommunicationInterfaceTypes.Consolinno:
					return "Consolinno-Modbus-TCP/IP";
				default:
					return string.Empty;
			}
		}
	}
}
