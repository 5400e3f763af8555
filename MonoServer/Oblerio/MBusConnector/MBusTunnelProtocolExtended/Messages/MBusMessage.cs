/*
 * Represents a whole M-Bus message as both its joined payload and its fragment list. One
 * constructor assembles a received message by concatenating fragment payloads and taking the
 * failure and decline types from the last fragment. The other splits a payload into outgoing
 * fragments that share the same timing settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages
{
    public class MBusMessage 
    {
        private readonly MbtIncomingMBusFragment.MBusFailureType _failureType;
        private readonly List<MbtMBusFragment> _fragments;
        private readonly byte[] _payload;
        private readonly MbtIncomingMBusFragment.MBusTransactionRequestDeclineType _transactionRequestDeclineType;

        /// <summary>
        /// Needs at least one fragment, because Last() throws InvalidOperationException on an empty
        /// list. If the last fragment is not an incoming one, both failure fields keep their enum
        /// defaults.
        /// </summary>
        public MBusMessage(List<MbtMBusFragment> fragments)
        {
            var plist = new List<byte>();
            foreach (var fragment in fragments)
            {
                plist.AddRange(fragment.Payload);
            }

            _payload = plist.ToArray();
            // Copied so that MBusTunnelExtended can clear its receive buffer right afterwards
            // without emptying this message.
            _fragments = new List<MbtMBusFragment>(fragments);
            if (_fragments.Last() is MbtIncomingMBusFragment incomingFragment)
            {
                _failureType = incomingFragment.FailureType;
                _transactionRequestDeclineType = incomingFragment.TransactionDeclineType;
            }
        }

        public MBusMessage(byte[] payload, MbtMBusBoudRate boudRate, int fragmentSize = 125,
            MbtOutgoingMBusFragment.MaximumInterFrameGap maximumInterFrameGap = MbtOutgoingMBusFragment.MaximumInterFrameGap.BitTimes22,
            MbtOutgoingMBusFragment.MbusResponseTimeout responseTimeout = MbtOutgoingMBusFragment.MbusResponseTimeout.Ms50)
        {
            // Always one more than the number of full fragments. For example, 300 bytes at 125
            // give fragments of 125, 125 and 50, 250 bytes give 125, 125 and an empty last one,
            // and 0 bytes give one empty fragment. A fragmentSize of 0 throws
            // DivideByZeroException, and one above 125 makes the fragment constructor throw.
            var messageCount = payload.Length / fragmentSize + 1;
            _fragments = new List<MbtMBusFragment>(messageCount);

            for (var i = 0; i < messageCount - 1; i++)
            {
                var buffer = new byte[fragmentSize];
                Array.Copy(payload, i * fragmentSize, buffer, 0, fragmentSize);

                var fragment =
                    new MbtOutgoingMBusFragment(boudRate, buffer, false)
                    {
                        MaximumInterFrameGapValue = maximumInterFrameGap,
                        MbusResponseTimeoutValue = responseTimeout
                    };
                _fragments.Add(fragment);
            }

            // Only this last fragment is built with messageComplete true, so only its control byte
            // has bit 2 clear.
            var lastBuffer = new byte[payload.Length - (messageCount - 1) * fragmentSize];
            Array.Copy(payload, (messageCount - 1) * fragmentSize, lastBuffer, 0, lastBuffer.Length);

            var completeFragment =
                new MbtOutgoingMBusFragment(boudRate, lastBuffer, true)
                {
                    MaximumInterFrameGapValue = maximumInterFrameGap,
                    MbusResponseTimeoutValue = responseTimeout
                };
            _fragments.Add(completeFragment);

            // Stores the caller's array reference rather than a copy.
            _payload = payload;
        }

        public MbtIncomingMBusFragment.MBusFailureType FailureType => _failureType;

        public List<MbtMBusFragment> Fragments => _fragments;

        public byte[] Payload => _payload;

        public MbtIncomingMBusFragment.MBusTransactionRequestDeclineType
            TransactionRequestDeclineType =>
            _transactionRequestDeclineType;
    }
}
