using System;
using System.Collections.Generic;
using System.Linq;
using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;
using Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages;
using Xunit;

namespace Tests.Oblerio
{
    public class MBusTunnelTests
    {
        /// <summary>
        /// A new factory for every call, so no decode depends on an earlier one.
        /// </summary>
        private static MbtMessage Decode(params byte[] raw) => new MbtMessageFactory().CreateMbtResponse(raw);

        [Fact]
        public void TelegramsDecodeToTheirTypes()
        {
            var status = Assert.IsType<MbtStatusResponse>(Decode(0x03, 0x04));
            Assert.Equal(MbtStatusResponse.MBusShortCircuit.ShortCircuit, status.MBusShortCircuitState);

            // Last fragment, 2400 Bd, response timeout.
            var fragment = Assert.IsType<MbtIncomingMBusFragment>(Decode(0x05, 0x09, 0xE5));
            Assert.True(fragment.IsMessageComplete);
            Assert.True(fragment.IsFaulty);
            Assert.Equal(MbtIncomingMBusFragment.MBusFailureType.ResponseTimeout, fragment.FailureType);
            Assert.Equal(new byte[] { 0xE5 }, fragment.Payload);

            var mirror = Assert.IsType<MbtMirrorMessage>(Decode(0x9A, 1, 2, 3));
            Assert.Equal(new byte[] { 1, 2, 3 }, mirror.Payload);

            // Index 0 is the statistics telegram id and the other 28 bytes hold the counters. The
            // counters are big-endian: bytes 1..2 (01 02) give 0x0102 = 258, and bytes 7..10 (00
            // 01 02 03) give 0x00010203 = 66051.
            byte[] counters = new byte[29];
            counters[0] = 0x9C;
            counters[1] = 0x01; counters[2] = 0x02;            // sent frames
            counters[7] = 0x00; counters[8] = 0x01; counters[9] = 0x02; counters[10] = 0x03;
            counters[27] = 0xFF; counters[28] = 0xFE;          // FEC interface timeouts
            var stats = Assert.IsType<MbtStatisticsResponse>(Decode(counters));
            Assert.Equal(0x0102, stats.SentMbusFrames);
            Assert.Equal(66051u, stats.OverallReceivedBytes);
            Assert.Equal(0xFFFE, stats.FecInterfaceTimeouts);

            // 0x9B decodes with the UnknownMsg header. An id the factory has no type for (0x42)
            // gives an MbtUnknownMessage.
            Assert.Equal(MbtTelegramId.UnknownMsg, Decode(0x9B, 0x01).MBusHeader);
            Assert.IsType<MbtUnknownMessage>(Decode(0x42));
        }

        [Fact]
        public void LongMessageIsCutInto125ByteFragmentsAndRebuilt()
        {
            var tunnel = new LoopbackTunnel();
            var extended = new MBusTunnelExtended(tunnel);
            MBusMessage received = null;
            extended.OnMBusMessageReceived += (s, e) => received = e.Message;
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            extended.SendMBusMessageAsync(new MBusMessage(payload, MbtMBusBoudRate.Bd2400,
                maximumInterFrameGap: MbtOutgoingMBusFragment.MaximumInterFrameGap.BitTimes44,
                responseTimeout: MbtOutgoingMBusFragment.MbusResponseTimeout.Ms200));

            // 300 payload bytes in 125-byte fragments are 125 + 125 + 50. Each fragment carries a
            // 2-byte header, hence 127, 127 and 52.
            Assert.Equal(new[] { 127, 127, 52 }, tunnel.Sent.Select(m => m.RawMessage.Length));
            // The first and last headers differ only in 0x04, the more-follows bit that every
            // fragment but the last sets.
            Assert.Equal(new byte[] { 0x04, 0x01 | 0x04 | 0x08 | 0x40 }, tunnel.Sent[0].RawMessage.Take(2));
            Assert.Equal(0x01 | 0x08 | 0x40, tunnel.Sent[2].RawMessage[1]);
            // No wait is needed, because the loopback raises the echo inside the send call.
            Assert.NotNull(received);
            Assert.Equal(payload, received.Payload);
            Assert.Equal(3, received.Fragments.Count);
            Assert.Equal(MbtIncomingMBusFragment.MBusFailureType.None, received.FailureType);
        }

        [Fact]
        public void FaultyFragmentsAndOversizeAndSilenceAreReported()
        {
            var extended = new MBusTunnelExtended(new LoopbackTunnel());
            var messages = new List<MBusMessage>();
            extended.OnMBusMessageReceived += (s, e) => messages.Add(e.Message);
            // Calls the handler directly, so only decoding and reassembly run, not the tunnel.
            void Receive(params byte[] raw) =>
                extended.MBusTunnel_OnMbtMessageReceived(this, new MbtMessageReceivedEventArgs(Decode(raw)));

            Receive(0x05, 0x05, 0xAA);        // more follows
            Receive(0x05, 0x05 | 0x18, 0xBB); // collision: what was collected is dropped
            Receive(0x05, 0x01, 0xCC);        // last
            Receive(0x05, 0x01 | 0x80, 0xDD); // declined, still delivered as the last fragment
            Receive(0x03, 0x00);              // not a fragment: ignored

            // The collision dropped the 0xAA collected before it, so the first message holds 0xCC
            // alone. 0xDD makes a second message of its own.
            Assert.Equal(2, messages.Count);
            Assert.Equal(new byte[] { 0xCC }, messages[0].Payload);
            Assert.Equal(MbtIncomingMBusFragment.MBusTransactionRequestDeclineType.Overload, messages[1].TransactionRequestDeclineType);

            Assert.Throws<MaximumMessageLengthExceededException>(() => new MBusMessage(new byte[300], MbtMBusBoudRate.Bd2400, 126));
            Assert.Throws<TimeoutException>(() => extended.WaitForMBusMessage(50));
        }

        /// <summary>
        /// Module side on loopback: every outgoing fragment comes back as an incoming one.
        /// </summary>
        private sealed class LoopbackTunnel : IMBusTunnel
        {
            public readonly List<MbtMessage> Sent = new List<MbtMessage>();
            public event EventHandler<EventArgs> OnDisconnect;
            public event EventHandler<MbtMessageReceivedEventArgs> OnMbtMessageReceived;

            public void SendMbtMessageAsync(MbtMessage mBusMessage)
            {
                Sent.Add(mBusMessage);
                // Cloned so the bytes in Sent stay as they were sent; the echo changes the id and
                // the flags.
                byte[] raw = (byte[])mBusMessage.RawMessage.Clone();
                // With this id the factory decodes the echo as an incoming fragment.
                raw[0] = (byte)MbtTelegramId.M2CMbusMsg;
                // Only the low three bits are kept. The higher outgoing bits mean failures in an
                // incoming fragment (0x08 is the response timeout of the 0x09 fragment above), and
                // without the mask the echo would come back faulty.
                raw[1] &= 0x07;
                OnMbtMessageReceived?.Invoke(this, new MbtMessageReceivedEventArgs(Decode(raw)));
            }

            public void CloseMBusTunnnel(bool closeUnderlyingConnection) => OnDisconnect?.Invoke(this, EventArgs.Empty);
            public void InitMBusTunnel() { }
            /// <summary>
            /// These throw, so the fragmenting path may use only SendMbtMessageAsync.
            /// </summary>
            public T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout) where T : MbtMessage => throw new NotSupportedException();
            public T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout, out long elapsedMilliseconds) where T : MbtMessage => throw new NotSupportedException();
            public T WaitForMbtMessage<T>(int timeout) where T : MbtMessage => throw new NotSupportedException();
            public bool IsAutoReconnectEnabled { get; set; }
            public bool IsTunnelEstablished => true;
        }
    }
}
