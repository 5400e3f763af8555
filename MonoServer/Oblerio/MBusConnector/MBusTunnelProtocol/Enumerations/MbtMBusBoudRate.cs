/*
 * Baud rate codes for the low two bits of the fragment control byte; Default ORs both set bits
 * into 3.
 */
using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    [Flags]
    public enum MbtMBusBoudRate : byte
    {
        Bd300 = 0x00,
        Bd2400 = 0x01,
        Bd9600 = 0x02,
        Default = Bd2400 | Bd9600
    }
}
