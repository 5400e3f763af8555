using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Eap
{
    /// <summary>
    /// Modbus driver of the Eap devices, reached over Modbus TCP.
    /// </summary>
    public class EapModbusTcpComPort : ModbusComPort
    {
        public EapModbusTcpComPort()
        {
            ConnectionType = ConnectionTypes.TCP;
        }
    }
}
