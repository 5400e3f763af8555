namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// How the registers of an item form its value: Register is one 16-bit word, Integer and
    /// Float take two words, Integer64 and Float64 four, Byte the low byte of one word.
    /// </summary>
    public enum DataTypes : byte
    {
        Register = 0,
        Integer = 1,
        Float = 2,
        Integer64 = 3,
        Float64 = 4,
        Byte = 5,
    }
}
