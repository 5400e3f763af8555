/*
 * Builds the timed commands that the polling threads run, chosen by _type; the Type setter calls
 * both methods each time the type changes. Each normal command uses either ExecuteInputsComplex
 * (inputs, output checks and the LED) or ExecuteInputsSimple (inputs only), with a 1000 ms delay
 * and repeat, except MBus, which runs once a minute. A fast command exists only for the types
 * listed in InitializeFastInputCommands. For a type without a case, the earlier command object is
 * kept, and a null fast command means Start creates no fast thread.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
    public partial class CommunicationInterface
    {
        private void InitializeTimedCommands()
        {
			// Types missing from this switch, OpcDa for example, leave _inputCommand unchanged, so
			// on a fresh instance Start creates no normal polling thread.
			switch (_type)
			{
				case CommunicationInterfaceTypes.Futus:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.Beckhoff:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.KNXIP:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.KNXTinySerial:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.EnoceanESP3:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.DundH:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.Raspberry:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OblerioModbus:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OpcXml:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OpcDa:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OpcUa:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.Oblerio:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.EnoceanEVC:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OblerioSRC:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.OblerioSRCExtension:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.PhoenixModbus:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.PhoenixAxl:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.EapModbus:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.EapModbusTcp:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.Consolinno:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.FutusModbus:
					InitializeInputCommands_Complex();
					break;
				case CommunicationInterfaceTypes.ModbusRTU:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.ModbusIP:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.BacnetIP:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.CustomBusSerial:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.Codesys:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.DaliIP:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.DaliRS232:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.Snmp:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.CustomBusEthernet:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.OblerioSRCDali:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.SmiRS485:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.NayaxRS232:
					InitializeInputCommands_Simple();
					break;
				case CommunicationInterfaceTypes.MBus:
					// The first poll comes 60 s after Start and then one per minute. At that pace
					// the 61-call "still polling" log in ExecuteInputsSimple appears about once an
					// hour.
					_inputCommand = new TimedCommandItem(60000, 60000, ExecuteInputsSimple, null);
					_inputCommand.DelayMS = 60000;
					_inputCommand.RepeatMS = 60000;
					break;
				case CommunicationInterfaceTypes.OCPP:
					InitializeInputCommands_Simple();
					break;
                case CommunicationInterfaceTypes.MQTT:
					InitializeInputCommands_Simple();
					break;
                case CommunicationInterfaceTypes.MecMeter:
					InitializeInputCommands_Simple();
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// With a 1000 ms delay and repeat, the first cycle starts about a second after Start, plus
        /// the second-alignment sleep in StartInputCommandThread.
        /// </summary>
        private void InitializeInputCommands_Complex()
        {
			_inputCommand = new TimedCommandItem(1000, 1000, ExecuteInputsComplex, null);
			_inputCommand.DelayMS = 1000;
			_inputCommand.RepeatMS = 1000;
		}

        private void InitializeInputCommands_Simple()
        {
            _inputCommand = new TimedCommandItem(1000, 1000, ExecuteInputsSimple, null);
            _inputCommand.DelayMS = 1000;
            _inputCommand.RepeatMS = 1000;
        }

        /// <summary>
        /// Gives the fast thread a command only for the listed types. Because of the default case,
        /// switching to another type leaves any earlier fast command in place.
        /// </summary>
        private void InitializeFastInputCommands()
        {
			switch (_type)
			{
				case CommunicationInterfaceTypes.Futus:
					// 50 ms means about 20 fast polls per second; the fast loop sleeps this full
					// time after each cycle, so the real rate is lower when a cycle takes time.
					_fastInputCommand = new TimedCommandItem(50, 50, ExecuteInputsFast, null);
					_fastInputCommand.DelayMS = 50;
					_fastInputCommand.RepeatMS = 50;
					break;
				case CommunicationInterfaceTypes.Beckhoff:
				case CommunicationInterfaceTypes.ModbusRTU:
				case CommunicationInterfaceTypes.ModbusIP:
				case CommunicationInterfaceTypes.OblerioModbus:
				case CommunicationInterfaceTypes.Oblerio:
				case CommunicationInterfaceTypes.OblerioSRC:
				case CommunicationInterfaceTypes.OblerioSRCExtension:
				case CommunicationInterfaceTypes.PhoenixModbus:
				case CommunicationInterfaceTypes.PhoenixAxl:
				case CommunicationInterfaceTypes.EapModbus:
				case CommunicationInterfaceTypes.EapModbusTcp:
                case CommunicationInterfaceTypes.Consolinno:
                case CommunicationInterfaceTypes.FutusModbus:
					_fastInputCommand = new TimedCommandItem(25, 25, ExecuteInputsFast, null);
                    // On a Oblerio controller the fast poll slows from 25 ms (about 40 per second) to
                    // 75 ms (about 13 per second).
                    if (GlobalsMfc.OblerioController)
                    {
                        _fastInputCommand.DelayMS = 75;
                        _fastInputCommand.RepeatMS = 75;
                    }
                    else
                    {
                        _fastInputCommand.DelayMS = 25;
                        _fastInputCommand.RepeatMS = 25;
                    }
					
					break;
				default:
					break;
			}
		}
    }
}
