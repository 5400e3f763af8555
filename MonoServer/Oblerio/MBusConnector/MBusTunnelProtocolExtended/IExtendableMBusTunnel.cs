/*
 * Declares a wrapper around an IMBusTunnel that exchanges MBusMessage objects, either
 * synchronously within a timeout, asynchronously, or by waiting, and raises OnMBusMessageReceived.
 */
using System;

using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended
{
    /// <summary>
    /// Because T is covariant, a wrapper over a derived tunnel type can be used where one over
    /// IMBusTunnel is expected.
    /// </summary>
    public interface IExtendableMBusTunnel<out T> where T : IMBusTunnel
    {
        event EventHandler<MBusMessageReceivedEventArgs> OnMBusMessageReceived;

        void MBusTunnel_OnMbtMessageReceived(object sender, MbtMessageReceivedEventArgs e);

        MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout);
        MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout, out long elapsedMilliseconds);
        void SendMBusMessageAsync(MBusMessage mBusMessage);
        MBusMessage WaitForMBusMessage(int timeout);

        T MBusTunnel { get; }
    }
}
