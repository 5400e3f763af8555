/*
 * One-byte identifiers written to and read from byte 0 of each tunnel message. MbtUnknownMessage
 * always reports UnknownMsg, 0xFF, whatever its bytes hold.
 */
namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    public enum MbtTelegramId : byte
    {
        C2MInit = 0x01,
        C2MStatusReq = 0x02,
        C2MMbusMsg = 0x04,
        M2CStatusRsp = 0x03,
        M2CMbusMsg = 0x05,
        C2MMirrorTunnelMsg = 0x99,
        M2CMirrorTunnelMsg = 0x9A,
        C2MStatisticsReq = 0x9B,
        M2CStatisticsRsp = 0x9C,
        UnknownMsg = 0xFF
    };
}
