/*
 * Common base for every tunnel message. It holds the whole telegram as one byte array whose byte 0
 * is the telegram id, plus the offset where the payload begins. Subclasses either allocate a
 * zeroed array of a set length and fill it, or wrap received bytes as given.
 */
using System;
using System.Linq;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    public abstract class MbtMessage
    {
        private readonly int _payloadOffset;
        private byte[] _rawMessage;

        protected MbtMessage(int payloadOffset, int length)
        {
            _payloadOffset = payloadOffset;
            RawMessage = new byte[length];
        }

        protected MbtMessage(int payloadOffset, byte[] rawData)
        {
            _payloadOffset = payloadOffset;
            RawMessage = rawData;
        }

        public virtual MbtTelegramId MBusHeader
        {
            get => (MbtTelegramId)RawMessage[0];
            protected set => RawMessage[0] = (byte) value;
        }

        public byte[] Payload
        {
            get
            {
                // Each read builds a new array, so changing the result never touches RawMessage.
                // An offset equal to the length yields an empty array, and a larger offset makes
                // ArraySegment throw.
                var result = new ArraySegment<byte>(RawMessage, _payloadOffset, RawMessage.Length - _payloadOffset);
                return result.ToArray();
            }
        }

        public byte[] RawMessage
        {
            get => _rawMessage;
            private set => _rawMessage = value;
        }
    }
}
