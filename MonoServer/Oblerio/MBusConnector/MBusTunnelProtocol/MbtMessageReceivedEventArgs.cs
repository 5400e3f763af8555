using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocol
{
    /// <summary>
    /// Carries one telegram received from the module.
    /// </summary>
    public class MbtMessageReceivedEventArgs : EventArgs
    {
        public MbtMessageReceivedEventArgs(MbtMessage message)
        {
            Message = message;
        }
        public MbtMessage Message { get; }
    }
}
