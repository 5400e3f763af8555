using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// One Mux-Channel. One priority can own many mux-channels.
    /// </summary>
    abstract class MbxMuxChannelBase
    {
        #region private properties
        /// <summary>
        /// Toggle bit this channel expects next; it flips on each confirmed fragment.
        /// </summary>
        protected bool m_bCurrentToggleBit;
        /// <summary>
        /// Last Mbx-Fragment, an ACK was received for. The last fragment, the communication partner confirmed the reception of.
        /// </summary>
        protected Fragment m_lastHandledFragment;
        /// <summary>
        /// A list of all fragments.
        /// </summary>
        private List<Fragment> m_lstFragments;
        #endregion

        /// <summary>
        /// Returns true when the received toggle bit matches the expected one and the fragment has
        /// been handled.
        /// </summary>
        public abstract bool ConfirmLastAction(bool bReceivedToggleBit);

        /// <summary>
        /// Constructor of MbxMuxChannelBase
        /// </summary>
        public MbxMuxChannelBase()
        {   
            m_lstFragments = new List<Fragment>();
        }

        #region public functions

        /// <summary>
        /// Adds a fragment to the lit of fragments. The fragment will be added at the end of the list. 
        /// The last item added will be the last hadled fragment until it gets acknoleged, and removed
        /// from the list. So the Use only a true FIFO !
        /// </summary>
        /// <param name="frag"></param>
        /// <returns></returns>
        public bool AppendFragment(Fragment frag)
        {
            // Always returns true; the list has no capacity limit.
            m_lstFragments.Add(frag);
            return true;
        }
        /// <summary>
        /// Gets the first fragment in the list. This function behaves like it is a Queue. 
        /// </summary>
        /// <returns></returns>
        public Fragment GetFirst()
        {
            // Returns null on an empty queue instead of throwing.
            if (m_lstFragments.Count < 1) return null;
            return m_lstFragments[0];
        }
        /// <summary>
        /// Retrieve the fragment with the equivalent deepness in the List. 
        /// Calling this function with 0 as the parameter returns the first fragment in the queuing list. Calling with an
        /// alue of 1 gets the second fragment in the queue and so on.
        /// </summary>
        /// <param name="iDeepInList"></param>
        /// <returns></returns>
        public Fragment GetFragmentbyId(int iDeepInList)
        {
            // A negative index still throws, since only the upper bound is checked.
            if (m_lstFragments.Count <= iDeepInList) return null;
            return m_lstFragments[iDeepInList];
        }
        /// <summary>
        /// Gets the number of fragments currently stored in this mux channel.
        /// </summary>
        /// <returns></returns>
        public int GetNumberFragments()
        {
            return m_lstFragments.Count;
        }
        /// <summary>
        /// Removes the first fragment in the queue of fragments. This function behaves like it is a Queue. This function 
        /// is not the same method as GetLast.  
        /// </summary>
        /// <returns></returns>
        public bool RemoveFirst()
        {
            // Returns false on an empty queue, so callers can tell nothing was removed.
            if (m_lstFragments.Count < 1) return false;
            m_lstFragments.RemoveAt(0);
            return true;
        }
        #endregion

        #region private functions
        /// <summary>
        /// Switches the actual local wanted toggle bit, to the other possible toggle bit value.
        /// </summary>
        protected void SwitchToNextToggleBit()
        {
            m_bCurrentToggleBit = !m_bCurrentToggleBit;
        }
        #endregion

        #region public accessors
        /// <summary>
        /// Get and sets the actual local wanted toggle bit.
        /// </summary>
        public bool CurrentToggleBit
        {
            get { return m_bCurrentToggleBit; }
            set { m_bCurrentToggleBit = value; }
        }
        #endregion
    }
}
