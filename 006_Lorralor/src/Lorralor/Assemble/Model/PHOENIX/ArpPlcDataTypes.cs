namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// 数据类型
    /// </summary>
    public enum ArpPlcDataTypes
    {
        /// <summary>
        /// 1 bit
        /// </summary>
        BOOL = 0,
        /// <summary>
        /// Values after BOOL number upward from 0 in the order listed, so inserting or reordering
        /// members changes their codes.
        /// </summary>
        SINT,
        INT,
        DINT,
        LINT,
        USINT,
        UINT,
        UDINT,
        ULINT,
        REAL,
        TIME,
        LTIME,
        LDATE,
        LTOD,
        LDT,
        BYTE,
        WORD,
        DWORD,
        LWORD
    }

    

}
