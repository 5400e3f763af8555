/*
 * Decodes the one byte simple header: bit 7 clear, the low seven bits give a payload length of 0
 * to 127, and the protocol id is always 0. Parse copies exactly that many bytes after the header
 * and ignores anything later in the list. MbxMessage reads these static values to choose between
 * the simple and the extended header when sending.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class ReceiverSimpleMessage : ReceiverMessageBase
    {
        public static int ID_MASK_LEN_SIMPLE_MSG = 0b0111_1111;
        public static int ID_SIMPLE_PROTOCOL = 0b0000_0000;
        public static int LEN_SIMPLE_MSG_HEADER_BYTES = 1;

        public override int GetMessagePayloadLength(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < LEN_SIMPLE_MSG_HEADER_BYTES)
            {
                return 0;
            }
            return ID_MASK_LEN_SIMPLE_MSG & lstMbxMessageBytes[0];
        }

        public override bool Parse(List<byte> lstMbxMessageBytes)
        {
            if (!TryParseDataToMessage(lstMbxMessageBytes))
            {
                return false;
            }
            int iLen = GetMessagePayloadLength(lstMbxMessageBytes) + LEN_SIMPLE_MSG_HEADER_BYTES;
            m_uiProtokollID = (uint)ID_SIMPLE_PROTOCOL;
            for (int i = LEN_SIMPLE_MSG_HEADER_BYTES; i < iLen; i++)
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

            if (lstMbxMessageBytes[0] >> 7 != 0)
            {
                return false;
            }

            // Example: header 0x05 needs at least six bytes in the list.
            return (GetMessagePayloadLength(lstMbxMessageBytes) + LEN_SIMPLE_MSG_HEADER_BYTES <= lstMbxMessageBytes.Count);
        }
    }
}
