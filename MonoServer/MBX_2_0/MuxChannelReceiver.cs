namespace MBX_2_0
{
    /// <summary>
    /// One MultiplexChannel with Mbx-Protocol.
    /// </summary>
    class MuxChannelReceiver : MbxMuxChannelBase
    {
        public override bool ConfirmLastAction(bool bReceivedToggleBit)
        {
            // A toggle mismatch means the frame repeats the previous one and is not queued again.
            if (bReceivedToggleBit != m_bCurrentToggleBit) return false;
            // The fragment from SetNextFragment is queued, so SetNextFragment must be called
            // first.
            this.AppendFragment(m_lastHandledFragment);
            this.SwitchToNextToggleBit();
            return true;
        }

        /// <summary>
        /// Gets the toogle bit, to send back to the MBX Server as acknowledge of received data
        /// </summary>
        /// <returns></returns>
        public bool GetReceiverAknowledgeToggleBit()
        {
            // The acknowledge carries the opposite of the expected toggle, which equals the toggle
            // of the last accepted frame.
            return !m_bCurrentToggleBit;
        }
        public void SetNextFragment(Fragment frag)
        {
            m_lastHandledFragment = frag;
        }
    }
}
