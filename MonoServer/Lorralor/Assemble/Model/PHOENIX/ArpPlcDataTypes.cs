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
        LWORD,
        /// <summary>
        /// Bit string of up to 400 bits, the process data of a serial module; its length is given
        /// in bytes by the context's data count.
        /// </summary>
        AnyBitString400,

        // The names the runtime module uses for the same types.
        Bool = BOOL,
        Bit = BOOL,
        Int16 = INT,
        UInt16 = UINT,
        UInt64 = ULINT,
        Word = WORD,
        AnyBitString8 = BYTE,
        BitString = DWORD
    }

    

}
