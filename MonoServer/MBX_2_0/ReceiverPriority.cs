/*
 * Reassembles the byte stream of one priority from fragments arriving on several mux channels and
 * cuts it into messages. An incoming fragment is stored on its channel, and once the channel's
 * toggle bit confirms it, complete rounds are read across the channels in round-robin order from
 * the current receiving channel, removed from the channels and appended to a receive buffer.
 * GetLastMessage and GetReceivedMessages parse messages off the front of that buffer, leaving an
 * incomplete message there until more bytes come.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class ReceiverPriority : MbxPriorityBase
    {
        private List<byte> m_lstReceivedBytes;

        public ReceiverPriority(byte uiNumMuxChannels, uint uiMuxDataSize)
            : base(uiMuxDataSize)
        {
            m_lstReceivedBytes = new List<byte>();
            for (byte byID = 0; byID < uiNumMuxChannels; byID++)
            {
                m_DictMultiplexChannels[byID] = new MuxChannelReceiver();
            }
        }

        private List<byte> CollectMuxData()
        {
            List<byte> lstMuxData = new List<byte>();
            bool bAbort = false;
            int iFragmentId = 0;
            // Round iFragmentId takes fragment number iFragmentId from each channel in turn; the
            // first channel lacking one ends collection, and fragments already taken in that round
            // are kept. Example with three channels, start channel 1, channel 1 holding two
            // fragments and channels 2 and 0 one each: round 0 yields 1, 2, 0 and round 1 yields
            // channel 1's second fragment, four in all.
            while (!bAbort)
            {
                List<byte> lstNextFragmentCollection = new List<byte>();
                byte byNextMuxChannel = m_byCurrentReceivingMuxChannel;
                for (byte iMuxChanels = 0; iMuxChanels < m_DictMultiplexChannels.Count; iMuxChanels++)
                {
                    MuxChannelReceiver muxchannel = (MuxChannelReceiver)m_DictMultiplexChannels[byNextMuxChannel];
                    if (muxchannel.GetNumberFragments() > iFragmentId)
                    {
                        lstNextFragmentCollection.AddRange(muxchannel.GetFragmentbyId(iFragmentId).FragmentBytes);
                    }
                    else
                    {
                        bAbort = true;
                        break;
                    }
                    byNextMuxChannel++;
                    if (byNextMuxChannel % m_DictMultiplexChannels.Count == 0)
                    {
                        byNextMuxChannel = 0;
                    }
                }
                iFragmentId++;
                if (lstNextFragmentCollection.Count > 0)
                {
                    lstMuxData.AddRange(lstNextFragmentCollection);
                }
            }
            return lstMuxData;
        }

        private void DefragmentMuxData()
        {
            List<byte> newFragments = CollectMuxData();
            if (newFragments.Count > 0)
            {
                // The count assumes every fragment holds exactly m_uiMuxDataSize bytes, as the
                // sender's zero padding makes them, and the number removed must match the
                // fragments collected.
                uint iNumFragments = (uint)(newFragments.Count / m_uiMuxDataSize);
                RemoveFragmentsFormMuxChanels(iNumFragments);
                m_lstReceivedBytes.AddRange(newFragments);
            }
        }

        public bool EnqueDataBytes(byte byChannel, bool bReceivedToggleBit, Fragment newFragment)
        {
            ((MuxChannelReceiver)GetMuxChannelById(byChannel)).SetNextFragment(newFragment);
            bool bAction = GetMuxChannelById(byChannel).ConfirmLastAction(bReceivedToggleBit);
            if (bAction)
            {
                DefragmentMuxData();
            }
            return bAction;
        }

        public override MbxMessage? GetLastMessage()
        {
            int iOffset = 0;
            bool bBytesStarted = false;
            List<byte> lstMessageBytes = new List<byte>();

            for (int iByteCnt = 0; iByteCnt < m_lstReceivedBytes.Count; iByteCnt++)
            {
                // Leading zero bytes are skipped as padding and counted in iOffset; from the first
                // nonzero byte on, every byte is copied, zeros included. Example: 00 00 02 AA BB
                // 00 gives offset 2 and a simple message of length 3, so five bytes are removed
                // and one zero stays.
                if (!(m_lstReceivedBytes[iByteCnt] != 0x00 || bBytesStarted))
                {
                    iOffset++;
                }
                else if (!(m_lstReceivedBytes[iByteCnt] == 0x00 || bBytesStarted))
                {
                    bBytesStarted = true;
                }
                if (bBytesStarted)
                {
                    lstMessageBytes.Add(m_lstReceivedBytes[iByteCnt]);
                }
            }

            ReceiverMessageBase? lastMessage = ReceiverMessageFactory.ParseDataToMessage(lstMessageBytes);
            // With no complete message nothing is removed, so the bytes wait for the next
            // fragments.
            if (lastMessage is null)
            {
                return null;
            }

            m_lstReceivedBytes.RemoveRange(0, (int)lastMessage.MessageLength + iOffset);

            return lastMessage;
        }


        public List<MbxMessage> GetReceivedMessages()
        {
            List<MbxMessage> lstMessages = new List<MbxMessage>();
            MbxMessage? message;
            do
            {
                message = GetLastMessage();
                if (message != null)
                {
                    lstMessages.Add(message);
                }
            } while (message != null);

            return lstMessages;
        }

        private bool RemoveFragmentsFormMuxChanels(uint uiNumFragments)
        {
            for (uint i = 0; i < uiNumFragments; i++)
            {
                GetCurrentMuxChannel().RemoveFirst();
                SwitchToNextReceivingMuxChannel();
            }
            return true;
        }
    }
}
