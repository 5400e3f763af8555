/*
 * Decodes a mailbox message that has the three byte extended header: bit 7 of the first byte marks
 * it, the low five bits of that byte and all of the second byte form a 13 bit payload length, and
 * the third byte is the protocol id. Parse first runs TryParseDataToMessage, so it copies the
 * payload only once the header and every payload byte are in the list; bytes after the message are
 * left in place.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class ReceiverExtendedMessage : ReceiverMessageBase
    {
        private const int ID_EXTENDEDHEADER = 0b1000_0000;
        private const int ID_MASK_LEN_EXTENDED_MSG = 0b0111_1111;
        private const int LEN_EXTENDED_MSG_HEADER_BYTES = 3;
        private const int MASK_EXTENDED_MSG_LEN_HI_BYTES = 0b0001_1111;
        public override int GetMessagePayloadLength(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < LEN_EXTENDED_MSG_HEADER_BYTES)
            {
                return 0;
            }
            int iLenHigh = lstMbxMessageBytes[0] & MASK_EXTENDED_MSG_LEN_HI_BYTES;
            int iLenLow = lstMbxMessageBytes[1];
            // Example: header bytes 0x81 0x02 give (1 << 8) + 2 = 258 payload bytes, so the whole
            // message needs 261 bytes in the list.
            return (iLenHigh << 8) + iLenLow;
        }
        public override bool Parse(List<byte> lstMbxMessageBytes)
        {
            if (!TryParseDataToMessage(lstMbxMessageBytes))
            {
                return false;
            }
            int iLen = GetMessagePayloadLength(lstMbxMessageBytes) + LEN_EXTENDED_MSG_HEADER_BYTES;
            m_uiProtokollID = lstMbxMessageBytes[2];
            for (int i = LEN_EXTENDED_MSG_HEADER_BYTES; i < iLen; i++)
            {
                Enqueue(lstMbxMessageBytes[i]);
            }
            return true;
        }
        public override bool TryParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < 1)
            {
                return false;
            }
            if ((lstMbxMessageBytes[0] & ID_EXTENDEDHEADER) == 0)
            {
                return false;
            }
            if (lstMbxMessageBytes.Count < LEN_EXTENDED_MSG_HEADER_BYTES)
            {
                return false;
            }
            int iLen = GetMessagePayloadLength(lstMbxMessageBytes) + LEN_EXTENDED_MSG_HEADER_BYTES;
            return (lstMbxMessageBytes.Count >= iLen);
        }
    }
}
