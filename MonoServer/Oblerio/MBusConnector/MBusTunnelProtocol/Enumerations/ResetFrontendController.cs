/*
 * Bit flag 0x04 requesting a reset of the frontend controller.
 */
using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    [Flags]
    enum ResetFrontendController : byte
    {
        Reset = 0x04
    }
}
