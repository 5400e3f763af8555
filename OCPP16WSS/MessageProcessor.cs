/*
 * Runs one WebSocket session for an OCPP 1.6 charge point. When the session opens, a background
 * task creates a charge point through the delegate and wraps it in a processor. That task then
 * connects the charge point, registers it with the manager and starts the processor's send loop.
 * Each incoming message first waits for that task to finish. Text goes to the processor, and its
 * reply, or failing that one queued outgoing message, is sent back. Closing the session cancels
 * the token shared with the processor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Velvodor.OCPP16.WSS
{

    public class MessageProcessor : WebSocketBehavior

    {
        public OCPP_Manager Manager { get; set; }
        /// <summary>
        /// Both properties must be set before the session opens. If either is null, Open returns
        /// without a processor, and every later message is dropped.
        /// </summary>
        public CreateNewChargePointDelegate CreateNewChargePointDelegate { get; set; }

        /// <summary>
        /// This token is handed to the processor and cancelled in OnClose, so the processor's work
        /// for this session is told to stop.
        /// </summary>
        CancellationTokenSource _cts = new CancellationTokenSource();
        OCPP_WssProcessor _processor;

        /// <summary>
        /// websocket-sharp drops a session whose first message arrives while OnOpen runs, so the
        /// charge point is set up beside it and the messages wait for that.
        /// </summary>
        Task _opened;

        protected override void OnOpen()
        {
            base.OnOpen();
            // Task.Run returns at once, so OnOpen finishes before setup does. Exceptions from
            // Open, such as the invalid-request one, stay in this task and are rethrown when
            // OnMessage waits on it.
            _opened = Task.Run(Open);
        }

        private void Open()
        {
            Console.WriteLine("OCPP_WssServer client connected: " + this.Context.UserEndPoint?.ToString());

            if (!this.Context.IsWebSocketRequest)
                throw new InvalidOperationException("OCPP_WssServer invalid request!");

            if (this.CreateNewChargePointDelegate == null || Manager == null)
            {
                Console.WriteLine("OCPP_WssServer manager or Delegate ist null " + this.Context.UserEndPoint?.ToString());  
                return;
            }

            // The charge point is created with two empty strings. Its ID is checked only after
            // ConnectClient has run.
            IOCPP_ChargingPoint newChargePoint = CreateNewChargePointDelegate.Invoke(Manager, string.Empty, string.Empty);  

            _processor = new OCPP_WssProcessor(newChargePoint, _cts.Token);
            // A failed connect leaves the charge point unregistered while the processor stays set
            // for later messages.
            // The charge point is known by the central system's local name, port and path.
            string requestUri = OCPP_ConnectorServer.LocalHostName + ":" + Context.RequestUri.Port + Context.RequestUri.AbsolutePath;
            if (!_processor.ConnectClient(requestUri, Context.SecWebSocketProtocols, Context.SecWebSocketKey, Manager)) return;

            if (string.IsNullOrEmpty(newChargePoint.ChargePointID))
            {
                LogOCPP.Debug("OCPP_WssServer ChargePointID is empty!");
                return;
            }

            // Only server-side charge points get the state handler, which disposes them once their
            // client state reaches CLOSED.
            if (newChargePoint is IOCPP_ChargingPointServer cp)
                cp.ClientStateChanged += ActiveChargingPoint_ClientStateChanged;

            Manager.Register(newChargePoint);
            // The send loop's task is discarded, so faults in it are not observed here. The loop
            // uses this session's Send to reach the client.
            _ = _processor.SendLoop(Send);
        }

        /// <summary>
        /// OCPP_WssServer handle client errors
        /// </summary>
        protected override void OnError(ErrorEventArgs e)
        {
            if (e.Exception != null)
                LogOCPP.DebugExc("OCPP_WssServer EXCEPTION ", e.Exception);
            base.OnError(e);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            LogOCPP.Debug("OCPP_WssServer Close Code=" + e.Code + " Reason=" + e.Reason + (e.WasClean ? "clean" : "dirty"));
            // Only the token is cancelled here; the charge point stays registered with the
            // manager.
            _cts.Cancel();
            base.OnClose(e);
        }


        private void ActiveChargingPoint_ClientStateChanged(object sender, EventArgs args)
        {
            if (sender is IOCPP_ChargingPointServer server)
            {
                if (server.ClientState == ConnectionStates.CLOSED)
                {
                    // The handler is removed before Dispose so the disposed charge point no longer
                    // calls back into this session.
                    server.ClientStateChanged -= ActiveChargingPoint_ClientStateChanged;
                    server.Dispose();
                }
            }
            else
            {
                Console.WriteLine("OCPP_WssServer ServerStateChanged invalid sender!");
            }
        }


        protected override void OnMessage(MessageEventArgs e)
        {
            // This blocks the message until Open has finished. The field is null only if a message
            // arrives before OnOpen assigns it.
            _opened?.Wait();
            if (_processor == null)
            {
                Console.WriteLine("OCPP_WssServer processor is null");
                return;
            }

            if (e.IsText)
            {
                string e_data = e.Data;
                Console.WriteLine("OCPP_WssServer Received message: " + e_data);
                string responseString = _processor.ProcessMessageFromClient(e.Data);
                // When processing yields no reply, one queued outgoing message is sent in its
                // place, so each text frame sends at most one message.
                if (responseString == null) responseString = _processor.Send2ClientFromQueue();

                if (responseString != null)
                {
                    Send(responseString);
                }
            }
            else if (e.IsPing)
            {
                Console.WriteLine("OCPP_WssServer Received PING message");
                // Ping and binary frames are not passed to the processor; they only give a chance
                // to send one queued message.
                string responseString = _processor.Send2ClientFromQueue();
                if (responseString != null)
                {
                    Send(responseString);
                }
            }
            else if (e.IsBinary)
            {
                Console.WriteLine("OCPP_WssServer Received binary message len="+ e.RawData.Length);
                string responseString = _processor.Send2ClientFromQueue();
                if (responseString != null)
                {
                    Send(responseString);
                }
            }
        }
    }
}
