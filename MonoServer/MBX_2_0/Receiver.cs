using System.Collections;
using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// An active MBX-Object. Can send and receive messages.
    /// </summary>
    class Receiver
    {
        #region private fields

        private MbxConfig m_InitialConfiguration;

        private ReceiverPriorityList m_lstPriorites;

        // Autom. Reseponse sent after a fragment has been received
        private bool m_bToggleStatePrioSwitch = true;
        private MbxReceiverSyncStateHandler m_rcvSyncHanlder = new MbxReceiverSyncStateHandler();

        #endregion

        internal Receiver(MbxConfig mbxCfgInitial)
        {
            // A 1/1/1 placeholder is used until AfterInit builds the list from the negotiated
            // config.
            m_lstPriorites = new ReceiverPriorityList(1, 1, 1);
            m_InitialConfiguration = mbxCfgInitial;
            return;
        }

        public void AfterInit()
        {
            // The lock is taken on the old list object, and the field is then replaced, so later
            // locks use a different object.
            lock (m_lstPriorites)
            {
                // The data size per mux channel is the window minus the fragment header bytes.
                m_lstPriorites = new ReceiverPriorityList(m_rcvSyncHanlder.Config.Prio, m_rcvSyncHanlder.Config.Mux,
                                                          m_rcvSyncHanlder.Config.WindowSize -
                                                          MbxMessage.FRAGMENT_HEADER_BYTES);
            }
        }
        #region public functions
        /// <summary>
        /// Gets the acknowledge to send for a received sync command.
        /// </summary>
        /// <returns>Byte value of the acknowledge to send.</returns>
        internal byte GetNextSyncACK(byte SyncCMD, byte receivedData)
        {
            return m_rcvSyncHanlder.GetNextSyncACK(SyncCMD, receivedData);
        }
        internal MbxReceiverSyncStateHandler.enmSyncronisationState GetState()
        {
            return m_rcvSyncHanlder.GetState();
        }
        /// <summary>
        /// Reinitiates the receiver. Clears all internal buffers and resets the internal state machine.
        /// </summary>
        public void PrepareForNewInitialization()
        {
            m_rcvSyncHanlder.PrepareForNewInitialization(m_InitialConfiguration);
            m_lstPriorites = new ReceiverPriorityList(1, 1, 1);
        }
        /// <summary>
        /// Reads in all data and interpretes the MBX-Protocol in order to receive messages.
        /// </summary>
        /// <param name="arrReceivedBytes">A List of Bytes re√§resenting the first. always the first byte of the <code>arrReceivedBytes</code> shold be the HandShake command</param>
        /// <returns>List of the completely received messages</returns>
        internal List<MbxMessage> ReceiveFragment(byte[] arrReceivedBytes, int Priority, out byte byHSBToSend)
        {
            List<MbxMessage> retValue = new List<MbxMessage>();
            byHSBToSend = 0;
            byte byHSB = arrReceivedBytes[0];
            // One byte of the window is the handshake byte; the rest is fragment data, so the
            // input must hold at least WindowSize bytes.
            byte[] arrFragmentBytes = new byte[m_rcvSyncHanlder.Config.WindowSize - 1];
            // Decompose HSB Control Byte
            byte lowerTwoBits = (byte)(byHSB & 0x03);

            // BitArray over the whole array; index 2 is the 0x04 bit of the first byte, the
            // toggle.
            BitArray receivingToggle = new BitArray(arrReceivedBytes);
            bool toggleBit = receivingToggle[2];
            bool aknowledgeBit = false;

            for (int i = 0; i < (m_rcvSyncHanlder.Config.WindowSize - 1); i++)
                arrFragmentBytes[i] = arrReceivedBytes[i + 1];

            Fragment newFrame = new Fragment(arrFragmentBytes);
            if (((ReceiverPriority)m_lstPriorites.GetPriorityByPriorityId(Priority)).
            EnqueDataBytes(lowerTwoBits, toggleBit, newFrame) == true)
            {
                if (on_Fragment_Received_Evt != null)
                {
                    on_Fragment_Received_Evt(MbxEnumerations.enmDirection.RECEIVED,
                        newFrame);
                }
                retValue = ((ReceiverPriority)m_lstPriorites.GetPriorityByPriorityId(Priority)).GetReceivedMessages();
            }
            // The acknowledge is built even when the fragment was not accepted, so a repeated
            // frame is acknowledged again.
            aknowledgeBit = ((MuxChannelReceiver)m_lstPriorites.GetPriorityByPriorityId(Priority).
                GetMuxChannelById(lowerTwoBits)).GetReceiverAknowledgeToggleBit();
            // bit-wise or to compose byte to write to OBLERIO-CPU (in order Priority-Channel))
            byHSBToSend = (byte)(0x08 + (System.Convert.ToInt32(aknowledgeBit) << 2) + lowerTwoBits);
            return retValue;
        }
        /// <summary>
        /// Acnowledge receiption of priority switch request. Receiver shall never request priority switch
        /// to higher priority. 
        /// </summary>
        /// <param name="PrioRequested"></param>
        /// <returns></returns>
        internal byte SwitchPrio(int PrioRequested)
        {
            byte ret = 0;
            // Confirm to switch - else send NACK of the same state.
            if (PrioRequested < m_rcvSyncHanlder.Config.Prio)
            {
                if (m_bToggleStatePrioSwitch)
                    ret = (byte)MbxEnumerations.enmSyncAcknowledge.ACK_0; // 4
                else
                    ret = (byte)MbxEnumerations.enmSyncAcknowledge.ACK_1; // 6
            }
            else // (PrioRequested >= m_rcvSyncHanlder.Config.Prio)
            {
                if (m_bToggleStatePrioSwitch)
                    ret = (byte)MbxEnumerations.enmSyncAcknowledge.NACK_0; // 5
                else
                    ret = (byte)MbxEnumerations.enmSyncAcknowledge.NACK_1; // 7
            }
            m_bToggleStatePrioSwitch = !m_bToggleStatePrioSwitch;  // Switch State
            return ret;
        }
        #endregion

        #region public accessors
        /// <summary>
        /// Gets the actual configuration of the MBX-Server
        /// </summary>
        internal MbxConfig Config
        {
            get { return m_rcvSyncHanlder.Config; }
        }
        public bool SyncDone
        {
            get { return m_rcvSyncHanlder.SyncDone; }
        }
        #endregion

        internal DLGFragment_EVT on_Fragment_Received_Evt;
    }
}
