/*
 * Single-byte status request holding only the C2MStatusReq id, which with offset 0 is also its
 * payload.
 */
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtStatusRequest : MbtMessage
    {
        public MbtStatusRequest() : base(0, new [] {(byte) MbtTelegramId.C2MStatusReq})
        {
        }
        
    }
}
