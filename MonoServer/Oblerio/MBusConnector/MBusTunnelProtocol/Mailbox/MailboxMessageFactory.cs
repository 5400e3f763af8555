/*
 * Wraps a tunnel message's raw bytes as a mailbox message with protocol id 0 and priority 1, so
 * payloads up to 127 bytes get the simple header.
 */
using MBX_2_0;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox
{
    internal class MailboxMessageFactory
    {
        internal MbxMessage CreateMessage(MbtMessage mBusMessage)
        {
            MbxMessage MailBoxMessage = new MbxMessage(0, 1);
            MailBoxMessage.Enqueue(mBusMessage.RawMessage);
            return MailBoxMessage;
        }
    }
}
