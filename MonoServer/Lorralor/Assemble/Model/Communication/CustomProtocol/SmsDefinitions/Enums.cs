/*
 * Enumerations for filtering SMS message lists and for building the address-type byte.
 * NumberingPlan fills the low nibble and TypeOfAddress bits 4–6, so one value of each can be OR-ed
 * into a single octet.
 */
namespace Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions
{
    internal enum ListType
    {
        ReceivedUnread = 0,
        ReceivedRead = 1,
        StoredUnsent = 2,
        StoredSent = 3,
        All = 4,
    }

    internal enum NumberingPlan
    {
        Unknown = 0x0,
        ISDNOrPhone = 0x1,
        Data = 0x3,
        Telex = 0x4,
        National = 0x8,
        Private = 0x9,
        ERMES = 0xa,
        Reserved = 0xf
    };

    internal enum TypeOfAddress
    {
        Unknown = 0x0,
        International = 0x10,
        National = 0x20,
        NetworkSpecific = 0x30,
        Subscriber = 0x40,
        Alphanumeric = 0x50,
        Abbreviated = 0x60,
        Reserved = 0x70
    };
}
