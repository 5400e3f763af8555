/*
 * Decodes a statistics response whose payload, after the id byte, holds ten big-endian 16-bit
 * counters and two 32-bit ones, 28 bytes in all. Each property re-reads Payload, which copies the
 * array on every call. A payload shorter than the offset a property reads makes it throw
 * IndexOutOfRangeException.
 */
using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtStatisticsResponse : MbtMessage
    {
        internal MbtStatisticsResponse(byte[] rawData) : base(1, rawData)
        {
        }

        /// <summary>
        /// High byte first; for example, payload bytes 0x01 and 0x2C give 300.
        /// </summary>
        public UInt16 FecInterfaceTimeouts => (UInt16)((Payload[26] << 8) | Payload[27]);

        public UInt16 FullyReceivedMbusFrames => (UInt16)((Payload[2] << 8) | Payload[3]);

        public UInt16 InternalTerminalTemperatureExceeded => (UInt16)((Payload[24] << 8) | Payload[25]);

        public UInt16 MbusCollisions => (UInt16)((Payload[18] << 8) | Payload[19]);

        public UInt16 MbusOverloads => (UInt16)((Payload[20] << 8) | Payload[21]);

        public UInt16 MbusParityErrors => (UInt16)((Payload[16] << 8) | Payload[17]);

        public UInt16 MbusResponseTimeouts => (UInt16)((Payload[14] << 8) | Payload[15]);

        public UInt16 MbusShortCircuits => (UInt16)((Payload[22] << 8) | Payload[23]);

        /// <summary>
        /// Four bytes shifted into one value; for example, 00 01 02 03 at offsets 6–9 give
        /// 0x00010203 = 66051.
        /// </summary>
        public UInt32 OverallReceivedBytes
            => ((UInt32)Payload[6] << 24) | ((UInt32)Payload[7] << 16) | ((UInt32)Payload[8] << 8) | Payload[9];

        public  UInt32 ReceivedBytesBelongToFullyReceivedMbusFrames
            => ((UInt32)Payload[10] << 24) | ((UInt32)Payload[11] << 16) | ((UInt32)Payload[12] << 8) | Payload[13];

        public UInt16 RejectedMbusSendrequests => (UInt16)((Payload[4] << 8) | Payload[5]);

        public UInt16 SentMbusFrames => (UInt16)((Payload[0] << 8) | Payload[1]);
    }
}
