namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    /// <summary>
    /// Fragment received from the module. The status byte keeps baud rate (bits 0-1) and the
    /// "more fragments follow" bit 2 of the outgoing fragment; bits 3-5 tell how the bus
    /// transaction failed, bits 6-7 why the module declined the send request.
    /// </summary>
    public class MbtIncomingMBusFragment : MbtMBusFragment
    {
        public enum MBusFailureType : byte
        {
            None = 0x00,
            ResponseTimeout = 0x08,
            ParityError = 0x10,
            Collision = 0x18
        }

        public enum MBusTransactionRequestDeclineType : byte
        {
            None = 0x00,
            ShortCircuit = 0x40,
            Overload = 0x80,
            TemperatureExceeded = 0xC0
        }

        internal MbtIncomingMBusFragment(byte[] rawData) : base(rawData)
        {
        }

        public MBusFailureType FailureType => (MBusFailureType)(byte)(RawMessage[1] & 0x38);

        public MBusTransactionRequestDeclineType TransactionDeclineType =>
            (MBusTransactionRequestDeclineType)(byte)(RawMessage[1] & 0xC0);

        public bool IsFaulty => FailureType != MBusFailureType.None ||
                                TransactionDeclineType != MBusTransactionRequestDeclineType.None;
    }
}
