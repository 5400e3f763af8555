/*
 * Wraps unrecognised raw bytes with a payload offset of 0 and reports UnknownMsg as its header
 * whatever byte 0 holds.
 */
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtUnknownMessage : MbtMessage
    {
        public MbtUnknownMessage(byte[] rawData) : base(0, rawData)
        {
        }

        public override MbtTelegramId MBusHeader => MbtTelegramId.UnknownMsg;
    }
}
