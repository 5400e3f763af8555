namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Value types of MQTT I/O items; stored as one byte in the port configuration.
    /// </summary>
    public enum MQTTIODataTypes : byte
    {
        Type_String,
        Type_Boolean,
        Type_Byte,
        Type_SByte,
        Type_Short,
        Type_UShort,
        Type_Int,
        Type_UInt,
        Type_Long,
        Type_ULong,
        Type_Float,
        Type_Double,
        Type_Decimal,
        Type_TagList,
        Type_Subscription,
        Type_Rest,
        Type_Reltimetable,
        Type_ReltimetableW3
    }

    /// <summary>
    /// Name and type of an MQTT I/O item as configured.
    /// </summary>
    public interface IMQTTIOItemSpec
    {
        string ItemName { get; }
        MQTTIODataTypes ItemType { get; }
    }

    /// <summary>
    /// An MQTT I/O item whose value is exchanged as JSON text.
    /// </summary>
    public interface IMQTTIOItem
    {
        string ItemName { get; }
        string GetValue();
        void SetValue(string value);
    }
}
