/*
 * Picks, for each interface type, which setting slot holds the connection address (COM, IP or ID)
 * and reads or writes that slot. The lookup has a side effect: for many types it switches on
 * CheckAllOutputsOncePerMinute, so the minute limit on output checks in ExecuteInputsComplex only
 * applies after this lookup has run for the current type. Types with no mapping make the
 * connect-id accessors throw NotImplementedException.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
    public partial class CommunicationInterface
    {
        /// <summary>
        /// Reads through GetStringSetting, so the test-connection redirection and the "COM-" prefix
        /// apply. For example, ModbusRTU with a stored 2 returns "COM-2".
        /// </summary>
        public string GetConnectID()
        {
            int index = GetConnectionSettingIndex(this.Type);
            if (index < 0)
            {
                throw new NotImplementedException();
            }
            InterfaceSettingIndex sindex = (InterfaceSettingIndex)(byte)index;
            return GetStringSetting(sindex);
        }

        /// <summary>
        /// Stores the raw string without any prefix, so setting "2" on a COM type and reading it
        /// back gives "COM-2".
        /// </summary>
        public void SetConnectID(string id)
        {
            int index = GetConnectionSettingIndex(this.Type);
            if (index < 0)
            {
                throw new NotImplementedException();
            }
            InterfaceSettingIndex sindex = (InterfaceSettingIndex)(byte)index;
            AddOrUpdateSetting(sindex, id);
        }

        /// <summary>
        /// Returns the InterfaceSettingIndex as an int, or -1 when there is no mapping. The flag
        /// set in many cases is one-way: nothing shown clears it after the constructor, so the
        /// types that do not set it simply leave it as it was.
        /// </summary>
        public int GetConnectionSettingIndex(CommunicationInterfaceTypes type)
        {
            switch (type)
            {
                case CommunicationInterfaceTypes.Futus:
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.FutusModbus:
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.EapModbus:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.EapModbusTcp:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
				case CommunicationInterfaceTypes.Consolinno:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
				case CommunicationInterfaceTypes.Beckhoff:
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.Raspberry:
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.DundH:
                    return (int)InterfaceSettingIndex.COM;
				case CommunicationInterfaceTypes.MBus:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.KNXIP:
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.KNXTinySerial:
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.ModbusRTU:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.ModbusIP:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.DaliIP:
                    return (int)InterfaceSettingIndex.IP;
				case CommunicationInterfaceTypes.SmiRS485:
					return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.DaliRS232:
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.PhoenixAxl:
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.PhoenixModbus:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.OblerioModbus:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
				case CommunicationInterfaceTypes.Oblerio:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.OblerioSRC:
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.OblerioSRCExtension:
                    return (int)InterfaceSettingIndex.COM;
				case CommunicationInterfaceTypes.OblerioSRCDali:
					return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.NayaxRS232:
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.Snmp:
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.CustomBusEthernet:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.IP;
                case CommunicationInterfaceTypes.BacnetIP:
                case CommunicationInterfaceTypes.Codesys:
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.OpcXml:
                case CommunicationInterfaceTypes.OpcDa:
                case CommunicationInterfaceTypes.OpcUa:
				case CommunicationInterfaceTypes.OCPP:
				case CommunicationInterfaceTypes.MQTT:
                    SetCheckAllOutputsOncePerMinute(true);
					return (int)InterfaceSettingIndex.ID;
				case CommunicationInterfaceTypes.MecMeter:
                    SetCheckAllOutputsOncePerMinute(true);
					return (int)InterfaceSettingIndex.ID;
                case CommunicationInterfaceTypes.EnoceanESP3:
				case CommunicationInterfaceTypes.EnoceanEVC:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.COM;
                case CommunicationInterfaceTypes.CustomBusSerial:
                    SetCheckAllOutputsOncePerMinute(true);
                    return (int)InterfaceSettingIndex.COM;
                // Types not listed here, for example any enum value added later, get -1, and the
                // callers above turn that into NotImplementedException.
                default:
                    return -1;
            }
        }
    }
}
