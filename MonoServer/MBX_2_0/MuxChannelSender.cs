namespace MBX_2_0
{
    /// <summary>
    /// One MultiplexChannel with Mbx-Protocol.
    /// </summary>
    class MuxChannelSender : MbxMuxChannelBase
    {
        #region Private Properties
        private SenderPriority m_parentPriority;
        #endregion

        #region Constructor
        public MuxChannelSender(SenderPriority parent)
        {
            m_parentPriority = parent;
        }
        #endregion

        /// <summary>
        /// Confirms the last fragment sucessfully transmitted, by comparing the toggle bits if the first
        /// Fragment in the MESSAE QUEUE.
        /// </summary>
        /// <param name="bReceivedToggleBit">To Toogle bit received from the MBX Receiver.</param>
        /// <returns>True, if the specified toggle bit is the same as on the first queued MbxFragment, false
        /// otherwise.</returns>
        public override bool ConfirmLastAction(bool bReceivedToggleBit)
        {
            // On a mismatch the fragment stays queued and is sent again.
            if (bReceivedToggleBit != m_bCurrentToggleBit)
            {
                m_lastHandledFragment = null;
                return false;
            }
            m_lastHandledFragment = GetFirst();
            if (m_lastHandledFragment == null) return false;
            // The fragment leaves both the channel queue and its message before the priority is
            // told about the message.
            this.RemoveFirst();
            this.SwitchToNextToggleBit();
            m_lastHandledFragment.ParentMessage.Fragments.Remove(m_lastHandledFragment);
            m_parentPriority.NotifyLastHandledMessage(m_lastHandledFragment.ParentMessage);
            return true;
        }

        #region public functions
        public Fragment GetLastHandledFragment()
        {
            return m_lastHandledFragment;
        }
        #endregion
    }
}
