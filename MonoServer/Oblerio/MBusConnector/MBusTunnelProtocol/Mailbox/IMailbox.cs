/*
 * Declares a mailbox that is initialised with receive and transmit configurations, sends messages,
 * reports events through OnMailboxEvent, and can be closed.
 */
using System;

using MBX_2_0;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox
{
    public interface IMailbox
    {
        event EventHandler<MailboxEventArgs> OnMailboxEvent;

        void CloseMailbox(bool shutDownUnderlyingConnection = false);
        bool InitMailbox(MbxConfig rxConfig, MbxConfig txConfig);
        bool SendData(MbxMessage dataToSend);

        bool IsMailboxRunning { get; }
        UInt64 Position { get; }
    }
}
