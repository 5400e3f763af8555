using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Futus
{
    /// <summary>
    /// Modbus driver of the Futus devices, reached over Modbus RTU.
    /// </summary>
    public class FutusModbusComPort : ModbusComPort
    {
        public FutusModbusComPort()
        {
            ConnectionType = ConnectionTypes.RTU;
        }
    }
}
