/*
 * Holds one SenderPriority per level and queues each message on the level matching its priority.
 */
namespace MBX_2_0
{
    internal class SenderPriorityList : MbxPriorityListBase
    {
        public SenderPriorityList(uint uiNumPrios, byte byNumMuxChannels, uint uiFragmentDataSize)
        {
            for (uint i = 0; i < uiNumPrios; i++)
            {
                m_LstPriorities.Add(new SenderPriority(byNumMuxChannels, uiFragmentDataSize));
            }
        }

        public bool EnqueMessage(MbxMessage msg)
        {
            // Picks the highest level not above msg.Priority: with three levels, priority 1 goes
            // to level 1 and priority 5 to level 2; with no levels it returns false.
            int iSelectedPriority = -1;
            for (int i = 0; i < m_LstPriorities.Count; i++)
            {
                if (i<=msg.Priority)
                {
                    iSelectedPriority = i;
                }

            }
            return iSelectedPriority > -1 && ((SenderPriority)m_LstPriorities[iSelectedPriority]).EnqueMessage(msg);
        }
    }
}
