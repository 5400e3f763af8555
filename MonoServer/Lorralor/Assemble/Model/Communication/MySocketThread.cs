/*
 * Serves one accepted TCP connection. AcceptData loops over three steps: probe the socket, receive
 * one complete frame through ReceiveData, and dispatch it in ProcessCommand, which writes its
 * answers through SendData. The loop runs until the connection drops, aborting is set, or
 * _maxErrorCount failed commands occur in a row. ReceiveData fills ResponseType and ResponseValue,
 * and the dispatch switch reads them. Sends, Close and most handlers serialize on _syncRoot. Close
 * releases the socket, reports the client to MyServer once and sets IsAborting, which ends the
 * loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	public class MySocketThread : ProcessDataClientBase, IProcessDataClient
	{
		public MySocketThread()
		{
			// Registers this instance as the base class's data client, so the same object plays
			// both roles.
			this.DataClient = this;
		}

		public bool Trace
		{
			get
			{
				// True if tracing is on for the whole server or for this connection; the setter
				// changes only the local flag, so it cannot switch off server-wide tracing.
				return this.MyServer.Trace || base.Trace;
			}
			set
			{
				base.Trace = value;
			}
		}

		public bool Aborted
		{
			get
			{
				// Combines the server-wide abort with this connection's own flag; setting it
				// affects only the local flag.
				return this.MyServer.Aborted || this._aborted;
			}
			set
			{
				this._aborted = value;
			}
		}

		public bool IsRunning
		{
			get
			{
				return this.MyServer.IsRunning;
			}
		}

		public bool IsAborting
		{
			get
			{
				return this._isAborting;
			}
			set
			{
				this._isAborting = value;
			}
		}

		public bool IsAvailable(MessageType type)
		{
			// Requires the server running, the last CheckConnection probe positive and no abort in
			// progress; the answer is the same for every message type.
			return this.MyServer.IsRunning && this._isConnected && !this._isAborting;
		}

		public bool IsConnAlive
		{
			get
			{
				// Reflects the result of the last CheckConnection call, not a fresh probe of the
				// socket.
				return this._isConnected && !this._isAborting;
			}
		}

		public void AcceptData()
		{
			// The counter is static, so each accepted connection gets the next number in its MyId
			// across all instances.
			_connectionCounter++;
			// The cast needs MySocket to be set, connected and bound to an IP endpoint before
			// AcceptData is called.
			string remoteAddress = ((IPEndPoint)this.MySocket.RemoteEndPoint).Address.ToString();
			this.MyId = StringLookup.aj(-2118779668) + _connectionCounter.ToString() + StringLookup.aj(-2118779661) + remoteAddress + StringLookup.aj(-2118786294);
			try
			{
				if (this.Trace)
				{
					MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786302));
				}
				this._errorCount = 0;
				// A successful command resets the count, so only consecutive failures end the
				// loop; for example 9 failures then a success start again from 0, while 10
				// failures in a row exit.
				while (this._errorCount < this._maxErrorCount && !this._isAborting)
				{
					if (this.CheckConnection())
					{
						this.ReceiveData();
						if (this.ProcessCommand())
						{
							this._errorCount = 0;
							if (this.Trace)
							{
								MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786283));
							}
						}
						else
						{
							this._errorCount++;
							if (this.Trace)
							{
								MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786231) + this._errorCount.ToString() + StringLookup.aj(-2118786194));
							}
							// With this one-second pause, exhausting the error budget of 10 takes
							// at least ten seconds.
							Thread.Sleep(1000);
						}
					}
					else
					{
						if (this.Trace)
						{
							MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786192));
						}
						// A lost connection ends the loop through the aborting flag rather than
						// through the error count.
						this._isAborting = true;
					}
				}
				if (this._isAborting)
				{
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786143));
					}
					else
					{
						LogMfc.Debug(DateTime.Now.ToString() + StringLookup.aj(-2118786124) + this.MyId + StringLookup.aj(-2118786143));
					}
				}
				else
				{
					// Reached only when the loop ended because the error budget was used up.
					MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786100) + this._errorCount.ToString());
				}
			}
			catch (ThreadInterruptedException)
			{
				if (this.Trace)
				{
					MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786075));
				}
				// An interrupted thread returns at once and skips the Close below.
				return;
			}
			catch (SocketException socketException)
			{
				MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786552) + socketException.ErrorCode.ToString());
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + StringLookup.aj(-2118786520), ex);
			}
			// Normal exits, socket errors and other exceptions all reach this Close, which
			// releases the socket and reports the client to the server.
			this.Close();
			if (this.Trace)
			{
				MsgMfc.SendTraceMessage(this.Schema, this.MyId + StringLookup.aj(-2118786502));
			}
		}

		/// <summary>
		/// Probes the socket with a 500 ms timeout and stores the result in _isConnected, which
		/// IsAvailable and IsConnAlive read; any exception leaves the result false.
		/// </summary>
		private bool CheckConnection()
		{
			if (this.MySocket == null || this._isAborting)
			{
				return false;
			}
			bool connected = false;
			try
			{
				connected = SocketMfc.IsConnected(this.MySocket, 500);
			}
			catch (SocketException socketException)
			{
				// No report is made once closing has started, because the socket is then expected
				// to fail.
				if (!this._isAborting && this.MySocket != null)
				{
					MsgMfc.SendExceptionMessage(this.Schema, this.MyId + StringLookup.aj(-2118786481) + socketException.ErrorCode.ToString(), socketException);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + StringLookup.aj(-2118786460), ex);
			}
			this._isConnected = connected;
			return connected;
		}

		public override void SendLoadAnswer(bool successfully)
		{
			try
			{
				if (this.CheckConnection())
				{
					base.SendLoadAnswer(successfully);
				}
			}
			catch (Exception)
			{
				// A failed answer uses up the whole error budget, so AcceptData leaves its loop
				// and SendData refuses further sends.
				this._errorCount = this._maxErrorCount;
			}
		}

		protected override void SendConfigResult(bool successfully)
		{
			// If the probe fails, the config result is dropped and nothing is sent.
			if (this.CheckConnection())
			{
				base.SendConfigResult(successfully);
			}
		}

		/// <summary>
		/// Returns false for a null payload, a missing socket or an exhausted error budget;
		/// otherwise it sends under _syncRoot and returns the result of SendPrefix. An exception
		/// closes the connection and returns false.
		/// </summary>
		public override bool SendData(MessageType type, byte[] dataBytes)
		{
			ThreadManager.Wait4Single();
			if (dataBytes == null)
			{
				LogMfc.Debug(this.MyId + StringLookup.aj(-2118786417) + type.ToString());
				return false;
			}
			MonitorExt.Enter(this._syncRoot);
			bool sent = false;
			try
			{
				if (this.Trace)
				{
					int length = 0;
					if (dataBytes != null)
					{
						length = dataBytes.Length;
					}
					MsgMfc.SendMessage(this.Schema, SystemMessageId.NetSndMsgSending, new string[]
					{
						this.MyId,
						type.ToString() + StringLookup.aj(-2118786387) + length.ToString() + StringLookup.aj(-2118786294)
					});
				}
				if (this.MySocket != null)
				{
					if (this._errorCount >= this._maxErrorCount)
					{
						return false;
					}
					byte[] encryptedData = this.EncryptDataIfPossible(dataBytes);
					// The message type is narrowed to one prefix byte, and SendPrefix receives the
					// buffer by ref, so it may replace it.
					sent = ApplicationLayerTransmitionControl.SendPrefix(this.MySocket, (byte)type, ref encryptedData);
				}
			}
			catch (Exception ex)
			{
				// The report names ResponseType, the last received request, not the type being
				// sent.
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + StringLookup.aj(-2118786371) + this.ResponseType.ToString() + StringLookup.aj(-2118786294), ex);
				this.Close();
				LogMfc.Debug(this.MyId + StringLookup.aj(-2118786366));
			}
			finally
			{
				MonitorExt.Exit(this._syncRoot);
			}
			ThreadManager.Wait4Single();
			return sent;
		}

		/// <summary>
		/// Used as the before-commit callback for visualization data. It forwards only the items
		/// marked WasSerialized to the server, with this client as the source and the pack's start
		/// ticks and control system guid; if no item qualifies, the server is not called.
		/// </summary>
		private void DistributeDeltaVisuDataToAllClients(DataPack deltaPack)
		{
			System.Collections.ArrayList arrayList = new System.Collections.ArrayList(deltaPack.Count);
			for (int i = 0; i < deltaPack.Count; i++)
			{
				DataItem dataItem = deltaPack.Peek(i);
				if (dataItem.WasSerialized)
				{
					arrayList.Add(dataItem);
				}
			}
			if (arrayList.Count > 0)
			{
				this.MyServer.Append2DataPacks(arrayList, this, deltaPack.StartTicks, deltaPack.ControlSystemGuid);
			}
		}

		/// <summary>
		/// Message counterpart of DistributeDeltaVisuDataToAllClients: it filters on WasSerialized
		/// and skips the server call when nothing qualifies.
		/// </summary>
		private void DistributeDeltaMessageDataToAllClients(MessagePack messagePack)
		{
			System.Collections.ArrayList arrayList = new System.Collections.ArrayList(messagePack.Count);
			for (int i = 0; i < messagePack.Count; i++)
			{
				MessageItem messageItem = messagePack.Peek(i);
				if (messageItem.WasSerialized)
				{
					arrayList.Add(messageItem);
				}
			}
			if (arrayList.Count > 0)
			{
				this.MyServer.Append2MessagePacks(arrayList, this, messagePack.ControlSystemGuid);
			}
		}

		/// <summary>
		/// Dispatches on ResponseType, which ReceiveData set. A true result resets AcceptData's
		/// error count and false adds to it. Handled requests reach result = true;
		/// DisconnectRequest, Fail and unknown types return false, and Ok returns true. Any
		/// exception sends Fail to the peer and returns false.
		/// </summary>
		private bool ProcessCommand()
		{
			SerializeMfc serializeMfc = new SerializeMfc(true);
			bool result;
			try
			{
				switch (this.ResponseType)
				{
				case MessageType.NetSnd:
					// Marks the connection as a net client before the base handler processes the
					// request.
					this.IsNetClient = true;
					this.ProcessResponseNetSnd();
					break;
				case MessageType.ComVersionAnswer:
					// Once version negotiation succeeds and a schema exists, it pushes the
					// visualization date as an IsOfflineVisuAvailable item.
					if (this.ProcessResponseComVersionRequest() && this.Schema != null)
					{
						DateTime visualizationDate = Futus.ModulIO.GetVisualizationDate();
						LogMfc.Debug("IsOfflineVisuAvailableRequest-UseVersion --> sending available ERP-Date = " + visualizationDate.ToString());
						this.Schema.Packs.SendVisualOffline(new DataItem(ConfigProperties.IsOfflineVisuAvailable, this._serializer.SerializeDateTime(visualizationDate), this.Schema.ControlSystemGuid), true);
					}
					break;
				case MessageType.PingRequest:
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " PingRequest outside processRequest");
					}
					this.SendData(MessageType.PingAnswer, new byte[0]);
					break;
				case MessageType.DisconnectRequest:
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " DisconnectRequest outside processRequest");
					}
					// Close sets IsAborting, so besides counting as a failure this request ends
					// the AcceptData loop.
					this.Close();
					result = false;
					return result;
				case MessageType.SchemaAnswer:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						if (this.Trace)
						{
							MsgMfc.SendTraceMessage(this.Schema, this.MyId + " SchemaAnswer processing start");
						}
						// The loading client is recorded on the server before the server is told
						// that the schema has arrived.
						this.MyServer.SchemaLoadClient = this;
						this.MyServer.OnSchemaLoaded(this.ResponseValue);
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.GetSchemaRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						if (this.Trace)
						{
							MsgMfc.SendTraceMessage(this.Schema, this.MyId + " SchemaRequest processing start");
						}
						this.SendData(MessageType.SchemaAnswer, Futus.ModulIO.LoadVisualization());
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.SaveRssSchemaToFileRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						if (this.Trace)
						{
							MsgMfc.SendTraceMessage(this.Schema, this.MyId + " SaveRssSchemaToFileRequest processing start");
						}
						bool canContinue = Futus.ModulIO.SaveRssSchema(this.ResponseValue).CanContinue;
						if (canContinue)
						{
							this.SendData(MessageType.SaveRssSchemaToFileAnswer, new byte[]
							{
								1
							});
						}
						else
						{
							this.SendData(MessageType.SaveRssSchemaToFileAnswer, new byte[1]);
						}
						// The answer is followed after 300 ms by SendDisconnect, which closes the
						// connection, so this request normally ends the session.
						Thread.Sleep(300);
						this.SendDisconnect();
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.GetRssSchemaRequest:
					MonitorExt.Enter2(this._syncRoot, this.Schema);
					try
					{
						if (this.Trace)
						{
							MsgMfc.SendTraceMessage(this.Schema, this.MyId + " GetRssSchemaRequest processing start");
						}
						// Answers with the SaveRssSchemaToFileRequest message type, carrying the
						// loaded schema as payload.
						this.SendData(MessageType.SaveRssSchemaToFileRequest, Futus.ModulIO.LoadRssSchema());
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.ResetFlashRequest:
					FlashMfc.ResetFlash();
					this.SendData(MessageType.ResetFlashAnswer, new byte[0]);
					break;
				case MessageType.SetWatchdogIntervalRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						MemoryStream memoryStream = new MemoryStream(this.ResponseValue);
						int interval;
						try
						{
							// The payload holds one serialized count, which is cast to int and
							// used as the new interval.
							interval = (int)this._serializer.DeSerializeCount(memoryStream);
							this.MyServer.OnWatchdogIntervalChanged(interval);
						}
						finally
						{
							memoryStream.Dispose();
						}
						this.SendData(MessageType.SetWatchdogIntervalAnswer, new byte[0]);
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.IsOfflineVisuAvailableRequest:
					// Data is served only when the schema is loaded, not loading, running, and the
					// server is not blocking visualization; otherwise the peer gets NotReady.
					if (this.Schema != null && !this.Schema.IsLoading && this.Schema.IsRunning && !this.MyServer.BlockVisualizationData)
					{
						MonitorExt.Enter(this._syncRoot);
						try
						{
							this.MyServer.SetSchemaSendVisuOn(this);
							// Chooses among three branches. The first request, or one after a
							// FullOfflineDataRequest set AppDataOnly, gets a full dump. A request
							// with no pending delta fetches fresh data, and the distribute
							// callback passes the serialized items on to the other clients.
							// Otherwise the pending DeltaPack is flushed. Example: after a
							// FullOfflineDataRequest, the next request here takes the full-load
							// branch and clears both flags.
							if (this.IsFirstVisualizationRequest || this.AppDataOnly)
							{
								this.AppDataOnly = false;
								this.IsFirstVisualizationRequest = false;
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> full data load");
								}
								this.Schema.SendVisualizationDataOffline(this, this.Trace, serializeMfc, string.Empty, false);
							}
							else if (this.DeltaPack == null || this.DeltaPack.Count < 1)
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> fetching Data");
								}
								this.SendOfflineVisualizationData(new DataPack.BeforeCommitFunctionDelegate(this.DistributeDeltaVisuDataToAllClients), false);
							}
							else
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> delta data");
								}
								this.DeltaPack.SendToDataClient(MessageType.IsOfflineVisuAvailableAnswer, serializeMfc, this, string.Empty, null);
							}
						}
						finally
						{
							MonitorExt.Exit(this._syncRoot);
						}
						// Ok follows the data as a completion marker for the peer.
						this.SendData(MessageType.Ok, new byte[0]);
					}
					else
					{
						this.SendData(MessageType.NotReady, new byte[0]);
					}
					break;
				case MessageType.FullOfflineDataRequest:
					if (this.Schema != null && !this.Schema.IsLoading && this.Schema.IsRunning && !this.MyServer.BlockVisualizationData)
					{
						MonitorExt.Enter(this._syncRoot);
						try
						{
							// Setting AppDataOnly makes the next IsOfflineVisuAvailableRequest do
							// a full load; this branch passes true as the last argument where that
							// one passes false.
							this.AppDataOnly = true;
							this.MyServer.SetSchemaSendVisuOn(this);
							if (this.IsFirstVisualizationRequest)
							{
								this.IsFirstVisualizationRequest = false;
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> full data load");
								}
								this.Schema.SendVisualizationDataOffline(this, this.Trace, serializeMfc, string.Empty, true);
							}
							else if (this.DeltaPack == null || this.DeltaPack.Count < 1)
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> fetching Data");
								}
								this.SendOfflineVisualizationData(new DataPack.BeforeCommitFunctionDelegate(this.DistributeDeltaVisuDataToAllClients), true);
							}
							else
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "IsOfflineVisuAvailableRequest --> delta data");
								}
								// The delta is flushed with the IsOfflineVisuAvailableAnswer type,
								// the same as in the plain visualization request.
								this.DeltaPack.SendToDataClient(MessageType.IsOfflineVisuAvailableAnswer, serializeMfc, this, string.Empty, null);
							}
						}
						finally
						{
							MonitorExt.Exit(this._syncRoot);
						}
						this.SendData(MessageType.Ok, new byte[0]);
					}
					else
					{
						this.SendData(MessageType.NotReady, new byte[0]);
					}
					break;
				case MessageType.ConfigRequest:
				{
					// Config is accepted only while a schema exists and is not loading; it does
					// not need to be running.
					if (this.Schema == null || this.Schema.IsLoading)
					{
						this.SendData(MessageType.NotReady, new byte[0]);
					}
					else
					{
						MonitorExt.Enter(this._syncRoot);
						try
						{
							// The server's load result decides whether a success or failure answer
							// is sent.
							this.SendConfigResult(this.MyServer.OnConfigLoaded(this.ResponseValue));
						}
						finally
						{
							MonitorExt.Exit(this._syncRoot);
						}
					}
					break;
				}
				case MessageType.OtherMessagesRequest:
					if (this.Schema != null && !this.Schema.IsLoading)
					{
						MonitorExt.Enter(this._syncRoot);
						try
						{
							this.MyServer.SetSchemaSendMsgOn(this);
							// A pending message pack is flushed; otherwise fresh messages are
							// fetched, and the callback shares the serialized ones with the other
							// clients.
							if (this.MessagePack != null && this.MessagePack.Count > 0)
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "OtherMessagesRequest --> send distribution");
								}
								this.MessagePack.SendToDataClient(serializeMfc, this, string.Empty, null);
							}
							else
							{
								if (this.Trace)
								{
									LogMfc.Debug(this.MyId + "OtherMessagesRequest --> fetching Data and send it");
								}
								this.SendMessageData(new MessagePack.BeforeCommitFunctionDelegate(this.DistributeDeltaMessageDataToAllClients));
							}
						}
						finally
						{
							MonitorExt.Exit(this._syncRoot);
						}
						this.SendData(MessageType.Ok, new byte[0]);
					}
					else
					{
						this.SendData(MessageType.NotReady, new byte[0]);
					}
					break;
				case MessageType.GetAllFlashDataRequest:
					if (this.Schema != null && !this.Schema.IsLoading)
					{
						MonitorExt.Enter(this._syncRoot);
						try
						{
							ConfigPack configPack = new ConfigPack();
							configPack.ControlSystemGuid = this.Schema.ControlSystemGuid;
							LogMfc.Debug("ResponseType.GetAllFlashDataRequest pack");
							this.Schema.GetAllFlashData(configPack);
							LogMfc.Debug("ResponseType.GetAllFlashDataRequest ->send");
							// The collected flash data goes back under the ConfigRequest message
							// type.
							this.SendData(MessageType.ConfigRequest, serializeMfc.Serialize(configPack));
						}
						finally
						{
							MonitorExt.Exit(this._syncRoot);
						}
					}
					else
					{
						this.SendData(MessageType.NotReady, new byte[0]);
					}
					break;
				case MessageType.LicenseRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						PointsInformation pointsInformation;
						// A non-empty request gets the current status: activation comes from the
						// delegate, false when none is set, and the CID comes from a file, empty
						// when the file is missing. An empty request gets a PointsInformation
						// built with true and set to version 1.
						if (this.ResponseValue != null && this.ResponseValue.Length != 0)
						{
							bool isLicenseActive = this.IsLicenseActiveFunction != null && this.IsLicenseActiveFunction();
							pointsInformation = new PointsInformation(false);
							if (File.Exists(StringLookup.aj(-2118785261)))
							{
								pointsInformation.CID = File.ReadAllText(StringLookup.aj(-2118785261));
							}
							else
							{
								pointsInformation.CID = string.Empty;
							}
							pointsInformation.IsActivated = isLicenseActive;
						}
						else
						{
							pointsInformation = new PointsInformation(true);
							pointsInformation.SetVersion(1);
						}
						this.SendData(MessageType.LicenseAnswer, serializeMfc.Serialize(pointsInformation));
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.LicenseAnswer:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						try
						{
							// Merges the received payload with a 24-hour span. Exceptions are
							// caught here and answered with Fail, so the command still counts as
							// processed.
							Pools.MergeSdPoolWithTime(this.ResponseValue, new TimeSpan(24, 0, 0));
							this.SendData(MessageType.Ok, new byte[0]);
							LogMfc.Debug("LicenseAnswer OK");
						}
						catch (Exception ex)
						{
							LogMfc.Debug("LicenseAnswer error" + ex.Message);
							this.SendData(MessageType.Fail, new byte[0]);
						}
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.LicenseKeyRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						try
						{
							MemoryStream memoryStream = new MemoryStream(this.ResponseValue);
							try
							{
								// The key is read as a serialized byte array, saved, and then the
								// server is told that the key changed; any error answers Fail
								// instead of Ok.
								LicenseKey.SaveNewKey(this._serializer.DeSerializeByteArray(memoryStream));
								this.MyServer.OnLicenseKeyChanged();
							}
							finally
							{
								memoryStream.Dispose();
							}
							this.SendData(MessageType.Ok, new byte[0]);
							LogMfc.Debug(StringLookup.aj(-2118785210));
						}
						catch (Exception ex)
						{
							LogMfc.Debug(StringLookup.aj(-2118785170) + ex.Message);
							this.SendData(MessageType.Fail, new byte[0]);
						}
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.GetNetworkConfigurationRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						NetworkConfiguration networkConfiguration = new NetworkConfiguration();
						// The newly constructed instance is replaced at once by the configuration
						// read from the network manager.
						networkConfiguration = this.MyServer.NetworkManager.ReadConfig();
						this.SendData(MessageType.SetNetworkConfigurationRequest, serializeMfc.Serialize(networkConfiguration));
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.SetNetworkConfigurationRequest:
					MonitorExt.Enter(this._syncRoot);
					try
					{
						MemoryStream memoryStream = new MemoryStream(this.ResponseValue);
						try
						{
							NetworkConfiguration networkConfiguration = new NetworkConfiguration();
							// The configuration is deserialized in place from the payload and
							// handed to the server before Ok is sent.
							networkConfiguration.DeSerialize(this._serializer, memoryStream);
							this.MyServer.OnNetworkConfigChanged(networkConfiguration);
						}
						finally
						{
							memoryStream.Dispose();
						}
						this.SendData(MessageType.Ok, new byte[0]);
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.SetSystemToD:
					LogMfc.Debug("MySocketThread.ProcessCommand --> ResponseType.SetSystemToD:");
					MonitorExt.Enter(this._syncRoot);
					try
					{
						MemoryStream memoryStream = new MemoryStream(this.ResponseValue);
						DateTime dateTime;
						try
						{
							// The payload is deserialized as a DateTime and passed to the server
							// before Ok is sent.
							dateTime = (DateTime)this._serializer.DeSerialize(memoryStream, typeof(DateTime));
							this.MyServer.OnTimeChanged(dateTime);
						}
						finally
						{
							memoryStream.Dispose();
						}
						this.SendData(MessageType.Ok, new byte[0]);
					}
					finally
					{
						MonitorExt.Exit(this._syncRoot);
					}
					break;
				case MessageType.Fail:
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " Fail received");
					}
					// A Fail from the peer counts as a failed command in AcceptData.
					result = false;
					return result;
				case MessageType.Ok:
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " Ok received");
					}
					result = true;
					return result;
				default:
					// Unknown types are traced even when tracing is off, and they count as
					// failures.
					MsgMfc.SendTraceMessage(this.Schema, this.MyId + " unknown request: " + this.ResponseType.ToString());
					result = false;
					return result;
				}
				result = true;
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + "Error in processCommand: " + this.ResponseType.ToString() + " ", ex);
				this.SendData(MessageType.Fail, new byte[0]);
				result = false;
			}
			finally
			{
				serializeMfc = null;
			}
			return result;
		}

		/// <summary>
		/// Runs one exchange started from this side: it sends, then waits for the reply with a 60 s
		/// timeout instead of 10 s. The finally block restores the default even on exceptions. A
		/// DisconnectRequest reply closes the connection, and a failed send marks the response as
		/// failed.
		/// </summary>
		public virtual void ProcessType(MessageType type, byte[] data, string remoteAddress)
		{
			try
			{
				this._sendReceiveTimeout = 60000;
				if (this.SendData(type, data))
				{
					this.ReceiveData();
					if (this.ResponseType == MessageType.DisconnectRequest)
					{
						this.Close();
					}
				}
				else
				{
					this.ResponseFailed();
				}
			}
			finally
			{
				this._sendReceiveTimeout = 10000;
			}
		}

		/// <summary>
		/// Reads a first chunk and marks the response failed if that chunk is empty or failed.
		/// Otherwise it appends chunks until a complete integrated frame is present; for example,
		/// reads of 1000, 1000 and 200 bytes loop twice before extraction. A chunk that fails in
		/// the middle of a frame throws and is reported as a failed response.
		/// </summary>
		private void ReceiveData()
		{
			bool flag = true;
			byte[] array = this.ReceiveData(out flag);
			if (array.Length != 0 && flag)
			{
				try
				{
					while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(array))
					{
						byte[] array2 = this.ReceiveData(out flag);
						if (array2.Length == 0 || !flag)
						{
							throw new InvalidOperationException(this.MyId + " ReceiveData(): integrity data not received.");
						}
						array = array.AddByteArrays(array2);
					}
					// Strips the framing, and GetResponseTypeAndValue then sets ResponseType and
					// ResponseValue from the payload.
					array = ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref array);
					this.GetResponseTypeAndValue(array);
					return;
				}
				catch (Exception ex)
				{
					MsgMfc.SendExceptionMessage(this.Schema, this.MyId + " ReceiveData error", ex);
					this.ResponseFailed();
					return;
				}
			}
			this.ResponseFailed();
		}

		/// <summary>
		/// Returns an empty array with false when there is no socket or aborting is set. Otherwise
		/// an empty error string from Receive means success, and the wait uses _sendReceiveTimeout.
		/// </summary>
		private byte[] ReceiveData(out bool dataWasReceived)
		{
			byte[] result;
			if (this.MySocket == null || this.IsAborting)
			{
				result = new byte[0];
				dataWasReceived = false;
			}
			else
			{
				string error = SocketMfc.Receive(this.MySocket, this._sendReceiveTimeout, out result);
				if (error == string.Empty)
				{
					dataWasReceived = true;
					if (this.Trace)
					{
						int num = 0;
						if (result != null)
						{
							num = result.Length;
						}
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " ReceiveData(): " + num.ToString() + " Bytes received.");
					}
				}
				else
				{
					dataWasReceived = false;
					if (this.Trace)
					{
						MsgMfc.SendMessage(this.Schema, SystemMessageId.NetSndMsgReceivedFreak, new string[]
						{
							this.MyId,
							error
						}, true);
					}
				}
			}
			return result;
		}

		public void Stop()
		{
			LogMfc.Debug(DateTime.Now.ToString() + this.MyId + " --> Stop(): connection closed");
			// Stops the whole server, not only this connection, and then closes this socket.
			this.MyServer.Stop(StringLookup.aj(-2118785492));
			this.Close();
		}

		/// <summary>
		/// The parameter is ignored; both Start overloads only log.
		/// </summary>
		public void Start(object parameter)
		{
			this.Start();
		}

		public void Start()
		{
			LogMfc.Debug(DateTime.Now.ToString() + this.MyId + " --> Start(null)");
		}

		/// <summary>
		/// Can be called more than once: the socket is nulled even if closing it throws, so a later
		/// call skips ClosedClient and the server is told only once. IsAborting is set outside the
		/// lock on every call.
		/// </summary>
		public void Close()
		{
			MonitorExt.Enter(this._syncRoot);
			try
			{
				this._isConnected = false;
				if (this.MySocket != null)
				{
					try
					{
						this.MySocket.Close();
					}
					finally
					{
						this.MySocket = null;
					}
					if (this.Trace)
					{
						MsgMfc.SendTraceMessage(this.Schema, this.MyId + " --> is closed");
					}
					else
					{
						LogMfc.Debug(DateTime.Now.ToString() + " --> " + this.MyId + " is closed");
					}
					this.MyServer.ClosedClient(this);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + " closing error", ex);
			}
			finally
			{
				MonitorExt.Exit(this._syncRoot);
			}
			this.IsAborting = true;
		}

		public override void SendDisconnect()
		{
			MonitorExt.Enter(this._syncRoot);
			try
			{
				if (this.Trace)
				{
					MsgMfc.SendTraceMessage(this.Schema, this.MyId + " sending Disconnect");
				}
				// Sends DisconnectRequest, marks aborting so AcceptData stops, then waits one
				// second before closing the socket.
				this.SendData(MessageType.DisconnectRequest, new byte[0]);
				this._isAborting = true;
				Thread.Sleep(1000);
				this.Close();
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(this.Schema, this.MyId + " SendDisconnect", ex);
			}
			finally
			{
				MonitorExt.Exit(this._syncRoot);
			}
		}

		/// <summary>
		/// Queried by LicenseRequest; when null, the license is reported as not active.
		/// </summary>
		public CommServerMFTCP.IsLicenseActiveDelegate IsLicenseActiveFunction;

		/// <summary>
		/// Lock shared by sends, Close, SendDisconnect and most command handlers.
		/// </summary>
		private TraceLockObject _syncRoot = new TraceLockObject(StringLookup.aj(-2118779697));

		public Thread MyThread;

		public Socket MySocket;

		/// <summary>
		/// Number of consecutive failed commands, or the mark set by a failed load answer, at which
		/// the loop ends and sends stop.
		/// </summary>
		private int _maxErrorCount = 10;

		private int _errorCount;

		/// <summary>
		/// Receive timeout in milliseconds: 10 s by default, raised to 60 s during ProcessType.
		/// </summary>
		private int _sendReceiveTimeout = 10000;

		private bool _isAborting;

		private bool _isConnected;

		private static ulong _connectionCounter;

		public CommServerMFTCP MyServer;

		private bool _aborted;

		public bool IsVisualizing;

		public bool IsMessageing;

		public bool IsNetClient;

		/// <summary>
		/// Pending visualization delta; when it is empty, the request handlers fetch fresh data
		/// instead.
		/// </summary>
		public DataPack DeltaPack;

		public MessagePack MessagePack;
	}
}
