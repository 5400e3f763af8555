namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// A port whose values are Modbus registers: one config item per connector.
    /// </summary>
    public interface IModbusPortConfig
    {
        ModbusPortConfig ModbusConfig { get; }
    }
}
