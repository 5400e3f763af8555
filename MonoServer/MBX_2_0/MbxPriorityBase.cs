using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// One Priority, an MBX Node can own many priorities. There are serial and parallel
    /// priorities.
    /// </summary>
    abstract class MbxPriorityBase
    {
        #region private properties
        /// <summary>
        /// The actual Mbx channel, to which the messages will be written. If this value 
        /// is 0 the first channel is used, to write messages. If this value is one, the second channel
        /// will be used ad so on.
        /// </summary>
        protected byte m_byCurrentReceivingMuxChannel;

        /// <summary>
        /// A Dictionary id-Value-Pair. n-th Index of the dictionary list is the RootMuxChannel to the n-th muxchannel
        /// of this priority
        /// </summary>
        protected Dictionary<byte, MbxMuxChannelBase> m_DictMultiplexChannels;

        /// <summary>
        /// The receiving buffer size of the multiplex channel(s).
        /// </summary>
        protected uint m_uiMuxDataSize;
        #endregion

        public abstract MbxMessage GetLastMessage();

        #region Constructor
        /// <summary>
        /// Constructor of the MbxPriorityBase Class.
        /// </summary>
        /// <param name="uiMuxDataSize"></param>
        protected MbxPriorityBase(uint uiMuxDataSize)
        {
            m_DictMultiplexChannels = new Dictionary<byte, MbxMuxChannelBase>();
            m_uiMuxDataSize = uiMuxDataSize;
        }

        #endregion

        /// <summary>
        /// Gets the MUX-channel to write the following frame to. Similar with GetNextMuxChannel.
        /// </summary>
        public MbxMuxChannelBase GetCurrentMuxChannel()
        {
            // Throws KeyNotFoundException if no channel has been added under the current index.
            return m_DictMultiplexChannels[m_byCurrentReceivingMuxChannel];
        }
        /// <summary>
        /// Gets the n-th MUX channel and returns it as MBX_MUX_CHANNEL_BASE.
        /// </summary>
        /// <param name="iMuxChannelId"></param>
        /// <returns></returns>
        public MbxMuxChannelBase GetMuxChannelById(byte iMuxChannelId)
        {
            return m_DictMultiplexChannels[iMuxChannelId];
        }
        /// <summary>
        /// This Methode shold be used after calling Write. The Next written frame write be written to this Mux-Channel.
        /// </summary>
        public void SwitchToNextReceivingMuxChannel()
        {
            // Wraps round-robin over the channel count; with 3 channels the index runs 0, 1, 2, 0.
            // The byte wraps at 256, and a count of zero throws DivideByZeroException.
            m_byCurrentReceivingMuxChannel++;
            if (m_byCurrentReceivingMuxChannel % m_DictMultiplexChannels.Count == 0)
                m_byCurrentReceivingMuxChannel = 0;
        }
        #region Accessors
        /// <summary>
        /// Returns the Currently used Receiving Mux-Channel.
        /// </summary>
        public byte CurrentReceivingMuxChannel
        {
            get { return m_byCurrentReceivingMuxChannel; }
        }
        #endregion

    }
}
