using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Modbus driver of the Oblerio devices, reached over Modbus TCP.
    /// </summary>
    public class OblerioModbusComPort : ModbusComPort
    {
        public OblerioModbusComPort()
        {
            ConnectionType = ConnectionTypes.TCP;
        }
    }
}
