/*
 * Two transport choices, RS-232 or TCP/IP, implicitly numbered 0 and 1.
 */
namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    public enum ConnectionType
    {
        Rs232,
        Tcpip
    }
}
