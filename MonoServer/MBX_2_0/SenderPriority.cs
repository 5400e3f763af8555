/*
 * Splits outgoing messages of one priority into fixed-size fragments, deals them over the mux
 * channels, and reports a message once its fragments are all gone. EnqueMessage serialises the
 * message with its header and places fragments on successive channels starting at the current one,
 * while DetermineNextNonEmptyMuxChannel separately picks which channel sends next. The last
 * handled message is whatever NotifyLastHandledMessage last stored; GetLastMessage returns it
 * while its Fragments list is empty, and keeps returning it until another message is stored.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class SenderPriority : MbxPriorityBase
    {
        private byte m_byLastSendingChannel;
        private MbxMessage? m_lastHandledMessage;

        public SenderPriority(byte iMuxNumChannels, uint uiMuxDataSize)
            : base(uiMuxDataSize)
        {
            m_lastHandledMessage = null;
            m_byLastSendingChannel = 0;
            for (byte byID = 0; byID < iMuxNumChannels; byID++)
            {
                m_DictMultiplexChannels[byID] = new MuxChannelSender(this);
            }
        }

        public byte DetermineNextNonEmptyMuxChannel()
        {
            // Advances at least once and tries each channel at most once. Example with three
            // channels and last channel 1: it checks 2, 0, then 1, and if all are empty it ends
            // back on 1.
            for (byte i = 0; i < m_DictMultiplexChannels.Count; i++)
            {
                SetNextSendingChannel();
                if (((MuxChannelSender)GetMuxChannelById(m_byLastSendingChannel)).GetNumberFragments() > 0)
                {
                    break;
                }
            }
            return m_byLastSendingChannel;
        }

        public bool EnqueMessage(MbxMessage message)
        {
            List<byte> lstBytes = message.GetMessageBytes();
            if (lstBytes is null)
            {
                return false;
            }
            // Example with a fragment size of 4: a six byte message gives [b0 b1 b2 b3] and [b4 b5
            // 0 0]; a payload over 0x1FFF bytes makes GetMessageBytes return null and nothing is
            // queued.
            while (lstBytes.Count > 0)
            {
                Fragment fragment = new Fragment();
                for (int iByteCnt = 0; iByteCnt < m_uiMuxDataSize; iByteCnt++)
                {
                    if(lstBytes.Count != 0)
                    {
                        fragment.FragmentBytes.Add(lstBytes[0]);
                        lstBytes.RemoveAt(0);
                    }
                    else
                    {
                        fragment.FragmentBytes.Add(0);
                    }                   
                }
                fragment.ParentMessage = message;
                message.Fragments.Add(fragment);
                GetCurrentMuxChannel().AppendFragment(fragment);
                SwitchToNextReceivingMuxChannel();
            }
            return true;
        }

        public override MbxMessage? GetLastMessage()
        {
            if(m_lastHandledMessage is not null && m_lastHandledMessage.Fragments.Count == 0)
            {
                return m_lastHandledMessage;
            }
            else
            {
                return null;
            }                  
        }

        public int GetNumFragments()
        {
            int iNumFragments = 0;
            foreach (KeyValuePair<byte, MbxMuxChannelBase> DictMultiplexChannel in m_DictMultiplexChannels)
            {
                iNumFragments += DictMultiplexChannel.Value.GetNumberFragments();
            }
            return iNumFragments;
        }

        public void NotifyLastHandledMessage(MbxMessage msg)
        {
            m_lastHandledMessage = msg;
        }

        private void SetNextSendingChannel()
        {
            m_byLastSendingChannel++;
            if (m_byLastSendingChannel % m_DictMultiplexChannels.Count == 0)
            {
                m_byLastSendingChannel = 0;
            }
        }
    }
}
