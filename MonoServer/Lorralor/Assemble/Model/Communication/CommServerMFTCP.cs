/*
 * Runs a blocking TCP accept loop that gives each connection its own MySocketThread and keeps all
 * of them in one shared list. Client threads report back through this object. ClosedClient removes
 * them, and the OnSchemaLoaded, OnFirmwareLoaded and OnConfigLoaded methods pass payloads on to
 * delegates set by the owner. Append2DataPacks and Append2MessagePacks copy updates into the
 * queues of the other clients. A client switches the schema flags SendVisual2Offline and
 * SendPortMessage2Offline on, and they go off when the last client that needs them closes. Start
 * blocks its caller until Stop or a thread interrupt ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication 
{
	public class CommServerMFTCP
	{
		public delegate bool SchemaLoadedFunctionDelegate (byte [] schema);
		public delegate bool FirmwareLoadedFunctionDelegate (byte[] firmware);

		public delegate bool IsLicenseActiveDelegate();
		public IsLicenseActiveDelegate IsLicenseActiveFunction;

		public SchemaLoadedFunctionDelegate     SchemaLoadedFunction;
		public FirmwareLoadedFunctionDelegate   FirmwareLoadedFunction;
		public ConfigLoadedFunctionDelegate     ConfigLoadedFunction;

        public event RssEventHandler WatchdogIntervalChanged;
        public event RssEventHandler NetworkConfigChanged;
        public event RssEventHandler TimeConfigChanged;
        public event RssEventHandler LicenseKeyChanged;

        // Added, removed and read by the accept thread and each client thread.
        private ArrayList  _clientSockets = ArrayList.Synchronized(new ArrayList ());

		public int ServerPort = ConstMfc.ServerPort;

		/// <summary>
		/// The client whose schema load is in progress. OnSchemaLoaded keeps only this client open,
		/// and SendLoadAnswer replies to it once and then clears it.
		/// </summary>
		public MySocketThread        SchemaLoadClient;      
		private bool _blockVisualizationData;
		private bool _trace;

		private Socket     _mySocket;

		public  SchemaMfc Schema;
		private byte[]     _schemaCache = new byte[0];
		private bool       _Running;
		private bool       _Aborted;
		private INetworkManager _networkManager;

	    public CommServerMFTCP(INetworkManager networkManager)
		{
			_networkManager = networkManager;
		}

		public bool BlockVisualizationData { get => _blockVisualizationData; set => _blockVisualizationData = value; }

        public bool Trace 
        { 
            get => _trace; 
            set 
            { 
                _trace = value;  
                // Changing Trace also passes the new value to every client already in the list.
                for (int i = 0; i < _clientSockets.Count; i++)
                {
                    var st = (MySocketThread)_clientSockets[i];
                    if (st != null)
                        st.Trace = _trace;
                }
            }
        }

		public bool IsRunning => _Running;

		public bool Aborted { get => _Aborted; set => _Aborted = value; }
		public INetworkManager NetworkManager => _networkManager;

		public virtual void Start ()
		{
			// _Running must be set before AcceptClients runs, because both its loop and its retry
			// path test it.
			_Running= true;
			AcceptClients();
		}

		/// <summary>
		/// Replaces any existing listening socket, then accepts connections until _Running is
		/// false. Each accepted socket gets a MySocketThread that shares the Schema, the license
		/// check and this server.
		/// </summary>
		private void AcceptClients()
		{
			CloseAcceptSocket();
			EstablishAcceptSocket();
			while(_Running )
			{
				try
				{
					if (Trace)
						MsgMfc.SendTraceMessage(Schema, "ServerBasis Start Acceptdata ");
					else
						LogMfc.Debug(DateTime.Now + " ServerBasis Start Acceptdata ");


					var aClientThread = new MySocketThread();
					aClientThread.IsLicenseActiveFunction = IsLicenseActiveFunction;
					// Blocks until a client connects. When Stop closes the socket this call
					// throws, and the general handler below finds _Running false, so the loop ends
					// without rebinding.
					var client = _mySocket.Accept();
					aClientThread.MySocket = client;
					aClientThread.Schema = Schema;
					aClientThread.MyServer = this;
					aClientThread.MyThread = new Thread(aClientThread.AcceptData);
					// The client is listed before its thread starts, so a thread that ends at once
					// can still be found and removed by ClosedClient.
					lock (_clientSockets)
						_clientSockets.Add(aClientThread);
					aClientThread.MyThread.Start();

				}
				catch (ThreadInterruptedException)
				{
					LogMfc.Debug("ServerBasis: AcceptData cancelled via:  ThreadInterruptedException, Close connecting Sockets");
					_Running = false;
				}
				catch (Exception ex)
				{
					// Any other failure rebuilds the listening socket after a 3 second pause,
					// unless the server was stopped in the meantime.
					MsgMfc.SendExceptionMessage(Schema, "ServerBasis: AcceptData, retry", ex);
					CloseAcceptSocket();
					Thread.Sleep(3000);
					if (_Running)
						EstablishAcceptSocket();
				}
			}
			if (Trace)
				MsgMfc.SendTraceMessage(Schema, "ServerBasis AcceptData stopped");
			else
				LogMfc.Debug(DateTime.Now + " ServerBasis AcceptData stopped");
		}

        public bool OnFirmwareLoaded (byte[] _responseValue)
		{
			// Returns false when no delegate is set; otherwise it returns the delegate's result.
			return FirmwareLoadedFunction != null && FirmwareLoadedFunction(_responseValue);
        }
		/// <summary>
		/// Closes every client except SchemaLoadClient before calling the schema delegate. The
		/// index moves only past the kept client. After a Close, the next entry is read at the same
		/// index, so the loop relies on Close removing that client from the list. If no delegate is
		/// set, nothing is closed and the result is false.
		/// </summary>
		public bool OnSchemaLoaded (byte[] _responseValue)
		{
			if (SchemaLoadedFunction !=  null)
			{
				var i =0;
				while (i < _clientSockets.Count && _clientSockets.Count > 0)
				{
					var st = (MySocketThread) _clientSockets [i];
					if (st == SchemaLoadClient)
					{
						LogMfc.Debug("client" + st.MyId + "state:schemaLoadingClient");
						i++;
					}
					else
					{
						LogMfc.Debug("client" + st.MyId + "state:schemaLoadingClient notstreq2");
						st.Close();
					}
				}
				if (Trace)
					MsgMfc.SendTraceMessage(Schema, "CommServerBase.OnSchemaLoaded before schemaLoadedFunction");
				return SchemaLoadedFunction(_responseValue);
			}
			return false;
		}


        /// <summary>
        /// Each On method raises its event only when it has subscribers; OnLicenseKeyChanged passes
        /// null as the argument.
        /// </summary>
        public void OnWatchdogIntervalChanged(int interval)
        {
            if (WatchdogIntervalChanged != null) WatchdogIntervalChanged(interval);
        }
        public void OnNetworkConfigChanged(NetworkConfiguration config)
        {
            if (NetworkConfigChanged != null) NetworkConfigChanged(config);
        }
        public void OnLicenseKeyChanged()
        {
            if (LicenseKeyChanged != null) LicenseKeyChanged(null);
        }
        public void OnTimeChanged(DateTime config)
        {
            if (TimeConfigChanged != null) TimeConfigChanged(config);
        }

        /// <summary>
        /// Retries without limit, every 10 seconds, until a socket is bound to ServerPort on all
        /// IPv4 interfaces and listening with a backlog of 10. The caller stays blocked until then.
        /// </summary>
        private void EstablishAcceptSocket()
		{
			var bindedToPort = false;
			while (!bindedToPort)
			{
				try
				{
					_mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					_mySocket.Bind(new IPEndPoint(IPAddress.Any, ServerPort));
					_mySocket.Listen(10);
					bindedToPort = true;
					if (Trace)
						LogMfc.Debug("ClientStream:new connection - listening on port ");
				}
				catch (SocketException ex)
				{
					MsgMfc.SendTraceMessage(Schema, "init:Server:SocketException " + ex.ErrorCode);
					Thread.Sleep(10000);
				}
				catch (Exception ex)
				{
					MsgMfc.SendExceptionMessage(Schema, "ServerBasis: initConnection always retry", ex);
					Thread.Sleep(10000);
				}
			}
		}
		private void CloseAcceptSocket() 
		{
			if (_mySocket != null)
			{
				try
				{
					_mySocket.Close();
					if (Trace)
						LogMfc.Debug(DateTime.Now + " Acceptsocket closed initialized. Object needs to reinitalisation ");
				}
				catch (Exception ex)
				{
					MsgMfc.SendExceptionMessage(Schema, "ServerBasis: stopAcceptingConnections ", ex);
				}
				finally
				{
					_mySocket = null;
				}
			}
		}
		/// <summary>
		/// Runs when a client ends. It removes the client, then turns off the schema's
		/// visualization or message flag only if this client used it and no remaining client still
		/// does. Errors are reported, not thrown.
		/// </summary>
		public void ClosedClient ( MySocketThread myth)
		{
			try
			{
				lock (_clientSockets)
					_clientSockets.Remove(myth);
				if (myth.IsVisualizing)
					SetSchemaSendVisuOff();
				if (myth.IsMessageing)
					SetSchemaSendMsgOff();
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(Schema, "ServerBasis: ClosedClient: ", ex);
			}
		}
		/// <summary>
		/// Marks the client as visualizing with a pending first request and turns the schema flag
		/// on. This is skipped when both client and schema are already on, so a running client's
		/// first-request flag is not set again.
		/// </summary>
		public void SetSchemaSendVisuOn ( MySocketThread myst )
		{
			if (!myst.IsVisualizing || !Schema.SendVisual2Offline)
			{
				myst.IsVisualizing = true;
				myst.IsFirstVisualizationRequest = true;
				Schema.SendVisual2Offline = true;
			}
		}

		/// <summary>
		/// Example: with two visualizing clients, closing one leaves the other in the list, so the
		/// loop returns early and SendVisual2Offline stays true. Closing the second one clears it.
		/// </summary>
		private void SetSchemaSendVisuOff ()
		{
			if (!Schema.SendVisual2Offline)
				return;
			for(var i=0; i<_clientSockets.Count; i++)
			{
				if(((MySocketThread)_clientSockets[i]).IsVisualizing)
					return;
			}
			Schema.SendVisual2Offline= false;
		}

		public void SetSchemaSendMsgOn ( MySocketThread myst )
		{
			if (!myst.IsMessageing || !Schema.SendPortMessage2Offline)
			{
				myst.IsMessageing = true;
				Schema.SendPortMessage2Offline = true;
			}
		}

		private void SetSchemaSendMsgOff ()
		{
			if (!Schema.SendPortMessage2Offline)
				return;
			for(var i=0; i<_clientSockets.Count; i++)
			{
				if(((MySocketThread)_clientSockets[i]).IsMessageing)
					return;
			}
			Schema.SendPortMessage2Offline= false;
		}
		/// <summary>
		/// Stops the accept loop, closes the listener, then closes the client at the head of the
		/// list until the list is empty. This again relies on Close removing each client.
		/// </summary>
		public void Stop (String from = "?")
		{
			MsgMfc.SendTraceMessage(Schema, "COMM FT reset -Stop Schema with socket close Socket, from: " + from);
			_Running = false;
			CloseAcceptSocket();
			while(_clientSockets.Count > 0)
			{
				((MySocketThread)_clientSockets[0]).Close();
			}
			if (Trace)
				MsgMfc.SendTraceMessage(Schema, "all MySocketThreads aborted");
		}
		public bool OnConfigLoaded (byte [] _responseValue)
		{
			if (ConfigLoadedFunction != null)
			{
				// The stream exists only while the delegate runs and is disposed when it returns,
				// so the delegate must not keep it.
				using (var ms = new MemoryStream(_responseValue))
					return ConfigLoadedFunction(ms);
			}
			return false;
		}

		public void SendLoadAnswer (bool success)
		{
			if (SchemaLoadClient!= null)
			{
				SchemaLoadClient.SendLoadAnswer (success);
				SchemaLoadClient= null;
			}
		}

		/// <summary>
		/// Closes only clients flagged IsNetClient; the others are stepped over by moving the index
		/// forward.
		/// </summary>
		public void   StopNetClients()
		{
			var i= 0;
			while(i< _clientSockets.Count && _clientSockets.Count > 0)
			{
				var st = (MySocketThread)_clientSockets[i];
				if (st.IsNetClient)
					st.Close();
				else
					i++;
			}
			if (Trace)
				MsgMfc.SendTraceMessage(Schema, "SERVER closed all Connections to Clients");
		}
		/// <summary>
		/// Copies each DataItem in ml into the DeltaPack of every other visualizing client, so the
		/// sender never receives its own updates. The list stays locked for the whole pass. A
		/// missing pack is created from the first item's FBGuid, so an empty ml fails for a client
		/// that has no pack yet. A failure for one client is logged, and the other clients are
		/// still served.
		/// </summary>
		public void Append2DataPacks (ArrayList ml, MySocketThread currentThread, long startTicks, String controlsystemID)
		{
			lock (_clientSockets)
			for(var i=0; i<_clientSockets.Count; i++)
			{
				var st= (MySocketThread)_clientSockets[i];
				if (st.IsVisualizing && st != currentThread)
				{
					try
					{
						if (st.DeltaPack == null)
							st.DeltaPack = new DataPack(true, 20, controlsystemID, ((DataItem)ml[0]).FBGuid);
						for (var k=0; k<ml.Count; k++)
						{
							var di = (DataItem) ml[k];
							// A new DataItem is made for each client, so clients never share
							// queued item instances. Its time comes from GetTimeTicks relative to
							// startTicks.
							st.DeltaPack.Enqueue(new DataItem(di.Property, di.Value, di.FBGuid, di.FBAddress, di.ConnectorID, di.ConnectionID, di.Modus), di.GetTimeTicks(startTicks), false);
						}
						if (Trace)
							LogMfc.Debug("SERVER, Append " + ml.Count + " Items for " + st.MyId + " count: " + st.DeltaPack.Count);
					}
					catch (Exception ex)
					{
						LogMfc.Debug("SERVER, Append " + ml.Count + " Items for " + st.MyId + " Error: " + ex.Message + " stackTrace: " + ex.StackTrace);
					}
				}
			}
		}
		/// <summary>
		/// Follows the same pattern for MessageItems, sending them to every other client that is
		/// messaging. A missing MessagePack is created from the first item's FBGuid and
		/// controlsystemID.
		/// </summary>
		public void Append2MessagePacks (ArrayList ml, MySocketThread currentThread, String controlsystemID)
		{
			lock (_clientSockets)
			for(var i=0; i<_clientSockets.Count; i++)
			{
				var st= (MySocketThread)_clientSockets[i];
				if (st.IsMessageing && st != currentThread)
				{
					try
					{
						if (st.MessagePack == null)
							st.MessagePack = new MessagePack(((MessageItem)ml[0]).FBGuid, controlsystemID);
						for (var k=0; k<ml.Count; k++)
						{
							var bi = (MessageItem) ml[k];
							st.MessagePack.Enqueue(new MessageItem(bi.ResultType, bi.FBGuid, bi.FBAddress, bi.ConnectorID, bi.ConnectorID, bi.MessageID, bi.MessageText, bi.StackTrace));
						}
						if (Trace)
							LogMfc.Debug("SERVER, Append " + ml.Count + " Items for " + st.MyId + " count: " + st.MessagePack.Count);
					}
					catch (Exception ex)
					{
						LogMfc.Debug("SERVER, Append " + ml.Count + " Items for " + st.MyId + " Error: " + ex.Message + " stackTrace: " + ex.StackTrace);
					}
				}
			}
		}
	}
}
