/*
 * Parses a smart-acknowledge confirm-learn event from a raw ESP3 packet into public fields. The
 * constructor passes the packet to the base class, ParseData copies fixed EventData offsets into
 * the fields, and EventCodeSupported accepts only SA_CONFIRM_LEARN. The fill and optional-data
 * methods do nothing.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class ConfirmLearnEventPacket : EventPacket
    {
        public byte PostMasterPrio;
        public byte ManufactorerIdHigh;
        public byte ManufactorerIdLow;
        public int Eep;
        public byte Rssi;
        public uint PostMasterId;
        public uint SmartAckClientId;
        public byte HopCount;

        public ConfirmLearnEventPacket(ESP3RawPacket rawPacket) :
            base(rawPacket)
        {
        }

        /// <summary>
        /// Expects at least 16 bytes of EventData, since the last byte read is at index 15.
        /// </summary>
        protected internal override void ParseData()
        {
            base.ParseData();

            PostMasterPrio = EventData[0];
            ManufactorerIdHigh = EventData[1];
            ManufactorerIdLow = EventData[2];
            // Packs bytes 3 to 5 big-endian into a 24-bit value, so 0x01, 0x02, 0x03 gives
            // 0x010203.
            Eep = (EventData[3] << 16) | (EventData[4] << 8) | (EventData[5] & 0xFF);
            Rssi = EventData[6];
            // Two four-byte ids sit at offsets 7 and 11, which leaves the hop count at 15.
            PostMasterId = ByteArray.GetUint(EventData, 7);
            SmartAckClientId = ByteArray.GetUint(EventData, 11);
            HopCount = EventData[15];
        }

        public override bool EventCodeSupported
        {
            get
            {
                return EventCode == EventCodes.SA_CONFIRM_LEARN;
            }
        }

        protected internal override void FillData()
        {
        }

        protected internal override void FillOptionalData()
        {
        }

        protected internal override void ParseOptionalData()
        {
        }
    }
}
