/*
 * Picks the decoder for received mailbox bytes by trying the simple header first and the extended
 * header second. The two cannot both match, since the simple one needs bit 7 of the first byte
 * clear and the extended one needs it set. ParseDataToMessage returns null while neither holds a
 * complete message, and TryParseDataToMessage only reports whether parsing would succeed.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class ReceiverMessageFactory
    {
        public static ReceiverMessageBase ParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            ReceiverSimpleMessage simpleMessage = new ReceiverSimpleMessage();
            ReceiverExtendedMessage extendedMessage = new ReceiverExtendedMessage();

            if (simpleMessage.Parse(lstMbxMessageBytes))
            {
                return simpleMessage;
            }
            else if (extendedMessage.Parse(lstMbxMessageBytes))
            {
                return extendedMessage;
            }
            return null;
        }

        public static bool TryParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            ReceiverSimpleMessage simpleMessage = new ReceiverSimpleMessage();
            ReceiverExtendedMessage extendedMessage = new ReceiverExtendedMessage();

            return simpleMessage.TryParseDataToMessage(lstMbxMessageBytes) || extendedMessage.TryParseDataToMessage(lstMbxMessageBytes);
        }
    }
}
