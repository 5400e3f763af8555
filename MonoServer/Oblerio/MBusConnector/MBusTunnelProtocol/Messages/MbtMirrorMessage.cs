/*
 * Mirror telegram. The outgoing form puts C2MMirrorTunnelMsg before the given test bytes, the
 * received form wraps raw bytes, and in both the payload starts at byte 1.
 */
using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtMirrorMessage : MbtMessage
    {
        private MbtMirrorMessage(byte[] rawData) : base(1, rawData)
        {
        }

        /// <summary>
        /// The bool parameter only separates this overload from the raw-data constructor, which
        /// takes the byte array alone; its value is not read.
        /// </summary>
        private MbtMirrorMessage(byte[] bTestData, bool foo) : base(1, bTestData.Length + 1)
        {
            RawMessage[0] = (byte)MbtTelegramId.C2MMirrorTunnelMsg;
            Array.Copy(bTestData, 0, RawMessage, 1, bTestData.Length);
        }

        public static MbtMirrorMessage CreateFromPayload(byte[] payload)
        {
            return new MbtMirrorMessage(payload, true);
        }

        internal static MbtMirrorMessage CreateFromRaw(byte[] rawData)
        {
            return new MbtMirrorMessage(rawData);
        }
    }
}
