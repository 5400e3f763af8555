/*
 * Base for tunnel messages that carry one piece of an M-Bus message: a two-byte header (telegram
 * id, then a control byte) followed by the payload.
 */
using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;
using Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public abstract class MbtMBusFragment : MbtMessage
    {
        public static int HeaderLength => 2;


        internal MbtMBusFragment(byte[] rawData) : base(HeaderLength, rawData)
        {
        }

        protected MbtMBusFragment(MbtMBusBoudRate boudRate, byte[] payload, bool messageComplete) : base(HeaderLength, HeaderLength + payload.Length)
        {
            // Payloads above 125 bytes are refused, and 125 is also the default fragmentSize that
            // MBusMessage splits by.
            if (payload.Length > 125)
            {
                throw new MaximumMessageLengthExceededException("Alhambra");
            }

            RawMessage[0] = (byte)MbtTelegramId.C2MMbusMsg;
            // Bit 2 set means more fragments follow; for example, Bd9600 on an incomplete fragment
            // gives 0x02 | 0x04 = 0x06.
            RawMessage[1] = (byte)((byte)boudRate | (messageComplete ? 0 : 4));
            Array.Copy(payload, 0, RawMessage, HeaderLength, payload.Length);
        }

        public bool IsMessageComplete => (RawMessage[1] & 4) == 0;
    }
}
