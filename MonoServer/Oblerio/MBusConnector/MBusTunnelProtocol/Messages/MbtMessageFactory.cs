/*
 * Builds the typed tunnel message for a received byte array, choosing its class by the first byte
 * read as a telegram id. Status responses, incoming M-Bus fragments, mirror messages of either
 * direction and statistics responses get their own classes; the statistics request and every other
 * id fall back to MbtUnknownMessage.
 */
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    internal class MbtMessageFactory
    {
        internal MbtMessage CreateMbtResponse(byte[] rawBytes)
        {
            MbtTelegramId TelegramId;
            try
            {
                // An empty array makes rawBytes[0] throw IndexOutOfRangeException, which this
                // catch does not handle.
                TelegramId = (MbtTelegramId)System.Convert.ToInt32(rawBytes[0]);
            }
            catch (System.InvalidCastException)
            {
                TelegramId = MbtTelegramId.UnknownMsg;
            }

            switch (TelegramId)
            {
                case MbtTelegramId.M2CStatusRsp:
                    return new MbtStatusResponse(rawBytes);

                case MbtTelegramId.M2CMbusMsg:
                    return new MbtIncomingMBusFragment(rawBytes);

                case MbtTelegramId.C2MMirrorTunnelMsg:
                case MbtTelegramId.M2CMirrorTunnelMsg:
                    return MbtMirrorMessage.CreateFromRaw(rawBytes);

                case MbtTelegramId.M2CStatisticsRsp:
                    return new MbtStatisticsResponse(rawBytes);
                case MbtTelegramId.C2MStatisticsReq:
                default:
                    return new MbtUnknownMessage(rawBytes);
            }
        }
    }
}
