using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Eap
{
    /// <summary>
    /// Modbus driver of the Eap devices, reached over Modbus RTU.
    /// </summary>
    public class EapModbusComPort : ModbusComPort
    {
        public EapModbusComPort()
        {
            ConnectionType = ConnectionTypes.RTU;
        }
    }
}
