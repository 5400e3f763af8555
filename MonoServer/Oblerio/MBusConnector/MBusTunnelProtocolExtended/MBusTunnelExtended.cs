/*
 * Layers whole M-Bus messages over a tunnel that moves fragments. Incoming fragments from the
 * tunnel's OnMbtMessageReceived event collect in a buffer until one marks the message complete.
 * They are then joined into one MBusMessage and raised through OnMBusMessageReceived. Outgoing
 * messages are handed to the tunnel fragment by fragment. The blocking send attaches a reply
 * handler, sends, then waits up to the timeout for the next complete message raised here. The
 * fragment buffer is the only state that received events share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended
{
    public class MBusTunnelExtended : IExtendableMBusTunnel<IMBusTunnel>
    {
        /// <summary>
        /// Fragments of the message currently being received; emptied when a message completes or
        /// an unfinished faulty fragment arrives.
        /// </summary>
        private readonly List<MbtMBusFragment> _fragmentBuffer;
        private readonly IMBusTunnel _mBusTunnel;
        public event EventHandler<MBusMessageReceivedEventArgs> OnMBusMessageReceived;

        public MBusTunnelExtended(IMBusTunnel mBusTunnel)
        {
            _mBusTunnel = mBusTunnel;
            _fragmentBuffer = new List<MbtMBusFragment>();

            // Subscribed once here and not removed anywhere in this class, so every message the
            // tunnel reports reaches this instance.
            _mBusTunnel.OnMbtMessageReceived += MBusTunnel_OnMbtMessageReceived;
        }

        /// <summary>
        /// The complete check runs before the faulty check, so a faulty fragment that ends a
        /// message still produces a message, carrying that fragment's failure type. The MBusMessage
        /// constructor copies the list before Clear runs, so clearing does not empty the built
        /// message. For example, fragments A (more), then B (faulty, more) leave the buffer empty,
        /// and C starts a fresh message.
        /// </summary>
        private bool AddFragmentAndGetCompleteMessageIfExists(List<MbtMBusFragment> mBusFragmentBuffer, MbtIncomingMBusFragment mBusFragment, out MBusMessage completeMBusMessage )
        {
            completeMBusMessage = null;
            mBusFragmentBuffer.Add(mBusFragment);
            if (mBusFragment.IsMessageComplete)
            {
                completeMBusMessage = new MBusMessage(mBusFragmentBuffer);
                mBusFragmentBuffer.Clear();
                return true;
            }

            if (mBusFragment.IsFaulty)
            {
                mBusFragmentBuffer.Clear();
            }

            return false;
        }

        public void MBusTunnel_OnMbtMessageReceived(object sender, MbtMessageReceivedEventArgs e)
        {
            // Other message types, such as status or mirror responses, are ignored here.
            if (e.Message is MbtIncomingMBusFragment mBusFragment)
            {
                if (AddFragmentAndGetCompleteMessageIfExists(_fragmentBuffer, mBusFragment, out var completeMessage))
                {
                    FireMBusMessageReceivedEvent(completeMessage);
                }
            }
        }

        private void FireMBusMessageReceivedEvent(MBusMessage message)
        {
            // The null-conditional call reads the delegate once, so a handler removed between the
            // check and the call does not cause a null invocation.
            OnMBusMessageReceived?.Invoke(this, new MBusMessageReceivedEventArgs(message));
        }

        public MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout)
        {
            // The reply handler is attached before sending, so a reply that arrives quickly
            // is still received.
            return WaitForMBusMessage(timeout, () => SendMBusMessageAsync(mBusMessage));
        }

        public MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout, out long elapsedMilliseconds)
        {
            // Times the whole round trip, the sending of all fragments plus the wait. If the wait
            // times out, the TimeoutException propagates and no elapsed value reaches the caller.
            var watch = new Stopwatch();
            watch.Start();
            var message = SendMBusMessage(mBusMessage, timeout);
            elapsedMilliseconds = watch.ElapsedMilliseconds;
            return message;
        }

        public void SendMBusMessageAsync(MBusMessage mBusMessage)
        {
            // Fragments go to the tunnel's SendMbtMessageAsync in list order, and this method
            // waits for no reply.
            foreach (var fragment in mBusMessage.Fragments)
            {
                MBusTunnel.SendMbtMessageAsync(fragment);
            }
        }

        /// <summary>
        /// Attaches the caller's handler before the check, so the result is stored before the wait
        /// is released, and both before afterSubscribe runs. Throws TimeoutException when nothing
        /// matching arrives in time.
        /// </summary>
        private void SubscribeAndWaitForEvent<TEvent, TExpectedType>(ref EventHandler<TEvent> eventHandler,
            EventHandler<TEvent> handler, int timeout, Action afterSubscribe = null) where TEvent : EventArgs
        {
            // Once set, the event stays signalled, so a message that arrives before Wait begins
            // still releases it immediately.
            var resetEvent = new ManualResetEventSlim();
            EventHandler<TEvent> check = (o, args) =>
            {
                // Only MBusMessageReceivedEventArgs can signal: for any other TEvent, p is null
                // and the wait can only time out.
                var p = args as MBusMessageReceivedEventArgs;
                if (p?.Message is TExpectedType)
                {
                    resetEvent.Set();
                }
            };

            // eventHandler is passed by ref, so += and -= change this class's event field itself
            // rather than a local copy.
            eventHandler += handler;
            eventHandler += check;
            bool eventReceived;
            try
            {
                afterSubscribe?.Invoke();
                // With an int timeout, -1 waits forever and 0 checks once; ManualResetEventSlim
                // throws ArgumentOutOfRangeException for other negative values.
                eventReceived = resetEvent.Wait(timeout);
            }
            finally
            {
                // The finally block runs even when afterSubscribe throws, so a failed send leaves
                // no handlers attached.
                eventHandler -= check;
                eventHandler -= handler;
            }
            if (!eventReceived)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Public form with nothing to run after subscribing: it returns the next complete message
        /// raised by this instance or throws TimeoutException.
        /// </summary>
        public MBusMessage WaitForMBusMessage(int timeout) 
        {
            return WaitForMBusMessage(timeout, null);
        }

        private MBusMessage WaitForMBusMessage(int timeout, Action afterSubscribe)
        {
            // Takes the first complete message after subscribing, whether or not it answers a sent
            // request. A second message that arrives before the handlers are removed overwrites
            // Response.
            MBusMessage Response = null;

            EventHandler<MBusMessageReceivedEventArgs> handler = (sender, args) =>
            {
                Response = args.Message;
                Debug.WriteLine($"Received response at {DateTime.Now:HH:mm:ss.fff}");
            };
            SubscribeAndWaitForEvent<MBusMessageReceivedEventArgs, MBusMessage>(
                ref OnMBusMessageReceived,
                handler,
                timeout,
                afterSubscribe);

            return Response;
        }

        public IMBusTunnel MBusTunnel => _mBusTunnel;
    }
}
