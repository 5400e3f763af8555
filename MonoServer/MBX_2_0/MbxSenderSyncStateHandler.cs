/*
 * Drives the sender's side of (re-)initialisation: each GetNextSyncCMD call takes the receiver's
 * last acknowledge byte and returns the next sync command plus its data byte.
 * PrepareForNewInitialization must run first to load the wanted configuration and restart at
 * TX_RESET. The machine goes from RESET_REQ through LEN_REQ, MUX_REQ and PRIO_REQ to HOLD_REQ. It
 * skips the three configuration requests when the window is at most MBX_DEFINES.MIN_WINDOWSIZE. A
 * NACK lowers the refused value by one and asks again, which fits the receiver handler, since that
 * accepts any value up to its own limit.
 */
namespace MBX_2_0
{
    class MbxSenderSyncStateHandler
    {
        #region enums
        internal enum enmSyncronisationState
        {
            TX_ERROR,
            TX_RESET,
            TX_LEN_CFG,
            TX_MUX_CFG,
            TX_PRIO_CFG,
            TX_SYNC_CHECK,
            TX_SYNC_READY,
            UNKNOWN
        }
        #endregion

        #region private fields
        private enmSyncronisationState m_currentSyncState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_RESET;
        /// <summary>
        /// True means the next valid answer to a configuration request is ACK_0 or NACK_0, false
        /// that it is ACK_1 or NACK_1. This matches the receiver handler, which also starts with
        /// the _0 flavour.
        /// </summary>
        private bool m_bLastSentToggleStateInit = true;
        /// <summary>
        /// Set once HOLD_ACK is seen and cleared only by PrepareForNewInitialization.
        /// </summary>
        private bool m_bSyncDone = false;
        private MbxConfig m_Config;
        #endregion

        #region private member funktions
        /// <summary>
        /// Maps the state being entered to the command and data byte that open it, and records that
        /// state; this and PrepareForNewInitialization are the only places the state changes.
        /// TX_SYNC_CHECK and TX_SYNC_READY both send HOLD_REQ, and the configuration states send
        /// the current value from m_Config.
        /// </summary>
        private MbxEnumerations.enmSyncCommand EnterNewState(MbxSenderSyncStateHandler.enmSyncronisationState newState, out byte ConfigData)
        {
            MbxEnumerations.enmSyncCommand sndrSync = MbxEnumerations.enmSyncCommand.ERROR_REQ;
            switch (newState)
            {
                case enmSyncronisationState.TX_ERROR:
                    sndrSync = MbxEnumerations.enmSyncCommand.ERROR_REQ;
                    ConfigData = 0;
                    break;
                case enmSyncronisationState.TX_RESET:
                    sndrSync = MbxEnumerations.enmSyncCommand.RESET_REQ;
                    ConfigData = 0;
                    break;
                case enmSyncronisationState.TX_LEN_CFG:
                    sndrSync = MbxEnumerations.enmSyncCommand.LEN_REQ;
                    ConfigData = m_Config.WindowSize;
                    break;
                case enmSyncronisationState.TX_MUX_CFG:
                    sndrSync = MbxEnumerations.enmSyncCommand.MUX_REQ;
                    ConfigData = m_Config.Mux;
                    break;
                case enmSyncronisationState.TX_PRIO_CFG:
                    sndrSync = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                    ConfigData = m_Config.Prio;
                    break;
                case enmSyncronisationState.TX_SYNC_CHECK:
                    sndrSync = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    ConfigData = 0;
                    break;
                case enmSyncronisationState.TX_SYNC_READY:
                    sndrSync = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    ConfigData = 0;
                    break;
                default:
                    // unknown state
                    sndrSync = MbxEnumerations.enmSyncCommand.ERROR_REQ;
                    ConfigData = 0;
                    break;
            }
            m_currentSyncState = newState;
            return sndrSync;
        }
        #endregion

        #region public member functions
        public byte GetNextSyncCMD(byte SyncACK, out byte ConfigData)
        {
            // Default reply when no branch sets one: in TX_RESET without RESET_ACK, and in
            // TX_ERROR, RESET_REQ with data 0 is what gets returned.
            MbxEnumerations.enmSyncCommand sndrSync = MbxEnumerations.enmSyncCommand.RESET_REQ;
            ConfigData = 0;
            bool bLastCMDAcknowledged = false; // was the last command received aknowledged?
            // Determine next state. In case of ERROR: idle
            MbxSenderSyncStateHandler.enmSyncronisationState newState = m_currentSyncState;
            switch (m_currentSyncState)
            {
                case enmSyncronisationState.TX_RESET:
                    if (SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.RESET_ACK)
                    {
                        // Restarts the expected answer flavour at _0 for the first configuration
                        // request.
                        m_bLastSentToggleStateInit = true;
                        // if it is only a onebit window, skip configuration states
                        if (m_Config.WindowSize <= MBX_DEFINES.MIN_WINDOWSIZE)
                            newState = enmSyncronisationState.TX_SYNC_CHECK;
                        else
                            newState = enmSyncronisationState.TX_LEN_CFG;

                    }
                    else
                    {
                        // connection lost !
                        newState = enmSyncronisationState.TX_RESET;
                    }
                    break;
                case enmSyncronisationState.TX_LEN_CFG:
                    // An answer whose flavour does not match the expected one, such as PREPARE or
                    // a stale reply, makes the same LEN_REQ go out again unchanged.
                    if (ValidateInitToggleBit(SyncACK, out bLastCMDAcknowledged))
                    {
                        if (!bLastCMDAcknowledged) // decrement and re-send
                        {
                            sndrSync = MbxEnumerations.enmSyncCommand.LEN_REQ;
                            // A NACK lowers the window by one and asks again with the lowered
                            // value, which is also stored in m_Config. Example: a refused window
                            // of 4 gives LEN_REQ 3. If 2 is refused, the value becomes 1, which is
                            // below 2, so TX_ERROR is entered and ERROR_REQ with data 0 replaces
                            // this request.
                            ConfigData = (byte)(m_Config.WindowSize - 1);
                            m_Config = new MbxConfig(m_Config.Prio, m_Config.Mux, ConfigData);
                            if (ConfigData < 2)
                                newState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR;
                        }
                        else // remote acknowledged len
                        {
                            // On an ACK the mux count is requested next; EnterNewState supplies
                            // MUX_REQ with m_Config.Mux.
                            newState = enmSyncronisationState.TX_MUX_CFG;
                        }
                    }
                    else
                    {
                        sndrSync = MbxEnumerations.enmSyncCommand.LEN_REQ;
                        ConfigData = m_Config.WindowSize;
                    }
                    break;
                case enmSyncronisationState.TX_MUX_CFG:
                    if (ValidateInitToggleBit(SyncACK, out bLastCMDAcknowledged))
                    {
                        if (!bLastCMDAcknowledged) // decrement and re-send
                        {
                            sndrSync = MbxEnumerations.enmSyncCommand.MUX_REQ;
                            // Same decrement-and-retry as for the window, except that a count
                            // below 1 ends in TX_ERROR.
                            ConfigData = (byte)(m_Config.Mux - 1);
                            m_Config = new MbxConfig(m_Config.Prio, ConfigData, m_Config.WindowSize);
                            if (ConfigData < 1)
                                newState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR;
                        }
                        else // remote acknowledged mux
                        {
                            newState = enmSyncronisationState.TX_PRIO_CFG;
                        }
                    }
                    else
                    {
                        sndrSync = MbxEnumerations.enmSyncCommand.MUX_REQ;
                        ConfigData = m_Config.Mux;
                    }
                    break;
                case enmSyncronisationState.TX_PRIO_CFG:
                    if (ValidateInitToggleBit(SyncACK, out bLastCMDAcknowledged))
                    {
                        if (!bLastCMDAcknowledged) // decrement and re-send
                        {
                            sndrSync = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                            // Priorities retry the same way, with a lower bound of 1.
                            ConfigData = (byte)(m_Config.Prio - 1);
                            m_Config = new MbxConfig(ConfigData, m_Config.Mux, m_Config.WindowSize);
                            if (ConfigData < 1)
                                newState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR;
                        }
                        else // remote acknowledged prio
                        {
                            // Once the priority count is acknowledged, HOLD_REQ is sent to close
                            // configuration.
                            newState = enmSyncronisationState.TX_SYNC_CHECK;
                        }
                    }
                    else
                    {
                        sndrSync = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                        ConfigData = m_Config.Prio;
                    }
                    break;
                case enmSyncronisationState.TX_SYNC_CHECK:
                    // HOLD_REQ is repeated until HOLD_ACK arrives; then SyncDone becomes true and
                    // TX_SYNC_READY is entered, which sends HOLD_REQ again.
                    if (SyncACK != (byte)MbxEnumerations.enmSyncAcknowledge.HOLD_ACK)
                    {
                        sndrSync = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    }
                    else
                    {
                        m_bSyncDone = true;
                        newState = enmSyncronisationState.TX_SYNC_READY;
                    }
                    break;
                case enmSyncronisationState.TX_SYNC_READY:
                    // After sync, each cycle expects HOLD_ACK and answers with HOLD_REQ; any other
                    // reply enters TX_ERROR and ERROR_REQ, while SyncDone stays true.
                    if (SyncACK != (byte)MbxEnumerations.enmSyncAcknowledge.HOLD_ACK)
                    {
                        newState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR;
                    }
                    else
                    {
                        m_bSyncDone = true;
                        sndrSync = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    }
                    break;
                case enmSyncronisationState.TX_ERROR:
                    break;
                default:
                    // unknown state
                    newState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_RESET;
                    break;
            }
            // Call EnterNewState if state change has been carried out
            if (newState != m_currentSyncState)
            {
                // EnterNewState overwrites both the command and ConfigData chosen above with the
                // opening request of the new state.
                sndrSync = EnterNewState(newState, out ConfigData);
            }
            return (byte)sndrSync;
        }
        /// <summary>
        /// Return the actual state of the (re-)initialization routine.
        /// </summary>
        /// <returns></returns>
        public MbxSenderSyncStateHandler.enmSyncronisationState GetState() { return m_currentSyncState; }
        /// <summary>
        /// Return the actual Configuration for this (re-)initialization.
        /// </summary>
        /// <returns></returns>
        public MbxConfig Config
        {
            get { return m_Config; }
        }
        /// <summary>
        /// Check if synchronization has been carried out
        /// </summary>
        public bool SyncDone
        {
            get
            {
                return m_bSyncDone;
            }
        }
        /// <summary>
        /// Prepare start state machine for new (re-)initialization
        /// </summary>
        public void PrepareForNewInitialization(MbxConfig mbxInitialConfig)
        {
            // Must run before the first GetNextSyncCMD, so that m_Config holds the values to
            // request.
            m_bSyncDone = false;
            m_currentSyncState = MbxSenderSyncStateHandler.enmSyncronisationState.TX_RESET;
            m_bLastSentToggleStateInit = true;
            m_Config = mbxInitialConfig;
        }
        #endregion

        #region private member functions
        /// <summary>
        /// Determine HSB-Toggle Bit depending on state
        /// </summary>
        /// <returns></returns>
        private bool ValidateInitToggleBit(byte SyncACK, out bool bLastCmdAcknowleged)
        {
            bool ret = false;
            // Defaults to acknowledged, so only NACK_0 and NACK_1 count as a refusal.
            bLastCmdAcknowleged = true;
            // Returns true only when the answer's flavour is the expected one, and only then flips
            // the expectation; a mismatch leaves it, so the resent request waits for the same
            // flavour. Example: when expecting _0, ACK_0 returns true and the next expected
            // flavour is _1.
            if ((SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.ACK_1) ||
                SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.NACK_1)
            {
                if (m_bLastSentToggleStateInit == false)
                {
                    ret = true;
                    m_bLastSentToggleStateInit = !m_bLastSentToggleStateInit;
                }
            }
            else if ((SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.ACK_0) ||
                SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.NACK_0)
            {
                if (m_bLastSentToggleStateInit == true)
                {
                    ret = true;
                    m_bLastSentToggleStateInit = !m_bLastSentToggleStateInit;
                }
            }
            // The NACK test is independent of the flavour check, but callers use it only when that
            // check passed.
            if ((SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.NACK_0) ||
                 (SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.NACK_1))
            {
                bLastCmdAcknowleged = false;
            }
            return ret;
        }
        #endregion
    }
}
