using Lorralor.Assemble.Model.Communication.Modbus;

namespace Lorralor.Assemble.Model.Communication.Consolinno
{
    /// <summary>
    /// The Consolinno I/O boards over Modbus TCP, all at unit address 1.
    /// </summary>
    public class ConsolinnoModbusTcpComPort : ConsolinnoModbusBase
    {
        public ConsolinnoModbusTcpComPort()
        {
            ConnectionType = ConnectionTypes.TCP;
            MODBUS_GENERAL_COM_ADDRESS = 1;
        }

        /// <summary>
        /// Each time the link opens, the boards' peripherals are switched on (coil 0) before the
        /// queued commands run.
        /// </summary>
        protected override void Start()
        {
            EnablePeripherals();
            base.Start();
        }
    }
}
