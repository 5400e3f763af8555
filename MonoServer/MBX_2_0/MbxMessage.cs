using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// Callback raised for each fragment together with its direction.
    /// </summary>
    internal delegate void DLGFragment_EVT(MbxEnumerations.enmDirection Direction,Fragment Fragment);

    /// <summary>
    /// One mailbox message: protocol id, priority and payload. Protocol id 0 with at most 127
    /// payload bytes goes with the one byte simple header (the length), anything else with the
    /// three byte extended header (0x80 | length bits 8-12, length bits 0-7, protocol id).
    /// </summary>
    public class MbxMessage
    {
        #region private fields
        /// <summary>
        /// Bytes of a window ahead of the fragment data: the handshake byte.
        /// </summary>
        public const uint FRAGMENT_HEADER_BYTES = 1;
        private const int MAX_EXTENDED_PAYLOAD = 0x1FFF;

        protected uint m_uiProtokollID;
        protected uint m_uiPriority;
        private List<byte> m_lstPayload = new List<byte>();
        private List<Fragment> m_lstFragments = new List<Fragment>();
        #endregion

        internal MbxMessage() { }

        public MbxMessage(uint uiProtokollID, uint uiPriority)
        {
            m_uiProtokollID = uiProtokollID;
            m_uiPriority = uiPriority;
        }

        public void Enqueue(byte byData)
        {
            m_lstPayload.Add(byData);
        }

        public void Enqueue(byte[] arrData)
        {
            m_lstPayload.AddRange(arrData);
        }

        /// <summary>
        /// Header and payload as they go over the mailbox; null when the payload exceeds the 13 bit
        /// length of the extended header.
        /// </summary>
        public List<byte> GetMessageBytes()
        {
            int iLen = m_lstPayload.Count;
            if (iLen > MAX_EXTENDED_PAYLOAD)
            {
                return null;
            }
            List<byte> lstBytes = new List<byte>();
            if (IsExtended)
            {
                lstBytes.Add((byte)(0x80 | (iLen >> 8)));
                lstBytes.Add((byte)iLen);
                lstBytes.Add((byte)m_uiProtokollID);
            }
            else
            {
                lstBytes.Add((byte)iLen);
            }
            lstBytes.AddRange(m_lstPayload);
            return lstBytes;
        }

        #region public accessors
        private bool IsExtended => m_uiProtokollID != ReceiverSimpleMessage.ID_SIMPLE_PROTOCOL || m_lstPayload.Count > ReceiverSimpleMessage.ID_MASK_LEN_SIMPLE_MSG;

        /// <summary>
        /// Header and payload bytes of the message.
        /// </summary>
        public uint MessageLength => (uint)(m_lstPayload.Count + (IsExtended ? 3 : ReceiverSimpleMessage.LEN_SIMPLE_MSG_HEADER_BYTES));

        public uint Priority => m_uiPriority;

        /// <summary>
        /// Fragments of this message not yet confirmed by the receiver.
        /// </summary>
        internal List<Fragment> Fragments => m_lstFragments;
        #endregion
    }
}
