namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Modbus read function; the value is the function code sent on the wire. None means the item
    /// is not read.
    /// </summary>
    public enum ReadFunctions : byte
    {
        None = 0,
        F1_Read_Coil = 1,
        F2_Read_Input = 2,
        F3_Read_Holding_Registers = 3,
        F4_Read_Input_Registers = 4,
    }
}
