namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Modbus write function; the value is the function code sent on the wire. None means the
    /// item is not written.
    /// </summary>
    public enum WriteFunctions : byte
    {
        None = 0,
        F5_Write_Coil = 5,
        F6_Write_Single_Register = 6,
        F15_Force_Multiple_Coils = 15,
        F16_Write_Multiple_Registers = 16,
    }
}
