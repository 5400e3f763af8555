/*
 * Outgoing M-Bus fragment whose control byte, byte 1, packs four fields. Bits 0–1 hold the baud
 * rate, bit 2 the more-fragments flag, bits 3–4 the maximum inter-frame gap and bits 5–7 the
 * response timeout. Each setter clears only its own field's bits and then ORs in the new value, so
 * the other fields survive.
 */
namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    using Enumerations;

    public class MbtOutgoingMBusFragment : MbtMBusFragment
    {
        public MbtOutgoingMBusFragment(byte[] rawData) : base(rawData)
        {
        }

        public MbtOutgoingMBusFragment(MbtMBusBoudRate boudRate, byte[] payload, bool messageComplete)
            : base(boudRate, payload, messageComplete)
        {
        }

        public MbtMBusBoudRate BoudRate => (MbtMBusBoudRate)(byte)(RawMessage[1] & 0x3);

        public enum MaximumInterFrameGap : byte
        {
            BitTimes22 = 0x00,
            BitTimes44 = 0x08,
            BitTimes66 = 0x10,
            BitTimes88 = 0x18
        }

        public MaximumInterFrameGap MaximumInterFrameGapValue
        {
            get => (MaximumInterFrameGap)(byte)(RawMessage[1] & 0x18);
            set
            {
                // 0xE7 clears bits 3 and 4; for example, 0x1E becomes 0x06, and BitTimes44 then
                // makes it 0x0E.
                RawMessage[1] = (byte)(RawMessage[1] & 0xE7);
                RawMessage[1] |= (byte)value;
            }
        }

        public enum MbusResponseTimeout : byte
        {
            Ms50 = 0x00,
            Ms100 = 0x20,
            Ms200 = 0x40,
            Ms500 = 0x60,
            Ms1000 = 0x80,
            Ms2000 = 0xA0,
            Ms4000 = 0xC0
        }

        public MbusResponseTimeout MbusResponseTimeoutValue
        {
            get => (MbusResponseTimeout)(byte)(RawMessage[1] & 0xE0);
            set
            {
                // 0x1F keeps bits 0 to 4; for example, 0x0E stays 0x0E, and Ms500 then makes it
                // 0x6E.
                RawMessage[1] = (byte)(RawMessage[1] & 0x1F);
                RawMessage[1] |= (byte)value;
            }
        }
    }
}
