/*
 * Common contract of the simple and extended header decoders, which parse received bytes into the
 * inherited message fields; the priority is set afterwards through SetPriorityID.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal abstract class ReceiverMessageBase : MbxMessage
    {
        public abstract int GetMessagePayloadLength(List<byte> lstMbxMessageBytes);
        public abstract bool Parse(List<byte> lstMbxMessageBytes);

        public void SetPriorityID(uint uiPriority)
        {
            m_uiPriority = uiPriority;
        }

        public abstract bool TryParseDataToMessage(List<byte> lstMbxMessageBytes);
    }
}
