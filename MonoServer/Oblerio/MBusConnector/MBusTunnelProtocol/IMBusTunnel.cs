using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocol
{
    /// <summary>
    /// Interface for a OBLERIO M-Bus tunnel according to the
    /// <see href="https://www.oblerio.com/attachment/883373/7404832_MBT-Binary-Protocol-EN.pdf">
    /// "OBLERIO IO-TECHNOLOGY M-Bus Tunnel Binary Protocol"
    /// </see>
    ///  
    /// </summary>
    public interface IMBusTunnel
    {
        /// <summary>
        /// Raised when the underlying connection drops.
        /// </summary>
        event EventHandler<EventArgs> OnDisconnect;

        event EventHandler<MbtMessageReceivedEventArgs> OnMbtMessageReceived;

        /// <summary>
        /// The flag says whether the transport under the tunnel is closed as well.
        /// </summary>
        void CloseMBusTunnnel(bool closeUnderlyingConnection);

        void InitMBusTunnel();

        /// <summary>
        /// Sends a telegram and waits up to the timeout for a reply of type T.
        /// </summary>
        T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout) where T : MbtMessage;

        T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout, out long elapsedMilliseconds) where T : MbtMessage;


        /// <summary>
        /// Sends without waiting for a reply.
        /// </summary>
        void SendMbtMessageAsync(MbtMessage mBusMessage);

        T WaitForMbtMessage<T>(int timeout) where T : MbtMessage;
        bool IsAutoReconnectEnabled { get; set; }
        bool IsTunnelEstablished { get; }
    }
}
