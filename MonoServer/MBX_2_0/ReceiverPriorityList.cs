/*
 * Builds one ReceiverPriority per level, each with the same channel count and fragment size, and
 * forwards message pulls to the level chosen by id.
 */
namespace MBX_2_0
{
    internal class ReceiverPriorityList : MbxPriorityListBase
    {
        public ReceiverPriorityList(int uiNumPriorites, byte uiNumMuxChannels, uint uiFragmentDataSize)
        {
            for (int i = 0; i < uiNumPriorites; i++)
            {
                m_LstPriorities.Add(new ReceiverPriority(uiNumMuxChannels, uiFragmentDataSize));
            }
        }

        public MbxMessage? GetLastMessage(int iPriorityId)
        {
            return GetPriorityByPriorityId(iPriorityId).GetLastMessage();
        }
    }
}
