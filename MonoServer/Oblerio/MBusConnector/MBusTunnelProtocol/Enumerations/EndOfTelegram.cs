/*
 * Bit flag 0x04 marking the end of a telegram.
 */
using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    [Flags]
    enum EndOfTelegram : byte
    {
        End = 0x04
    }
}
