namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Order of the value's words and bytes on the wire. Low_Reg: the low word comes first,
    /// High_Reg: the high word comes first. High_Byte: each word is sent high byte first,
    /// Low_Byte: low byte first. Oblerio devices use the Low_Reg_Low_Byte layout.
    /// </summary>
    public enum ByteOrders : byte
    {
        Low_Reg_High_Byte = 0,
        Low_Reg_Low_Byte = 1,
        High_Reg_High_Byte = 2,
        High_Reg_Low_Byte = 3,
        Oblerio = 4,
    }
}
