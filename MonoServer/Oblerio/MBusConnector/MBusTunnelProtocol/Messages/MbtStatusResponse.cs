/*
 * Received status response whose short-circuit state is bit 2 of byte 1: the mask leaves 0x04 or
 * 0x00, and every other bit is ignored.
 */
namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public class MbtStatusResponse : MbtMessage
    {
        public enum MBusShortCircuit
        {
            NormalOperation = 0x00,
            ShortCircuit = 0x04
        }

        public MBusShortCircuit MBusShortCircuitState => (MBusShortCircuit)(RawMessage[1] & 0x04);

        internal MbtStatusResponse(byte[] rawData) : base(1, rawData)
        {
        }
    }
}
