/*
 * Two-byte statistics request: the telegram id, then Convert.ToByte(resetStatistics), which is 1
 * for true and 0 for false.
 */
using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtStatisticsRequest : MbtMessage
    {
        public MbtStatisticsRequest(bool resetStatistics = false) : base(0, new[] {(byte) MbtTelegramId.C2MStatisticsReq, Convert.ToByte(resetStatistics)})
        {
        }
    }
}
