/*
 * Keeps a link to an online server: Start launches a background thread that loops every 250 ms or
 * more. Each pass sends history, remote data, a configuration pack request, visualization, network
 * layout and message packs through the IProcessDataClient. After each step it reports the
 * connection state to the schema through OnServerIsConnected. Most sends walk the function block
 * tree recursively, starting at the schema's root block. A set of UTC tick fields records when
 * each step last ran, and these gate how often each step repeats; ResetTicks clears them. Start,
 * Stop and PingOnlineServer take StartLock, and each returns early while no schema has been set
 * through SetSchema.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using System.IO;

namespace Lorralor.Assemble.Model.Communication
{
    // ReSharper disable once InconsistentNaming
    public class CommClientMfc
    {
        /// <summary>
        /// Set through SetSchema; Start, Stop and PingOnlineServer log and return while it is null,
        /// and the data thread loop ends once it is null.
        /// </summary>
        private SchemaMfc _schema;
        /// <summary>
        /// Does every request and response exchange: ProcessType sends a message, then ResponseType
        /// and ResponseValue are read back. IsRunning and Trace simply forward to it.
        /// </summary>
        readonly private IProcessDataClient _pdc;
        private INetworkManager _networkManager;

        /// <summary>
        /// Called by ProcessConfigurationData with the body of a pack response. Its return value
        /// decides whether the configuration round counts as a success.
        /// </summary>
        public ConfigLoadedFunctionDelegate ConfigLoadedFunction;
        /// <summary>
        /// When false, the data thread puts off its first history send by five minutes instead of
        /// sending at once. The value is copied into the schema only when SetSchema runs.
        /// </summary>
        public bool SendStatisticAtRestart = true;

        /// <summary>
        /// Held around the body of Start, Stop and PingOnlineServer, so they never overlap one
        /// another. The finally blocks release it with Monitor.Exit.
        /// </summary>
        public TraceLockObject StartLock = new TraceLockObject(Reg.Get("MfcLockStart"));

        private Thread _dataThread;

        public Thread DataThread
        {
            get { return _dataThread; }
        }

        /// <summary>
        /// True only while Start is inside its lock, between its checks and its finally block.
        /// </summary>
        private bool _isStarting;
        
        /// <summary>
        /// Starts true. It goes false when a history send fails, which makes the next loop pass
        /// retry history without waiting the usual five minutes.
        /// </summary>
        private bool _isIrritated = true;

        public bool IsStarting
        {
            get { return _isStarting; }
        }
        
        public bool IsRunning
        {
            get { return _pdc.IsRunning; }
        }

        public bool Trace
        {
            get
            {
                return _pdc.Trace;
            }
            set
            {
                _pdc.Trace = value;
            }
        }

        /// <summary>
        /// Set to the current time after each configuration pack that succeeds, and also by
        /// ResetCommonTicks.
        /// </summary>
        public long LastConfigSucceeded = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Updated at the start of each loop pass and after each send. While history is pending,
        /// the data thread compares it with the time the thread started plus 30 seconds.
        /// </summary>
        private long _serverIsBusyUtc;

        /// <summary>
        /// Time of the last remote data and pack round. ResetCommonTicks sets it to now, so after a
        /// start the first round waits a full ClientRequestInterval unless SendRemoteDataNow is
        /// set.
        /// </summary>
        private long _uxiPartUtc;

        /// <summary>
        /// A value of 0 makes the next pass send the initial visualization. After that it is set to
        /// DateTime.MaxValue.Ticks, so time alone never triggers the send again.
        /// </summary>
        private long _visualizationPackUtc;
        
        /// <summary>
        /// Time of the last online visualization send. It gates the next one to once per
        /// OnlineVisualInterval seconds.
        /// </summary>
        private long _metaPackUtc;

        private long _messagePackUtc;

        /// <summary>
        /// Neither reset method touches this field. So after a restart within 12 hours of the last
        /// layout send, the layout is not sent again until the 12 hours have passed.
        /// </summary>
        private long _hardwareLayoutUtc;

        /// <summary>
        /// Time of the last full visualization attempt. It is zeroed on failure so the next trigger
        /// is not held back by the 10-minute gate.
        /// </summary>
        private long _initialPackUtc;

        /// <summary>
        /// Time of the last history send. History is sent again once 3,000,000,000 ticks (300 s)
        /// have passed.
        /// </summary>
        private long _intermittentUtc;

        public long StartConfigSucceeded;

        /// <summary>
        /// Holds the pack request made by the data thread. Start creates it, Stop sets it to null,
        /// and the loop creates it again whenever it is null while running.
        /// </summary>
        private ConfigPack _pack;

        /// <summary>
        /// Used by the pack, hardware file, layout, remote and history sends, all of which run on
        /// the data thread.
        /// </summary>
        readonly private SerializeMfc _serializer = new SerializeMfc(true);

        /// <summary>
        /// Filled with the serialized GUID and version on the first ping only. Later pings resend
        /// the same bytes.
        /// </summary>
        readonly private MemoryStream _onlineMemoryStream = new MemoryStream();

        /// <summary>
        /// Throttles the "already started" logs in Start. It begins at 10, so the first rejected
        /// call logs. The first real start resets it to 0, and it grows by one only on each later
        /// real start, so rejected calls stay silent until it reaches 10 again.
        /// </summary>
        private byte _intermittentTick = 10;

        /// <summary>
        /// Each ...Show counter begins at 10, logs when it is 10 or more, then drops to 0 and
        /// counts up once per round. So a round is logged once every 11 rounds: at 10, and then
        /// again after ten more.
        /// </summary>
        private int MfcSendMsgShow = 10;

        private int MfcSendVisualShow = 10;

        private int MfcPackShow = 10;

        private int MfcSendRemoteShow = 10;

        /// <summary>
        /// Result of the most recent history pack send. While it is false, and for 30 seconds after
        /// the thread starts, each pass only retries history.
        /// </summary>
        private bool _historySent = true;

        public INetworkManager NetworkManager
        {
            get
            {
                return _networkManager;
            }
        }

        public CommClientMfc(IProcessDataClient pdc, INetworkManager networkManager)
        {
            // Both start-up times begin equal to the value LastConfigSucceeded got when the field
            // was initialized.
            StartConfigSucceeded = LastConfigSucceeded;
            _pdc = pdc;
            _networkManager = networkManager;
        }

        /// <summary>
        /// Model Schema vasıtasıyla atanır
        /// </summary>
        /// <param name="schema"></param>
        public void SetSchema(SchemaMfc schema)
        {
            // A null schema is accepted, which leaves the client inert. The flag is copied now, so
            // changing SendStatisticAtRestart later does not reach this schema.
            _schema = schema;
            if (_schema != null)
            {
                _schema.SendStatisticAtRestart = SendStatisticAtRestart;
            }
        }
        public void RefreshVersion(string version)
        {
            // Only a ProcessDataOnline client gets the ping. The version argument is not passed
            // on.
            if(_pdc is ProcessDataOnline)
            {
                ((ProcessDataOnline)_pdc).PingOnlineServer();
            }
        }
        public void PingOnlineServer(string version)
        {
            // Checked before taking the lock, unlike Start, which checks after.
            if (_schema == null)
            {
                LogMfc.Debug(Reg.Get("MfcBadSchema"));
                return;
            }

            MonitorExt.Enter2(StartLock, _schema);
            
            try
            {
                Thread.Sleep(1);
                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcEfoProcess"));
                // The payload is built once: the ControlSystemGuid followed by the version. A
                // later call with a different version still sends the bytes cached on the first
                // call.
                if (_onlineMemoryStream.Length == 0)
                {
                    SerializeMfc serializer = new SerializeMfc(true);
                    
                    _onlineMemoryStream.Write(serializer.SerializeString(_schema.ControlSystemGuid));
                    _onlineMemoryStream.Write(serializer.SerializeString(version));
                }

                // Sends a Ping10 message. Any exception from the ping is swallowed, and the lock
                // is still released in finally.
                _pdc.ProcessType(MessageType.Ping10, _onlineMemoryStream.ToArray(), String.Empty);

                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcEfoProcessed"));
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(StartLock);
            }
        }
        /// <summary>
        /// Starts the data client and the data thread under StartLock. It does nothing when there
        /// is no schema, when the client is already running, when another start is under way, or
        /// when an older data thread is still alive.
        /// </summary>
        public void Start()
        {
            MonitorExt.Enter2(StartLock, _schema);
            try
            {
                if (_schema == null)
                {
                    LogMfc.Debug(Reg.Get("MfcBadSchema"));
                    return;
                }

                if (IsRunning)
                {
                    if (_intermittentTick >= 10)
                    {
                        LogMfc.Debug(Reg.Get("MfcStartedAlready"));
                    }

                    return;
                }

                if (_isStarting)
                {
                    if (_intermittentTick >= 10)
                    {
                        LogMfc.Debug(Reg.Get("MfcClientStaratingAlready"));
                    }

                    return;
                }

                if (_dataThread != null && _dataThread.IsAlive)
                {
                    if (_intermittentTick >= 10)
                    {
                        LogMfc.Debug(Reg.Get("swiSwiSwi"));
                    }

                    return;
                }

                // Counts real starts. After a reset to 0, the "already" logs above stay silent
                // until ten more starts bring the counter back to 10.
                if (_intermittentTick >= 10)
                {
                    _intermittentTick = 0;
                }
                else
                {
                    _intermittentTick++;
                }

                _isStarting = true;

                _schema.SendMessage2Online = true;

                // The data client is started before the thread is created, because the thread's
                // loop runs only while IsRunning reads true from _pdc.
                _pdc.Start();

                _pack = new ConfigPack(_schema.FunctionBlock.Guid, _schema.ControlSystemGuid);
                
                // Zeroes the send times so history, messages and visualization go out on the first
                // pass. The pack request time is set to now, and the loop waits a full interval
                // from it.
                ResetCommonTicks();

                // Forces SendInitialRoutineCheck on the first loop pass.
                _visualizationPackUtc = 0;

                _dataThread = new Thread(ExecuteDataThread);

                _dataThread.Name = Reg.Get("MfcDataThread");
                // Below-normal priority lets the sends yield to other work.
                _dataThread.Priority = ThreadPriority.BelowNormal;
                _dataThread.Start();

               MsgMfc.SendMessage(_schema, SystemMessageId.SystemNotificationSucceeded, new string[] { Reg.Get("MfcStarted") });
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, Reg.Get("MfcStarting"), ex);
            }
            finally
            {
                // Cleared in finally, so a failed start does not block later Start calls.
                _isStarting = false;
                Monitor.Exit(StartLock);
            }
        }

        /// <summary>
        /// Disables online sending, stops the data client and waits for the data thread to finish.
        /// It always reports the server as disconnected at the end.
        /// </summary>
        public void Stop()
        {
            if (_schema == null)
            {
                LogMfc.Debug(Reg.Get("MfcSchemaMissing"));
                return;
            }

            // When the client is not running, it returns before taking the lock or reporting a
            // disconnect.
            if (!IsRunning)
            {
                LogMfc.Debug(Reg.Get("swiV123osifiwv"));
                return;
            }
            MonitorExt.Enter2(StartLock, _schema);
            try
            {
                // The flags are turned off first, so the data thread skips history, message and
                // visualization work while it winds down.
                _schema.SendHistory2Online = false;

                _schema.SendMessage2Online = false;

                _schema.SendVisual2Online = false;

                _pdc.Stop();

                // The data thread sees a null pack and creates it again only while IsRunning is
                // still true.
                _pack = null;

                MsgMfc.SendTraceMessage(_schema, Reg.Get("swiV123osidftfwv"));

                int i = 0;

                // Polls up to 20 times, 500 ms apart, which gives the thread about 10 seconds to
                // leave its loop on its own.
                while (i < 20 && _dataThread != null && _dataThread.IsAlive)
                {
                    LogMfc.Debug(Reg.Get("MfcDataThreadWaitingEnd") + i);
                    Thread.Sleep(500);
                    i++;
                }

                if (i >= 20 && _dataThread != null && _dataThread.IsAlive)
                {
                    LogMfc.Debug(Reg.Get("MfcDataThreadWaitingEndFix"));
                    // Interrupt raises ThreadInterruptedException at the thread's next blocking
                    // sleep or wait. The loop catches it and exits. If the thread is not blocked
                    // at this moment, Join waits for it with no time limit.
                    _dataThread.Interrupt();
                    if (_dataThread.ThreadState != ThreadState.WaitSleepJoin)
                    {
                        LogMfc.Debug(Reg.Get("MfcDataThreadWaitingEndFix2"));
                        _dataThread.Join();
                    }
                    Thread.Sleep(1000);
                }

                LogMfc.Debug(Reg.Get("swiV123osiminuzasiovwv"));
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema,Reg.Get("swiphsifiwv"), ex);
            }
            finally
            {
                // The lock is released before the disconnect is reported. A failure while
                // reporting is itself reported rather than thrown.
                Monitor.Exit(StartLock);
                try
                {
                    _schema.OnServerIsConnected(false);
                    LEDReder.SetState(LEDBERT.ONLINE, false);
                }
                catch (Exception e)
                {
                   MsgMfc.SendExceptionMessage(_schema,Reg.Get("jfksjf"), e);
                }
            }
        }

        /// <summary>
        /// Body of the data thread. Each pass runs these steps in order: history, a pending-history
        /// gate, remote data and pack request, visualization, network layout every 12 hours,
        /// messages, then a sleep that pads the pass to 250 ms. It checks IsRunning between steps,
        /// so a stop ends the pass early.
        /// </summary>
        private void ExecuteDataThread()
        {
            int timeOutCount = 0;

            // With SendStatisticAtRestart false, this sets the history time to now, which delays
            // the first history send by 300 s. Otherwise the 0 left by ResetCommonTicks sends it
            // on the first pass.
            if (!SendStatisticAtRestart)
            {
                _intermittentUtc = DateTime.UtcNow.Ticks;
            }

            // Sets the end of a 30-second start-up window. Inside it, a failed history send blocks
            // the other steps.
            long now = DateTime.UtcNow.AddSeconds(30).Ticks;

            long sayfaBasi = now;
            
            int step;

            bool firstTime = true;

            bool interrupted = false;
            
            LogMfc.Debug(Reg.Get("fwoiviwosj") + Trace);

            while (IsRunning && interrupted == false && _schema != null)
            {
                try
                {
                    _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                    
                    step = 0;
                    
                    now = DateTime.UtcNow.Ticks;
                    
                    if (Trace)
                    {
                        LogMfc.Debug(Reg.Get("MfcTicksPtTracy") + (IsRunning ? Reg.Get("og0lwq") : Reg.Get("mp")));
                    }

                    // timeOutCount tags the current step (1 history, 3 remote, 4 pack, 5 visual, 6
                    // layout, 2 messages) so the catch below can log where the pass failed.
                    timeOutCount = 1;

                    if (Trace) LogMfc.Debug(Reg.Get("MfcPtTrSendHistory2") + _schema.SendHistory2Online + Reg.Get("MfcPtTrToBreak") + 300 + Reg.Get("MfcPtTrTimeOut") + step);

                    if (_schema.SendHistory2Online)
                    {
                        // 3,000,000,000 ticks is 300 s. History also goes out at once when the
                        // schema reports it full, or when the last attempt failed (_isIrritated
                        // false).
                        if (_intermittentUtc + 3000000000L < DateTime.UtcNow.Ticks || _schema.HistoryIsFull || !_isIrritated)
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("Mfcmotto") + (_schema.HistoryIsFull ? Reg.Get("fullDolonÖtesiKaç") : String.Empty) + (_isIrritated ? String.Empty : Reg.Get("sactınınÖtesiKaç")) + step);

                            if (_schema.HistoryIsFull) _schema.HistoryIsFull = false;

                            _intermittentUtc = DateTime.UtcNow.Ticks;

                            // Tries to walk the whole tree within a 500 ms deadline. Any block
                            // whose pack is older than 300000 ms (5 minutes), or over its
                            // FullLimit, is sent.
                            if (SendOnlineHistoryData(300000, DateTime.UtcNow.AddMilliseconds(500)))
                            {
                                _isIrritated = true;
                                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcbirdDeğildir"));
                            }
                            else
                            {
                                _isIrritated = false;
                            }

                            _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                        }
                    }

                    // Example: if the thread starts at T, the window ends at T+30 s. A failed
                    // history send at T+5 s makes each pass sleep 250 ms and retry only history
                    // until T+30 s. After that, _serverIsBusyUtc is past the window and the pass
                    // goes on.
                    if (!_historySent && _serverIsBusyUtc < sayfaBasi)
                    {
                        if (Trace) LogMfc.Debug(Reg.Get("MfcHistoryPending"));
                        Thread.Sleep(250);
                        continue;
                    }

                    if (!IsRunning) break;

                    // Runs at once when SendRemoteDataNow is set. Otherwise it runs every
                    // ClientRequestInterval seconds, counted at 10,000,000 ticks per second.
                    if (_schema.SendRemoteDataNow || _uxiPartUtc + (10000000L * ConstMfc.ClientRequestInterval) < DateTime.UtcNow.Ticks)
                    {
                        _uxiPartUtc = DateTime.UtcNow.Ticks;

                        timeOutCount = 3;

                        // Remote data is sent only when it was asked for or the schema has some.
                        // The pack request below runs every round either way.
                        if (_schema.SendRemoteDataNow || _schema.HasRemoteData)
                        {
                            _schema.SendRemoteDataNow = false;

                            SendUxiPart();

                            _serverIsBusyUtc = DateTime.UtcNow.Ticks;

                            if (MfcSendRemoteShow >= 10)
                            {
                                MfcSendRemoteShow = 0;
                            }
                            else
                            {
                                MfcSendRemoteShow++;
                            }
                        }

                        // Dividing ticks by 10,000 gives milliseconds. step is measured from the
                        // start of the pass, stepUxi from the start of this round, so stepUxi
                        // above 3000 means the remote send took over 3 s.
                        step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                        int stepUxi = (int)((DateTime.UtcNow.Ticks - _uxiPartUtc) / 10000);

                        timeOutCount = 4;

                        if (_pack == null && IsRunning)
                        {
                            _pack = new ConfigPack(_schema.FunctionBlock.Guid, _schema.ControlSystemGuid);
                        }

                        if (_pack != null)
                        {
                            if (MfcPackShow >= 10 || stepUxi > 3000)
                            {
                                LogMfc.Debug(DateTime.UtcNow + Reg.Get("Mfclllrr") + step + Reg.Get("MfcStepUxi") + stepUxi + Reg.Get("plcc"));
                            }

                            byte[] data;

                            using (MemoryTributary host = new MemoryTributary())
                            {
                                _pack.Serialize(_serializer, host);

                                data = host.ToArray();
                            }

                            _pdc.ProcessType(MessageType.FunctionBlockPackRequest, data, String.Empty);

                            // Success needs both a FunctionBlockPackResponse and a true result
                            // from ProcessConfigurationData.
                            if (_pdc.ResponseType == MessageType.FunctionBlockPackResponse && ProcessConfigurationData())
                            {
                                _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                                LastConfigSucceeded = DateTime.UtcNow.Ticks;
                                if (MfcPackShow >= 10)
                                {
                                    LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcSPACKedÖtesiKaç") + 10);
                                }

                                // The hardware configuration file follows the first successful
                                // pack. It is tried again after each successful pack until it
                                // succeeds once for this thread.
                                if (firstTime)
                                {
                                    LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcR3r3"));

                                    if (SendHardwareConfigurationFile())
                                    {
                                        LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcR3Success"));
                                        firstTime = false;
                                    }
                                    else
                                    {
                                        LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcR3Errir"));
                                    }
                                }

                                LEDReder.SetState(LEDBERT.ONLINE, true);

                                _schema.OnServerIsConnected(true);
                            }
                            else
                            {
                                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcPackFailed"));
                                LEDReder.StartBlink(LEDBERT.ONLINE);
                                _schema.OnServerIsConnected(false);
                            }

                            // Stop can set _pack to null while this thread runs, so it is checked
                            // again before Clear empties it for the next round.
                            if (_pack != null) _pack.Clear();
                            if (MfcPackShow >= 10)
                            {
                                MfcPackShow = 0;
                            }
                            else
                            {
                                MfcPackShow++;
                            }
                            Thread.Sleep(1);
                        }
                        _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                    }

                    if (!IsRunning) break;

                    step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                    timeOutCount = 5;

                    // Runs when _visualizationPackUtc is 0 after a reset, when the client reports
                    // an abort, or when the schema asks for a full pack. Setting the time to
                    // DateTime.MaxValue.Ticks leaves the last two as the only triggers.
                    if (DateTime.UtcNow.Ticks > _visualizationPackUtc || _pdc.Aborted || _schema.SendFullVisualizationPack)
                    {
                        _pdc.Aborted = false;
                        _visualizationPackUtc = DateTime.MaxValue.Ticks;
                        SendInitialRoutineCheck();
                        _schema.SendFullVisualizationPack = false;
                        _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        // Otherwise visualization data goes out once per OnlineVisualInterval
                        // seconds, but only while visual sending is on or the schema has important
                        // live data.
                        if (_metaPackUtc + (10000000L * ConstMfc.OnlineVisualInterval) < DateTime.UtcNow.Ticks && (_schema.SendVisual2Online || _schema.HasImportantLiveData))
                        {
                            _metaPackUtc = DateTime.UtcNow.Ticks;

                            if (MfcSendVisualShow >= 10)
                            {
                                LogMfc.Debug(Reg.Get("MfcAOT3") + step);
                            }

                            if (SendOnlineVisualizationData())
                            {
                                if (MfcSendVisualShow >= 10)
                                {
                                    LogMfc.Debug(Reg.Get("MfcFOT") + 10);
                                }
                            }
                            else
                            {
                                LogMfc.Debug(Reg.Get("MfcWTF"));
                                LEDReder.StartBlink(LEDBERT.ONLINE);
                                _schema.OnServerIsConnected(false);
                            }

                            _serverIsBusyUtc = DateTime.UtcNow.Ticks;

                            if (MfcSendVisualShow >= 10)
                            {
                                MfcSendVisualShow = 0;
                            }
                            else
                            {
                                MfcSendVisualShow++;
                            }

                            ThreadManager.Wait4Single();
                        }
                    }

                    if (!IsRunning) break;

                    step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                    timeOutCount = 6;

                    // 432,000,000,000 ticks is 43,200 s, or 12 hours. A value of 0 makes the first
                    // pass send the layout.
                    if (_hardwareLayoutUtc + 432000000000L < DateTime.UtcNow.Ticks)
                    {
                        _hardwareLayoutUtc = DateTime.UtcNow.Ticks;
                        ThreadManager.Wait4Single();
                        LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcSVCP") + step);
                        if (SendHardwareLayoutChanged())
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcGG"));
                        }
                        else
                        {
                            LEDReder.StartBlink(LEDBERT.ONLINE);
                            _schema.OnServerIsConnected(false);
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcH$*K"));
                        }

                        _serverIsBusyUtc = DateTime.UtcNow.Ticks;
                    }

                    if (!IsRunning) break;

                    step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                    timeOutCount = 2;

                    // With visual sending on, messages follow the visualization interval;
                    // otherwise they go every 300,000,000 ticks (30 s). Single and multi messages
                    // are sent together in the same step.
                    long delay = (_schema.SendVisual2Online) ? (10000000L * ConstMfc.OnlineVisualInterval) : 300000000L;

                    if (_messagePackUtc + delay < DateTime.UtcNow.Ticks)
                    {
                        ThreadManager.Wait4Single();
                        _messagePackUtc = DateTime.UtcNow.Ticks;
                        if (MfcSendMsgShow >= 10)
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcAOM3") + step);
                        }
                        if (SendMessageData())
                        {
                            if (MfcSendMsgShow >= 10)
                            {
                                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcFOM") + 10);
                            }
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcKMF"));
                            LEDReder.StartBlink(LEDBERT.ONLINE);
                            _schema.OnServerIsConnected(false);
                        }

                        _serverIsBusyUtc = DateTime.UtcNow.Ticks;

                        step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                        if (MfcSendMsgShow >= 10)
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcAOMM3") + step);
                        }
                        if (SendMultiMessageData())
                        {
                            if (MfcSendMsgShow >= 10)
                            {
                                LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcFOMM") + 10);
                            }
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcKMMF"));
                            LEDReder.StartBlink(LEDBERT.ONLINE);
                            _schema.OnServerIsConnected(false);
                        }
                        _serverIsBusyUtc = DateTime.UtcNow.Ticks;

                        if (MfcSendMsgShow >= 10)
                        {
                            MfcSendMsgShow = 0;
                        }
                        else
                        {
                            MfcSendMsgShow++;
                        }

                        ThreadManager.Wait4Single();
                    }

                    if (!IsRunning) break;

                    step = (int)((DateTime.UtcNow.Ticks - now) / 10000);

                    // Pads each pass to 250 ms. For example, step 80 gives a sleep of 170 ms.
                    // Passes over 27,000 ms are logged even without Trace.
                    if (step < 250)
                    {
                        if (Trace) LogMfc.Debug(Reg.Get("kldkfsdf") + (250 - step));
                        Thread.Sleep(250 - step);
                    }
                    else if (Trace || step > 27000)
                    {
                        LogMfc.Debug(Reg.Get("MfcKSW3") + step + Reg.Get("plcc"));
                    }
                }
                catch (ThreadInterruptedException)
                {
                    LogMfc.Debug(Reg.Get("MfcIMRDE"));
                    interrupted = true;
                }
                catch (ThreadAbortException)
                {
                    LogMfc.Debug(Reg.Get("3 shanes"));
                    interrupted = true;
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc(Reg.Get("ewr3") + timeOutCount, ex);
                    _pdc.Stop();
                    _pdc.Start();
                }
            }

            // On exit the client is stopped and the tick fields are reset, so a later Start begins
            // from a clean schedule.
            _pdc.Stop();
            ResetTicks();
            MsgMfc.SendTraceMessage(_schema, Reg.Get("wfidoifScZp"));
        }

        /// <summary>
        /// Asks the server for the hardware configuration file. For schemas with VersionNumber
        /// below 21, the request carries version 1. Success means the reply type is
        /// HardwareConfigurationFileResponse.
        /// </summary>
        private bool SendHardwareConfigurationFile()
        {
            PointsInformation configResponse = new PointsInformation(true);
            if(_schema != null && _schema.VersionNumber < 21)
            {
                configResponse.SetVersion(1);
            }

            byte[] body;
            using (new MemoryStream())
            {
                body = _serializer.Serialize(configResponse);
            }

            _pdc.ProcessType(MessageType.HardwareConfigurationFileRequest, body, String.Empty);
            
            if (_pdc.ResponseType == MessageType.HardwareConfigurationFileResponse)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Passes the pack response body to ConfigLoadedFunction and returns its verdict. A body of
        /// one byte or less, or a missing delegate, gives false. Exceptions are reported to the
        /// schema and also give false.
        /// </summary>
        public virtual bool ProcessConfigurationData()
        {
            ThreadManager.Wait4Single();
            try
            {
                if (_pdc.ResponseValue.Length > 1 && ConfigLoadedFunction != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream(_pdc.ResponseValue))
                    {
                        return ConfigLoadedFunction(memoryStream);
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema,Reg.Get("MfcSchemaChecl"), ex);
            }

            return false;
        }

        private bool SendUxiPart()
        {
            return SendUxiPart(_schema.FunctionBlock);
        }

        /// <summary>
        /// Sends the remote data pack of this block and of every block below it. Every block is
        /// tried even after a failure, and the result is false if any send failed. A block with an
        /// empty pack counts as a success.
        /// </summary>
        private bool SendUxiPart(FunctionBlockMfc functionBlock)
        {
            bool hata = true;

            if (functionBlock.Packs.RemoteDataPack.Count > 0)
            {
                hata = functionBlock.Packs.RemoteDataPack.SendToDataClient(MessageType.RemoteDataRequest, _serializer, _pdc, String.Empty);

                if (!hata) LogMfc.Debug(DateTime.UtcNow + Reg.Get("MfcSURErr") + functionBlock.Guid + Reg.Get("ed432") + functionBlock.Packs.RemoteDataPack.Count + Reg.Get("fwn") + functionBlock.Packs.RemoteDataPack.LastSerializedUtc);
            }

            for (int listeSayisi = functionBlock.FunctionBlockList.Count, i = 0; i < listeSayisi; i++)
            {
                FunctionBlockMfc functionBlockSub = functionBlock.FunctionBlockList.Values[i];
                if (!SendUxiPart(functionBlockSub)) hata = false;
            }

            return hata;
        }

        /// <summary>
        /// Reads the network configuration from NetworkManager and sends it as a
        /// NetworkConfigurationRequest. Only a HardwareConfigurationFileResponse reply counts as
        /// success. Exceptions are logged and give false.
        /// </summary>
        private bool SendHardwareLayoutChanged()
        {
            try
            {
                NetworkConfiguration networkConfiguration = new NetworkConfiguration();

                networkConfiguration = NetworkManager.ReadConfig();
                byte[] body;
                using (MemoryStream host = new MemoryStream())
                {
                    body = _serializer.Serialize(networkConfiguration);

                }
                _pdc.ProcessType(MessageType.NetworkConfigurationRequest, body, String.Empty);

                if (_pdc.ResponseType == MessageType.HardwareConfigurationFileResponse)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogMfc.Debug(Reg.Get("MfcAAHD") + ex.Message);
                return false;
            }
        }
        
        private bool SendOnlineHistoryData(int interval, DateTime timeOutUtc)
        {
            return SendOnlineHistoryData(_schema.FunctionBlock, interval, timeOutUtc);
        }

        /// <summary>
        /// Walks the tree depth-first and stops at the first failure or once timeOutUtc has passed,
        /// returning false in both cases. Blocks that are not yet due are skipped but still count
        /// as success.
        /// </summary>
        private bool SendOnlineHistoryData(FunctionBlockMfc functionBlock, int interval, DateTime timeOutUtc)
        {
            if (DateTime.UtcNow > timeOutUtc)
            {
                return false;
            }

            if (functionBlock.Packs.OnlineHistoryPack.LastSerializedUtc.AddMilliseconds(interval) < DateTime.UtcNow || functionBlock.Packs.OnlineHistoryPack.Count > functionBlock.Packs.OnlineHistoryPack.FullLimit)
            {
                if (functionBlock.Schema.Trace)
                {
                    LogMfc.Debug(Reg.Get("MfcYaD") + functionBlock.Packs.OnlineHistoryPack.Count + Reg.Get("Mfc9gg84009g") + functionBlock.Name + Reg.Get("fif45gv") + functionBlock.Packs.OnlineHistoryPack.LastSerializedUtc);
                }

                // _historySent keeps the result of the last pack actually sent, which the data
                // loop then reads. FullInitialPack is cleared whether the send worked or not.
                _historySent = functionBlock.Packs.OnlineHistoryPack.SendToDataClient(MessageType.SendOnlineHistoryDataRequest, _serializer, _pdc, String.Empty);

                functionBlock.Packs.OnlineHistoryPack.FullInitialPack = false;

                if (!_historySent)
                {
                    return false;
                }
            }

            for (int listeSayisi = functionBlock.FunctionBlockList.Count, i = 0; i < listeSayisi; i++)
            {
                FunctionBlockMfc functionBlockSub = functionBlock.FunctionBlockList.Values[i];
                if (!SendOnlineHistoryData(functionBlockSub, interval, timeOutUtc))
                {
                    return false;
                }
            }

            return true;
        }
      
        /// <summary>
        /// Sends the full visualization through the schema. It is held back if the last attempt was
        /// within 10 minutes, unless a full pack was asked for.
        /// </summary>
        private void SendInitialRoutineCheck()
        {
            long initialTime = _initialPackUtc;

            //      Startupdan sonra ağır olduğumuz için InitialPack gönderilmesini erteliyorum
            if (initialTime < DateTime.UtcNow.AddMinutes(-10).Ticks || _schema.SendFullVisualizationPack)
            {
                _initialPackUtc = DateTime.UtcNow.Ticks;
                            
                LogMfc.Debug(Reg.Get("MfcFV"));

                SerializeMfc serializer = new SerializeMfc(true);

                if (_schema.SendVisualizationDataOnline(_pdc, Trace, serializer, String.Empty))
                {
                    LogMfc.Debug(Reg.Get("MfcFVSXD"));
                }
                else
                {
                    // Zeroing the time lets the next trigger retry at once. The data loop only
                    // triggers again on an abort or a full-pack request, because
                    // _visualizationPackUtc is now at its maximum.
                    _initialPackUtc = 0;
                    LogMfc.Debug(Reg.Get("MfcFVFailedI"));
                }
            }
        }

        /// <summary>
        /// Sends the schema-level visualization pack, then the pack of each block in the tree. It
        /// returns false if any of them failed, but every one is still tried.
        /// </summary>
        public bool SendOnlineVisualizationData()
        {
            SerializeMfc serializer = new SerializeMfc(true);

            bool hata = _schema.Packs.OnlineVisualizationPack.SendToDataClient(MessageType.OnlineVisualizationDataRequest,
                                                   serializer, _pdc, String.Empty);
            
            if (!SendOnlineVisualizationData(_schema.FunctionBlock)) hata = false;

            return hata;
        }

        private bool SendOnlineVisualizationData(FunctionBlockMfc functionBlock)
        {
            // Each block first gathers its live values through GetVisualOnline, then sends its
            // pack.
            functionBlock.GetVisualOnline();

            SerializeMfc serializer = new SerializeMfc(true);

            bool hata = functionBlock.Packs.OnlineVisualizationPack.SendToDataClient(MessageType.OnlineVisualizationDataRequest, serializer, _pdc, String.Empty);

            for (int listeSayisi = functionBlock.FunctionBlockList.Count, i = 0; i < listeSayisi; i++)
            {
                FunctionBlockMfc functionBlockSub = functionBlock.FunctionBlockList.Values[i];
                if (!SendOnlineVisualizationData(functionBlockSub)) hata = false;
            }

            return hata;
        }

        /// <summary>
        /// Tüm FunctionBlock içindeki PointGuidchange tetikleme paketleri, Message paketleri, 
        /// Pseudo Message paketleri, Message CancelMessage paketleri Online Servera gönderilir.
        /// </summary>
        /// <returns></returns>
        public bool SendMessageData()
        {
            // The schema-level pack goes first, then the pack of each block in the tree. Every
            // pack is tried, and one failure makes the result false.
            MessagePack messagePack = _schema.Packs.OnlineMessagePack;

            bool basarili = SendMessagingDataOnlinePipe(messagePack);

            if (!SendMessageData(_schema.FunctionBlock)) basarili = false;
            return basarili;
        }

        public bool SendMultiMessageData()
        {
            MultiMessagePack multiMessagePack = _schema.Packs.OnlineMultiMessagePack;

            bool basarili = SendMultiMessageOnlinePipe(multiMessagePack);

            if (!SendMultiMessageData(_schema.FunctionBlock)) basarili = false;
            return basarili;
        }

        /// <summary>
        /// hata holds success here. Child blocks are still sent after this block fails.
        /// </summary>
        private bool SendMessageData(FunctionBlockMfc functionBlock)
        {
            bool hata = SendMessagingDataOnlinePipe(functionBlock.Packs.OnlineMessagePack);

            for (int listeSayisi = functionBlock.FunctionBlockList.Count, i = 0; i < listeSayisi; i++)
            {
                FunctionBlockMfc functionBlockSub = functionBlock.FunctionBlockList.Values[i];
                if (!SendMessageData(functionBlockSub)) hata = false;
            }

            return hata;
        }
        
        private bool SendMultiMessageData(FunctionBlockMfc functionBlock)
        {
            bool hata = SendMultiMessageOnlinePipe(functionBlock.Packs.OnlineMultiMessagePack);

            for (int listeSayisi = functionBlock.FunctionBlockList.Count, i = 0; i < listeSayisi; i++)
            {
                FunctionBlockMfc functionBlockSub = functionBlock.FunctionBlockList.Values[i];
                if (!SendMultiMessageData(functionBlockSub)) hata = false;
            }

            return hata;
        }

        /// <summary>
        /// SerializeBegin and the commit or rollback that follows it form a pair. A failed send
        /// rolls back, so the messages stay in the pack and go out again in the next message round.
        /// An empty pack sends nothing and counts as success.
        /// </summary>
        private bool SendMessagingDataOnlinePipe(MessagePack messagePack)
        {
            if (messagePack.Count > 0)
            {
                SerializeMfc serializer = new SerializeMfc(true);
                byte[] serializedData = messagePack.SerializeBegin(serializer);

                _pdc.ProcessType(MessageType.MessageWithParameterRequest, serializedData, String.Empty);

                // A HardwareConfigurationFileResponse reply is the one treated as acceptance here.
                if (_pdc.ResponseType == MessageType.HardwareConfigurationFileResponse)
                {
                    messagePack.SerializeCommit();
                    return true;
                }
                else
                {
                    messagePack.SerializeRollback();
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Same begin, commit and rollback pattern for multi messages, sent as a
        /// MultiMessageRequest.
        /// </summary>
        private bool SendMultiMessageOnlinePipe(MultiMessagePack messagePack)
        {
            if (messagePack.Count > 0)
            {
                SerializeMfc serializer = new SerializeMfc(true);
                byte[] serializedData = messagePack.SerializeBegin(serializer);

                _pdc.ProcessType(MessageType.MultiMessageRequest, serializedData, String.Empty);

                if (_pdc.ResponseType == MessageType.HardwareConfigurationFileResponse)
                {
                    messagePack.SerializeCommit();
                    return true;
                }
                else
                {
                    messagePack.SerializeRollback();
                    return false;
                }

            }
            return true;
        }
        /// <summary>
        /// Also clears the visualization time, so the initial visualization check runs again on the
        /// next pass.
        /// </summary>
        public void ResetTicks()
        {
            ResetCommonTicks();
            _visualizationPackUtc = 0;
        }

        /// <summary>
        /// Zeroed times make history, messages, visualization and the initial pack due on the next
        /// pass. The pack request time is set to now, so it waits a full interval. The hardware
        /// layout time is left alone.
        /// </summary>
        private void ResetCommonTicks()
        {
            _intermittentUtc = 0;
            _messagePackUtc = 0;
            _metaPackUtc = 0;
            _initialPackUtc = 0;
            _serverIsBusyUtc = 0;
            _uxiPartUtc = DateTime.UtcNow.Ticks;
            LastConfigSucceeded = DateTime.UtcNow.Ticks;
            StartConfigSucceeded = LastConfigSucceeded;
        }
    }
}
