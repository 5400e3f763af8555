/*
 * Answers the sender's synchronisation commands during (re-)initialisation and settles the window
 * size, mux count and priority count this side will use. PrepareForNewInitialization must run
 * first to reset the state machine and load the upper limits into m_Config. Each GetNextSyncACK
 * call steps a state machine from RX_RESET through the length, mux and priority configuration
 * states to RX_SYNC_READY. Along the way it takes over any requested value that does not exceed
 * the current one and answers with alternating ACK_0/ACK_1 or NACK_0/NACK_1. SyncDone becomes true
 * once a hold is acknowledged in RX_SYNC_READY.
 */
namespace MBX_2_0
{
    class MbxReceiverSyncStateHandler
    {
        #region enums
        internal enum enmSyncronisationState
        {
            RX_ERROR,
            RX_RESET,
            RX_LEN_CFG,
            RX_MUX_CFG,
            RX_PRIO_CFG,
            RX_SYNC_READY,
            UNKNOWN
        }
        #endregion

        #region Fields
        private bool m_bSyncDone = false;
        /// <summary>
        /// Picks the flavour of the next configuration answer: true gives ACK_0/NACK_0, false gives
        /// ACK_1/NACK_1. It is flipped after every such answer.
        /// </summary>
        private bool m_bToggleStateSync = true;
        private enmSyncronisationState m_currentSyncState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_RESET;
        private MbxEnumerations.enmSyncAcknowledge m_LastSyncACK = MbxEnumerations.enmSyncAcknowledge.PREPARE;
        /// <summary>
        /// The last command and data byte answered, with the reply kept in m_LastSyncACK; together
        /// they let a repeated request get the same reply without stepping the state machine again.
        /// </summary>
        private byte m_byLastConfigByte;
        private byte m_byLastRequestByte;
        private MbxConfig m_Config;
        #endregion

        #region private member funktions

        /// <summary>
        /// Handles one command in the given state and returns the answer, writing the resulting
        /// configuration through mbxConfig and the final state through nextState and
        /// m_currentSyncState. When the command moves the machine to another state, the same
        /// command is handled again there, so one request can both change state and be answered.
        /// Example: a LEN_REQ with data 8 in RX_RESET and a window limit of 16 moves to RX_LEN_CFG,
        /// where 8 is accepted, the window becomes 8 and ACK_0 is returned.
        /// </summary>
        private MbxEnumerations.enmSyncAcknowledge EnterNewState(MbxReceiverSyncStateHandler.enmSyncronisationState currentState,
            byte receivedData,
            MbxEnumerations.enmSyncCommand cmdReceived, 
            ref MbxConfig mbxConfig, 
            out MbxReceiverSyncStateHandler.enmSyncronisationState nextState)
        {
            MbxEnumerations.enmSyncAcknowledge Ack = MbxEnumerations.enmSyncAcknowledge.INVALID;
            MbxReceiverSyncStateHandler.enmSyncronisationState newState = currentState;
            byte newConfigPrio = mbxConfig.Prio;
            byte newConfigMux = mbxConfig.Mux;
            byte newConfigWindow = mbxConfig.WindowSize;
            // Cleared on every step, so SyncDone is true only right after a step that ended by
            // acknowledging a hold in RX_SYNC_READY.
            m_bSyncDone = false;
            switch (currentState)
            {
                case enmSyncronisationState.RX_RESET:
                    if (cmdReceived == MbxEnumerations.enmSyncCommand.RESET_REQ)
                    {
                        Ack = MbxEnumerations.enmSyncAcknowledge.RESET_ACK;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ)
                    {
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_LEN_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ)
                    {
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_LEN_CFG;
                    }
                    else
                    {
                        // Any other command leaves the state at RX_RESET and is answered with
                        // PREPARE.
                        Ack = MbxEnumerations.enmSyncAcknowledge.PREPARE;
                    }
                    break;
                case enmSyncronisationState.RX_LEN_CFG:
                    if (cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ)
                    {
                        // A requested window no larger than the current one is taken over and
                        // acknowledged; a larger one is refused and the current value kept, so the
                        // sender can retry lower. Example: with limit 8, a request of 10 gives
                        // NACK_0, then 9 gives NACK_1 and 8 gives ACK_0.
                        if (receivedData <= Config.WindowSize)
                        {
                            newConfigWindow = receivedData;
                            Ack = this.GetNextAcknowledge(true);
                        }
                        else if (receivedData > Config.WindowSize)
                            Ack = this.GetNextAcknowledge(false);
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ)
                    {
                        newConfigWindow = 1;
                        Ack = this.GetNextAcknowledge(true);
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.MUX_REQ)
                    {
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_MUX_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                    {
                        // The mux stage can be skipped: PRIO_REQ goes straight to RX_PRIO_CFG, and
                        // HOLD_REQ ends configuration.
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_PRIO_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                    {
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_SYNC_READY;
                    }
                    else
                    {
                        // Any other command ends in RX_ERROR, which answers INVALID and is not
                        // left until PrepareForNewInitialization.
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR;
                    }
                    break;
                case enmSyncronisationState.RX_MUX_CFG:
                    if (cmdReceived == MbxEnumerations.enmSyncCommand.MUX_REQ)
                    {
                        // Config is replaced only after the switch, so this test and the next one
                        // compare against the same old limit and exactly one of them applies.
                        if (receivedData <= Config.Mux)
                        {
                            newConfigMux = receivedData;
                            Ack = this.GetNextAcknowledge(true);
                        }
                        if (receivedData > Config.Mux)
                            Ack = this.GetNextAcknowledge(false);
                    }
                    else
                        if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                        {
                            newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_PRIO_CFG;
                        }
                        else
                            if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                            {
                                newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_SYNC_READY;
                            }
                            else
                            {
                                newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR;
                            }

                    break;
                case enmSyncronisationState.RX_PRIO_CFG:
                    if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                    {
                        if (receivedData <= Config.Prio)
                        {
                            newConfigPrio = receivedData;
                            Ack = this.GetNextAcknowledge(true);
                        }
                        if (receivedData > Config.Prio)
                            Ack = this.GetNextAcknowledge(false);
                    }
                    else
                        if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                        {
                            newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_SYNC_READY;
                        }
                        else
                        {
                            newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR;
                        }

                    break;
                case enmSyncronisationState.RX_SYNC_READY:
                    // Besides HOLD_REQ, a command value of 0, LEN_REQ and NO_DATA_REQ are also met
                    // with HOLD_ACK and mark the sync as done; any other command leads to
                    // RX_ERROR.
                    if ((cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ) ||
                        (cmdReceived == 0) ||
                        (cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ) || 
                        (cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ))
                    {
                        Ack = MbxEnumerations.enmSyncAcknowledge.HOLD_ACK;
                        m_bSyncDone = true;
                    }
                    else
                    {
                        newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR;
                    }
                    break;
                case enmSyncronisationState.RX_ERROR:
                    break;
                default:
                    // A state outside the handled ones restarts at RX_RESET, where the command is
                    // handled again.
                    newState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_RESET;
                    break;
            }
            // Generate new configuration, even if it was not used in this state. Return at the end of the function
            mbxConfig = new MbxConfig(newConfigPrio, newConfigMux, newConfigWindow);
            nextState = newState;
            // Call EnterNewState if state change occured
            if (newState != currentState)
            {
                // The recursive call overwrites mbxConfig and nextState with the results of the
                // new state, and its answer replaces the one from this state.
                Ack = EnterNewState(newState, receivedData, cmdReceived, ref mbxConfig, out nextState);
            }
            m_currentSyncState = nextState;
            return Ack;
        }
        /// <summary>
        /// Toggle the acknowledgement bit manually due to earlier errors.
        /// </summary>
        private MbxEnumerations.enmSyncAcknowledge GetNextAcknowledge(bool isPositive)
        {
            MbxEnumerations.enmSyncAcknowledge ack = MbxEnumerations.enmSyncAcknowledge.INVALID;
            // The flavour follows m_bToggleStateSync rather than any bit from the sender, so
            // answers alternate 0, 1, 0, and so on, starting with 0 after
            // PrepareForNewInitialization.
            if (m_bToggleStateSync == false)
            {
                if (isPositive)
                    ack = MbxEnumerations.enmSyncAcknowledge.ACK_1;
                else
                    ack = MbxEnumerations.enmSyncAcknowledge.NACK_1;
            }
            else
            {
                if (isPositive)
                    ack = MbxEnumerations.enmSyncAcknowledge.ACK_0;
                else
                    ack = MbxEnumerations.enmSyncAcknowledge.NACK_0;
            }
            m_bToggleStateSync = !m_bToggleStateSync;
            return ack;
        }
        #endregion

        #region public member funcitons

        public byte GetNextSyncACK(byte SyncCMD, byte receivedData)
        {
            enmSyncronisationState nextState = m_currentSyncState;
            MbxEnumerations.enmSyncCommand cmdReceived = (MbxEnumerations.enmSyncCommand)SyncCMD;
            MbxEnumerations.enmSyncAcknowledge ackToSend = MbxEnumerations.enmSyncAcknowledge.PREPARE;

            // A repeat of the last command and data byte returns the stored reply without changing
            // state or toggling, so the sender may send the same request several times. After
            // PrepareForNewInitialization the stored bytes are 0, so a first request of command 0
            // with data 0 is answered PREPARE.
            if (m_byLastConfigByte == receivedData && m_byLastRequestByte == SyncCMD)
            {
                return (byte)this.m_LastSyncACK;
            }
            ackToSend = this.EnterNewState(m_currentSyncState, receivedData, cmdReceived, ref m_Config, out nextState);
            m_byLastRequestByte = SyncCMD;
            m_byLastConfigByte = receivedData;
            m_LastSyncACK = ackToSend;
            return (byte)ackToSend;
        }
        public MbxReceiverSyncStateHandler.enmSyncronisationState GetState()
        {
            return m_currentSyncState;
        }
        /// <summary>
        /// Must run before the first GetNextSyncACK: it loads the upper limits that requests are
        /// checked against and restarts at RX_RESET, with the next answer in the _0 flavour.
        /// </summary>
        public void PrepareForNewInitialization(MbxConfig mbxInitialConfig)
        {
            m_bSyncDone = false;
            m_currentSyncState = MbxReceiverSyncStateHandler.enmSyncronisationState.RX_RESET;
            m_bToggleStateSync = true;
            m_byLastRequestByte = 0;
            m_byLastConfigByte = 0;
            m_LastSyncACK = MbxEnumerations.enmSyncAcknowledge.PREPARE;
            m_Config = mbxInitialConfig;
        }
        #endregion

        #region public accessors
        public MbxConfig Config
        {
            get { return m_Config; }
        }
        public bool SyncDone
        {
            get { return m_bSyncDone; }
        }
        #endregion
    }
}
