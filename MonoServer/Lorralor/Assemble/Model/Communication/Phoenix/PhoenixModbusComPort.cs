using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    /// <summary>
    /// Modbus driver of the Phoenix devices, reached over Modbus TCP.
    /// </summary>
    public class PhoenixModbusComPort : ModbusComPort
    {
        public PhoenixModbusComPort()
        {
            ConnectionType = ConnectionTypes.TCP;
        }
    }
}
