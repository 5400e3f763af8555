using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MBX_2_0;
using Xunit;

namespace Tests.Oblerio
{
    public class MbxTests
    {
        // Drives the sender's sync commands into the receiver until both are done or stuck.
        private static void Handshake(MbxSenderSyncStateHandler sender, Receiver receiver)
        {
            // The first command is asked for with ack 0, because no receiver answer exists yet.
            byte ack = 0;
            // 100 rounds bound a handshake that stalls in an error state, where SyncDone never
            // becomes true.
            for (int i = 0; i < 100 && !(sender.SyncDone && receiver.SyncDone); i++)
            {
                byte cmd = sender.GetNextSyncCMD(ack, out byte data);
                // Each receiver answer is the ack for the sender's next command.
                ack = receiver.GetNextSyncACK(cmd, data);
            }
        }

        private static (MbxSenderSyncStateHandler, Receiver) Pair(MbxConfig tx, MbxConfig rx)
        {
            var sender = new MbxSenderSyncStateHandler();
            sender.PrepareForNewInitialization(tx);
            var receiver = new Receiver(rx);
            receiver.PrepareForNewInitialization();
            return (sender, receiver);
        }

        [Fact]
        public void HandshakeSettlesOnTheSmallerLimitsOfTheReceiver()
        {
            var (sender, receiver) = Pair(new MbxConfig(3, 4, 16), new MbxConfig(2, 2, 8));
            Handshake(sender, receiver);

            Assert.Equal(MbxSenderSyncStateHandler.enmSyncronisationState.TX_SYNC_READY, sender.GetState());
            Assert.Equal(MbxReceiverSyncStateHandler.enmSyncronisationState.RX_SYNC_READY, receiver.GetState());
            foreach (MbxConfig cfg in new[] { sender.Config, receiver.Config })
            {
                // Each limit settles on the smaller of the two configs: 3/4/16 against 2/2/8 gives
                // 2/2/8.
                Assert.Equal((2, 2, 8), (cfg.Prio, cfg.Mux, cfg.WindowSize));
            }
        }

        [Fact]
        public void HandshakeEndsInErrorWhenNoWindowOfTwoBytesIsAccepted()
        {
            // The receiver's window of 1 is below the 2 bytes the handshake needs, so both sides
            // end in error instead of ready.
            var (sender, receiver) = Pair(new MbxConfig(1, 1, 4), new MbxConfig(1, 1, 1));
            Handshake(sender, receiver);

            Assert.False(sender.SyncDone);
            Assert.Equal(MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR, sender.GetState());
            Assert.Equal(MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR, receiver.GetState());
        }

        [Fact]
        public void MessagesOfBothHeaderKindsArriveWholeOverMuxChannels()
        {
            var (sync, receiver) = Pair(new MbxConfig(2, 2, 8), new MbxConfig(2, 2, 8));
            Handshake(sync, receiver);
            receiver.AfterInit();
            MbxConfig cfg = sync.Config;
            // A fragment carries the window size minus the fragment header bytes.
            var senders = new SenderPriorityList(cfg.Prio, cfg.Mux, cfg.WindowSize - MbxMessage.FRAGMENT_HEADER_BYTES);

            var simple = Message(0, 0, 20);      // one byte header
            var longSimple = Message(0, 0, 200); // protocol 0, too long for the simple header
            var extended = Message(5, 1, 300);   // protocol id needs the extended header
            Assert.True(senders.EnqueMessage(simple));
            Assert.True(senders.EnqueMessage(longSimple));
            Assert.True(senders.EnqueMessage(extended));

            var received = new List<MbxMessage>();
            bool repeated = false;
            int prio;
            // Runs until no priority holds data; the 1000 bound stops a loop that no longer
            // advances.
            for (int guard = 0; guard < 1000 && (prio = senders.GetHighestNonVoidPriority()) >= 0; guard++)
            {
                var priority = (SenderPriority)senders.GetPriorityByPriorityId(prio);
                byte ch = priority.DetermineNextNonEmptyMuxChannel();
                var channel = (MuxChannelSender)priority.GetMuxChannelById(ch);
                // The window header is 0x08 with the channel's toggle added as 0x04 and the
                // channel number in the low bits.
                var window = new List<byte> { (byte)(0x08 | (channel.CurrentToggleBit ? 4 : 0) | ch) };
                window.AddRange(channel.GetFirst().FragmentBytes);

                received.AddRange(receiver.ReceiveFragment(window.ToArray(), prio, out byte hsb));
                if (!repeated)
                {
                    // The acknowledge got lost: the same window comes again and is not taken twice.
                    repeated = true;
                    Assert.Empty(receiver.ReceiveFragment(window.ToArray(), prio, out byte again));
                    Assert.Equal(hsb, again);
                }
                // The toggle the receiver returns in bit 0x04 of hsb must match for the channel to
                // move on to its next fragment.
                Assert.True(channel.ConfirmLastAction((hsb & 4) != 0));
            }

            // The higher priority goes first.
            Assert.Equal(3, received.Count);
            // Within priority 0 the enqueue order holds. longSimple comes back as an extended
            // message because 200 bytes exceed the simple header.
            Assert.IsType<ReceiverExtendedMessage>(received[0]);
            Assert.IsType<ReceiverSimpleMessage>(received[1]);
            Assert.IsType<ReceiverExtendedMessage>(received[2]);
            Assert.Equal(extended.GetMessageBytes(), received[0].GetMessageBytes());
            Assert.Equal(simple.GetMessageBytes(), received[1].GetMessageBytes());
            Assert.Equal(longSimple.GetMessageBytes(), received[2].GetMessageBytes());
            // The sender keeps the last message of a priority after it has gone out.
            Assert.Same(extended, ((SenderPriority)senders.GetPriorityByPriorityId(1)).GetLastMessage());
        }

        private static MbxMessage Message(uint protocol, uint priority, int length)
        {
            var msg = new MbxMessage(protocol, priority);
            for (int i = 0; i < length; i++)
            {
                // i * 7 + 1 wraps modulo 256 in the cast, so neighbouring bytes differ and a
                // shifted or repeated fragment changes the content.
                msg.Enqueue((byte)(i * 7 + 1));
            }
            return msg;
        }

        [Fact]
        public void DebugSupporterDecodesHandshakeBytes()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                var debug = new MbxDebugSupporter();
                // Output is still off, so this call writes nothing.
                debug.LocalDebugOutput(new byte[] { 0x46, 3 });
                debug.SetDebugOutput(true);
                byte[] local = { 0x46, 3 };
                debug.LocalDebugOutput(local);
                // The same bytes a second time are skipped, so the local line appears only once.
                debug.LocalDebugOutput(local);
                debug.RemoteDebugOutput(new byte[] { 0xCD });
                // Flushed first, or the writer may not yet hold the trace text.
                listener.Flush();
                string text = writer.ToString();

                Assert.Contains("--> loc. Sender: Command: MUX_REQ: 3  || loc. Receiver Command: ACK_0", text);
                Assert.Contains("<--rem. Sender: Toggle: 1 Channel: 1  || rem. Receiver Toggle: 1 Channel: 0", text);
                // Off at first, and the repeated buffer is skipped.
                Assert.Single(text.Split('\n'), l => l.Contains("loc. Sender"));
            }
            finally
            {
                // Removed so that later tests do not write into this writer.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
