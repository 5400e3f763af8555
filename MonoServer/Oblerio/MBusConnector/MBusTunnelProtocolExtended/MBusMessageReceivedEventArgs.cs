/*
 * Event data carrying one M-Bus message, set once at construction and read-only through Message.
 */
using System;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended
{
    public class MBusMessageReceivedEventArgs : EventArgs
    {
        public MBusMessageReceivedEventArgs(MBusMessage message)
        {
            Message = message;
        }
        public MBusMessage Message { get; }
    }
}
