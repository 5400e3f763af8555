namespace MBX_2_0
{
    public static class MbxEnumerations
    {
        /// <summary>
        /// Receiver answers to the sync commands; ACK/NACK alternate between _0 and _1.
        /// </summary>
        public enum enmSyncAcknowledge : byte
        {
            INVALID = 0,
            HOLD_ACK = 1,
            RESET_ACK = 2,
            PREPARE = 3,
            ACK_0 = 4,
            NACK_0 = 5,
            ACK_1 = 6,
            NACK_1 = 7
        }

        /// <summary>
        /// Sender sync commands; LEN, MUX and PRIO carry the requested value as data byte.
        /// </summary>
        public enum enmSyncCommand : byte
        {
            HOLD_REQ = 1,
            RESET_REQ = 2,
            ERROR_REQ = 3,
            LEN_REQ = 4,
            NO_DATA_REQ = 5,
            MUX_REQ = 6,
            PRIO_REQ = 7
        }

        public enum enmDirection
        {
            RECEIVED
        }
    }
}
