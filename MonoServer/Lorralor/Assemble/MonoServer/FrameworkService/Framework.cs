/*
 * Runs the service's lifecycle. Start builds the server and the online client, then launches a
 * worker loop and a background loader thread. The loader takes a schema from flash or, with TLS
 * support, from OrderService, and keeps going until one has started. The worker loop in DoWork
 * wakes about once a second and counts iterations to schedule config saves; schema, client,
 * server, interface, warning and license checks; hourly memory compaction; and pending schema
 * loads. Server and client callbacks pass incoming schemas and config packs to SetNewSchemaToLoad
 * and LoadMergeConfigPack, which share _loadLock with the loader thread. All state lives in static
 * fields read across these threads, and Stop ends the worker by clearing IsRunning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using LANRERO.Generator.OrderService;
using LANRERO.Infrastructure;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;

namespace Lorralor.Assemble.MonoServer.FrameworkService;

public static class Framework
{
    public const string Version = "5.5.2.5";
    
    public static bool ActivateWatchdog = true;
    public static bool Log2MfDeploy = true;
    /// <summary>
    /// Hours without a successful client config after which CheckCommunicationClient logs a
    /// warning; zero or less turns that check off.
    /// </summary>
    public static int CommunicationClientInactiveTime = 6;
    /// <summary>
    /// Copied onto the schema as ModbusSlaveManualRTS each time Restart brings the schema back up.
    /// </summary>
    public static bool ManualRTS = false;
    /// <summary>
    /// SetNetworkTrace pushes this to the server and the client. WaitForSchemaOrLoad clears it
    /// before a flash load, and LoadMergeConfigPack passes it by ref so a config pack can change
    /// it.
    /// </summary>
    public static bool Trace = false;
    /// <summary>
    /// Copied into the client once, in Start; later changes don't reach the existing client.
    /// </summary>
    public static bool SendStatisticAtRestart = true;
    /// <summary>
    /// Assigned to the server object in Start. RestartServer reuses that object, so changes after
    /// Start are not passed on to it.
    /// </summary>
    public static int ServerPort = ConstMfc.ServerPort;
    /// <summary>
    /// Serializes schema loading from flash or OrderService, queueing of received schemas and
    /// merging of config packs.
    /// </summary>
    private static TraceLockObject _loadLock = new("Framework._loadLock");
    /// <summary>
    /// True until a schema from flash starts or LoadedSchemaStarted is called. While it is set, the
    /// loader loop keeps running, SetNewSchemaToLoad accepts only the first schema, and DoWork logs
    /// no not-running reasons.
    /// </summary>
    private static bool _isStarting = true;
    /// <summary>
    /// Counts consecutive worker iterations in which the schema exists, isn't loading and isn't
    /// running. It is reset to zero whenever the running branch is taken.
    /// </summary>
    private static int _tempNotRunningCount = 0;
    public static IProcessDataClient PDC = null;
    private static FrameworkService _service = null;
    /// <summary>
    /// While set, each worker iteration with a running schema sends SystemTimeChanged. The flag
    /// clears once that send returns a message.
    /// </summary>
    private static bool RTCandNTPNotWorking = false;
    public static INetworkManager NetworkManager = null;
    
    /// <summary>
    /// Holds LicenseKey.IsValid() as of the last license-key change event. CheckSchema only watches
    /// the command queue while this is true.
    /// </summary>
    internal static bool IsActivated = false;
    
    /// <summary>
    /// Makes each "checks not necessary" reason log once, until the schema is seen running again.
    /// </summary>
    private static bool _runningChecksInfo = false;
    
    public static CommServerMFTCP Server;
    public static Thread ServerThread;
    public static CommClientMfc Client;
    /// <summary>
    /// Cleared by Stop. DoWork tests it before and after each sleep and leaves its loop when it is
    /// false.
    /// </summary>
    public static bool IsRunning;
    
    /// <summary>
    /// Ignores the sender and takes validity from LicenseKey.IsValid() at the moment the event
    /// fires.
    /// </summary>
    private static void Server_LicenseKeyChanged(object sender)
    {
        if (LicenseKey.IsValid())
        {
            IsActivated = true;
        }
        else
        {
            IsActivated = false;
        }
    }

    /// <summary>
    /// Set once a schema has come from flash, OrderService or SetNewSchemaToLoad. While still
    /// starting, it blocks further loader attempts and further received schemas.
    /// </summary>
    private static bool _receivedSchema;

    /// <summary>
    /// Starts the engineering-tool server, the online client and the worker thread; a schema is
    /// awaited or loaded on a thread of its own. Returns whether the start succeeded.
    /// </summary>
    public static bool Start(IProcessDataClient pdc, FrameworkService service)
    {
        try
        {
            _service = service;
            PDC = pdc;
            IsRunning = true;
            // Host name and service URLs are read from the application settings on every start.
            GlobalsMfc.SYMON_SERVER_HOSTNAME = Settings.Default.TlsCheckHost;
            Lorralor.Assemble.Model.Communication.Awattar.AwattarService.GermanUrl = Settings.Default.AwattarGermanUrl;
            Lorralor.Assemble.Model.Communication.Awattar.AwattarService.AustrianUrl = Settings.Default.AwattarAustrianUrl;
            // The configuration file lies below the flash volume, and ManageInterfaces follows the
            // ManageHost setting. The server and the client share this instance.
            NetworkManager = new LinuxNetworkManager
            {
                ConfigFile = Path.Combine(FlashMfc.VolumeName, "Network", "config"),
                ManageInterfaces = Settings.Default.ManageHost
            };

            // All callbacks and events are wired before the server thread starts, so anything
            // arriving right away finds its handler.
            Server = new CommServerMFTCP(NetworkManager) { ServerPort = ServerPort };
            Server.SchemaLoadedFunction = Server_SchemaLoadedFunction;
            Server.ConfigLoadedFunction = Server_ConfigLoadedFunction;
            Server.FirmwareLoadedFunction = Server_FirmwareLoadedFunction;
            Server.IsLicenseActiveFunction = Server_IsLicenseActiveFunction;
            Server.LicenseKeyChanged += Server_LicenseKeyChanged;
            Server.NetworkConfigChanged += Server_NetworkConfigChanged;
            Server.TimeConfigChanged += Server_TimeConfigChanged;
            // Server.Start runs on its own foreground thread. If this thread dies,
            // CheckCommunicationServer restarts the server on a new one.
            ServerThread = new Thread(Server.Start);
            ServerThread.Start();

            // The client is created but not started here. In this class it is started from
            // LoadMergeConfigPack and RestartClient.
            Client = new CommClientMfc(PDC, NetworkManager) { SendStatisticAtRestart = SendStatisticAtRestart };
            Client.ConfigLoadedFunction = Client_ConfigLoadedFunction;
            // Needs Server assigned above, because SetNetworkTrace sets Server.Trace without a
            // null check.
            SetNetworkTrace();

            // The worker starts before any schema exists. Its checks stay idle until
            // GlobalsMfc.Schema is loaded and running.
            StartWorkerThread();
            // The loader is a background thread, so it doesn't keep the process alive. It exits
            // once _isStarting is cleared.
            new Thread(WaitForSchemaOrLoad) { IsBackground = true }.Start();
            return true;
        }
        catch (Exception ex)
        {
            // A failure while wiring up is logged and returns false; threads started before the
            // failure keep running.
            LogMfc.DebugExc("Framework.Start", ex);
            return false;
        }
    }

    public static void StartWorkerThread()
    {
        // A foreground thread at below-normal priority, so it keeps the process alive while it
        // loops.
        var workerThread = new Thread(DoWork){Priority = ThreadPriority.BelowNormal};
        workerThread.Start();
    }
    
    /// <summary>
    /// Tears down the client, server, logic processor and schema like Stop, but leaves IsRunning
    /// set, so DoWork keeps running its checks afterwards.
    /// </summary>
    public static void StopSoft(string from)
    {
        try
        {
            if (Client != null)
            {
                Client.Stop();
            }

            if (Server != null)
            {
                // Network clients are stopped before the server itself.
                Server.StopNetClients();
                Server.Stop(from);
            }

            if (Processor.LogicProcessor != null)
            {
                Processor.LogicProcessor.Stop();
            }

            if (GlobalsMfc.Schema != null)
            {
                // The stop notice is sent before Schema.Stop and the stopped notice after it.
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ServiceStateChanged, "Service Stop");
                GlobalsMfc.Schema.Stop();
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ComponentStopped, "Schema");
            }

            GlobalsMfc.Schema.DisconnectComPorts();
            LEDReder.SetState(LEDBERT.Normal, false);
            LEDWAGO.SetState(LEDPFC.Normal, false);
        }
        catch (Exception ex)
        {
            LogMfc.Debug("Error at Stop: " + ex.Message + "\n" + ex.StackTrace);
        }
        finally
        {
            // Every call blocks for eight seconds, even after an error.
            Thread.Sleep(8000);
        }
    }
    
    public static void Stop(string from)
    {
        try
        {
            LogMfc.Debug("WorkerThread Stop from " + from);
            // Clearing IsRunning first and then waiting eight seconds gives DoWork time to see the
            // flag and leave its loop before the parts it checks are torn down. DoWork sleeps
            // about a second per iteration.
            IsRunning = false;
            Thread.Sleep(8000);

            if (Client != null)
            {
                Client.Stop();
            }

            if (Server != null)
            {
                Server.StopNetClients();
                Server.Stop(from);
            }

            if (Processor.LogicProcessor != null)
            {
                Processor.LogicProcessor.Stop();
            }

            if (GlobalsMfc.Schema != null)
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ServiceStateChanged, "Service Stop");
                GlobalsMfc.Schema.Stop();
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ComponentStopped, "Schema");
            }

            GlobalsMfc.Schema.DisconnectComPorts();
            LEDReder.SetState(LEDBERT.Normal, false);
            LEDWAGO.SetState(LEDPFC.Normal, false);
        }
        catch (Exception ex)
        {
            LogMfc.Debug("Error at Stop: " + ex.Message + "\n" + ex.StackTrace);
        }
        finally
        {
            // Together with the earlier wait, Stop blocks for at least sixteen seconds.
            Thread.Sleep(8000);
        }
    }

    /// <summary>
    /// Logs a banner with version, points and local time zone. The zone name is the daylight name
    /// when the current moment falls in daylight saving time, otherwise the standard name.
    /// </summary>
    public static void PrintDeviceInfo()
    {
        PointsInformation info = new PointsInformation(true);
        // Points are saved and sent before the banner is logged. Sending runs on its own thread,
        // so the banner doesn't wait for it.
        SendPointInfo(info);
        LogMfc.Debug("****************************************");
        LogMfc.Debug("* Current Version: " + GlobalsMfc.ControllerVersion);
        LogMfc.Debug("* Points: " + info.Points);
        if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
        {
            LogMfc.Debug("* Current Timezone: " + TimeZoneInfo.Local.DaylightName);
        }
        else
        {
            LogMfc.Debug("* Current Timezone: " + TimeZoneInfo.Local.StandardName);
        }

        LogMfc.Debug("* Current Time: " + DateTime.Now.ToString());
        LogMfc.Debug("****************************************");
    }

    private static void SendPointInfo(PointsInformation info)
    {
        try
        {
            // Written to the process's working directory; any write or sync error is ignored.
            System.IO.File.WriteAllText("Points.txt", info.Points.ToString());
            ModulIO.SyncFat32Linux();
        }
        catch (Exception)
        {
        }

        try
        {
            Thread pointsInfoSendThread =
                new Thread(SendPointsInfoAsyc);
            // The info object reaches the thread as its start parameter; a failure to start the
            // thread is ignored.
            pointsInfoSendThread.Start(info);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Casts the parameter back and sends it. Every exception is swallowed, so a failed send
    /// doesn't end the process through an unhandled thread exception.
    /// </summary>
    private static void SendPointsInfoAsyc(object parameter)
    {
        try
        {
            PointsInformation info =
                (PointsInformation)parameter;
            info.SendInformation();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Also the worker's period, in iterations, for interface checks and for the initial-code
    /// check.
    /// </summary>
    private const int I2LOAD = 30; //seconds to polling for a file to load
    /// <summary>
    /// Attempts a load once at start and then every 31 iterations of about a second. After an
    /// attempt loadSchema is reset to 0 and counts up to 30 before the next one. Each attempt logs
    /// device info and, if no schema has been received yet, tries flash first and OrderService
    /// second.
    /// </summary>
    private static void WaitForSchemaOrLoad()
    {
        LED.SetState(LEDState.ApplyAndConnect);
        int loadSchema = I2LOAD;

        // Runs until a successful flash load or LoadedSchemaStarted clears _isStarting, or until
        // the thread is interrupted.
        while (_isStarting)
        {
            if (loadSchema == I2LOAD)
            {
                PrintDeviceInfo();
            }
            
            if (loadSchema == I2LOAD)
            {
                LogMfc.Debug("LoadLock wait WaitForSchemaOrLoad");
                // Holds the load lock so a schema received from the server at the same moment is
                // seen through _receivedSchema and not overwritten here.
                MonitorExt.Enter2(_loadLock, GlobalsMfc.Schema);
                try
                {
                    LogMfc.Debug("LoadLock enter WaitForSchemaOrLoad");
                    if (!_receivedSchema)
                    {
                        LogMfc.Debug("Loading from Flash..");
                        // Trace is forced off and pushed to the server and the client before
                        // loading from flash.
                        Trace = false;
                        SetNetworkTrace();
                        // A schema found on flash is started directly, which also ends this loop.
                        if (SchemaMgr.LoadSchemaFromFlash())
                        {
                            _receivedSchema = true;
                            SchemaMgr.NewSchema = null;
                            SchemaMgr.Start();
                            _isStarting = false;
                        }
                        else
                        {
                            // Without a flash schema, OrderService is only asked when the
                            // controller has TLS support.
                            if (GlobalsMfc.ControllerHasTLSSupport)
                            {
                                // The first entry holds the Base64 schema and the second the
                                // Base64 visualization. A null result or an empty first entry
                                // counts as no schema.
                                string[] s = OrderService.LoadSchema();
                                if (s != null && s[0].Length > 0)
                                {
                                    SchemaMgr.NewSchema = Convert.FromBase64String(s[0]);
                                    LogMfc.Debug("Start loading new schema " + s[0].Length + " and visu " +
                                                 s[1].Length + "...");
                                    // The decoded schema is queued for the asynchronous load and
                                    // saved to flash. This path leaves _isStarting set, so the
                                    // loop keeps running until LoadedSchemaStarted is called, but
                                    // it skips further loads because _receivedSchema is set.
                                    SchemaMgr.LoadNewSchemaAsync();
                                    ModulIO.SaveSchema(SchemaMgr.NewSchema);
                                    if (s[1].Length > 0)
                                    {
                                        ModulIO.SaveVisualization(Convert.FromBase64String(s[1]));
                                        // Nulling the entries after use drops the array's
                                        // references to the Base64 strings.
                                        s[1] = null;
                                    }

                                    s[0] = null;
                                    _receivedSchema = true;
                                }
                                else
                                {
                                    // The LED goes to FINDSchemaOrSDCard, and the next attempt
                                    // follows about 31 iterations later.
                                    LED.SetState(LEDState.FINDSchemaOrSDCard);
                                }
                            }
                            else
                            {
                                LogMfc.Debug("Loading from OrderService impossible without TLS support!");
                            }
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    LogMfc.Debug("Waiting for Schema interrupted");
                    // An interrupt ends the loader for good; the finally block still releases the
                    // lock.
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged, and the load is tried again on the next cycle
                    // unless a schema was already marked as received.
                    LogMfc.DebugExc("Error at Waiting for Schema or Loading!", ex);
                }
                finally
                {
                    // Resetting the count here makes the next attempt wait a full cycle, whether
                    // this one succeeded or failed.
                    loadSchema = 0;
                    LogMfc.Debug("LoadLock exit WaitForSchemaOrLoad");
                    MonitorExt.Exit(_loadLock);
                }
            }
            else
            {
                loadSchema++;
            }

            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// Each iteration sleeps 1000 × sleepMulti ms plus up to eight 50 ms pauses, and i counts
    /// iterations, so "i % (N / sleepMulti) == 0" fires about every N iterations. With sleepMulti
    /// at 1, the periods are: schema check every 5, interfaces every 30, warnings every 60, server
    /// every 120, client every 140, config save every 300, license every 600, and memory compaction
    /// every 3600 iterations.
    /// </summary>
    private static void DoWork()
    {
        LogMfc.Debug("WorkerThread started!");
        // i is reset to 0 at 3600, which every period except 140 divides, so those stay evenly
        // spaced. The client check runs at 3500, then next at 140 after the reset, a gap of 240
        // iterations.
        int i = 0;
        // The divisions below are integer divisions; with a value of 1 each period is used as
        // written.
        int sleepMulti = 1;
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        
        while (IsRunning)
        {
            try
            {
                Thread.Sleep(1000 * sleepMulti);
                i++;
                
                // Checked again after the sleep, so a Stop during the wait ends the loop before
                // any work is done.
                if (!IsRunning)
                {
                    break;
                }
                
                // A file named Reload in the schema directory triggers reloading the current
                // schema.
                if (File.Exists(Path.Combine(FlashMfc.SchemaDirectoryName, "Reload")))
                {
                    LogMfc.Debug("Reloading Schema...");
                    try
                    {
                        // The trigger file is deleted first, so the reload runs once.
                        File.Delete(Path.Combine(FlashMfc.SchemaDirectoryName, "Reload"));
                        // The running schema is serialized into NewSchema, and the pending-schema
                        // step further down loads it like any received schema.
                        using (MemoryTributary m = new MemoryTributary())
                        {
                            GlobalsMfc.Schema.Serialize(GlobalsMfc.Schema.Serializer, m);
                            SchemaMgr.NewSchema = m.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only logged. If the delete already succeeded, the reload
                        // isn't retried.
                        LogMfc.DebugExc("Error reloading Schema...", ex);
                    }
                }

                // The periodic checks run only when no schema is pending and the current schema
                // exists, isn't loading and is running. Otherwise the else branch logs why and
                // watches for a stalled schema.
                if (SchemaMgr.NewSchema == null && GlobalsMfc.Schema != null && !GlobalsMfc.Schema.IsLoading &&
                    GlobalsMfc.Schema.IsRunning)
                {
                    _tempNotRunningCount = 0;
                    
                    if (RTCandNTPNotWorking)
                    {
                        if (MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SystemTimeChanged) != null)
                        {
                            RTCandNTPNotWorking = false;
                        }
                    }
                    // These 50 ms pauses add 250 ms to an iteration on this branch.
                    Thread.Sleep(50);
                    if (GlobalsMfc.Schema != null)
                    {
                        // The config is saved every 300 iterations or as soon as the schema
                        // requests it. The request flag is cleared before the save, so a request
                        // raised during the save survives for a later iteration.
                        if (i % (300 / sleepMulti) == 0 || GlobalsMfc.Schema.SaveFlashConfigPack)
                        {
                            GlobalsMfc.Schema.SaveFlashConfigPack = false;
                            SchemaMgr.SaveConfigToFlashAsyncP();
                        }
                    }

                    // CheckSchema 
                    Thread.Sleep(50);
                    if (i % (5 / sleepMulti) == 0)
                    {
                        CheckSchema();
                    }

                    // Check communication client
                    Thread.Sleep(50);
                    // CheckCommunicationClient itself skips the check when the schema is offline
                    // or the client is starting.
                    if (i % (140 / sleepMulti) == 0)
                    {
                        CheckCommunicationClient();
                    }

                    // Check interfaces
                    Thread.Sleep(50);
                    if (i % (I2LOAD / sleepMulti) == 0)
                    {
                        CheckInterfaces();
                    }

                    // Check warnings
                    Thread.Sleep(50);
                    if (i % (60 / sleepMulti) == 0)
                    {
                        LED.CheckWarning();
                    }
                }
                else
                {
                    // While still starting, a schema that isn't running is expected, so none of
                    // these reasons is logged and no restart is counted.
                    if (!_isStarting)
                    {
                        if (SchemaMgr.NewSchema != null)
                        {
                            if (!_runningChecksInfo)
                            {
                                _runningChecksInfo = true;
                                LogMfc.Debug("Running checks not necessary because newSchema not empty!");
                            }
                        }
                        else
                        {
                            if (GlobalsMfc.Schema == null)
                            {
                                if (!_runningChecksInfo)
                                {
                                    _runningChecksInfo = true;
                                    LogMfc.Debug("Running checks not necessary because Schema is empty!");
                                }
                            }
                            else
                            {
                                if (GlobalsMfc.Schema.IsLoading)
                                {
                                    if (!_runningChecksInfo)
                                    {
                                        _runningChecksInfo = true;
                                        LogMfc.Debug("Running checks not necessary because Schema is loading!");
                                    }
                                }
                                else
                                {
                                    if (!GlobalsMfc.Schema.IsRunning)
                                    {
                                        if (!_runningChecksInfo)
                                        {
                                            _runningChecksInfo = true;
                                            LogMfc.Debug("Running checks not necessary because Schema is not running!");
                                        }

                                        // After 121 consecutive such iterations, a little over two
                                        // minutes, the schema is started again and the count
                                        // restarts.
                                        _tempNotRunningCount++;
                                        if (_tempNotRunningCount > 120)
                                        {
                                            _tempNotRunningCount = 0;
                                            LogMfc.Debug("Schema will be restarted because it is not running!");
                                            SchemaMgr.Start();
                                        }
                                    }
                                    else
                                    {
                                        if (_runningChecksInfo)
                                        {
                                            _runningChecksInfo = false;
                                            LogMfc.Debug("Running checks resumed!");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs on either branch. A pending schema from the server, a config pack or a
                // Reload is loaded, unless a load is already under way.
                if (SchemaMgr.NewSchema != null && !SchemaMgr.IsLoadingNewSchema)
                {
                    LogMfc.Debug("Start loading new schema...");
                    SchemaMgr.LoadNewSchemaAsync();
                }

                if (i % (I2LOAD / sleepMulti) == 0)
                {
                    if (GlobalsMfc.ControllerHasTLSSupport)
                    {
                        // An initialcode file in the parent directory asks for function-code
                        // processing. The result file holds 2 while processing runs and 1 or 0
                        // afterwards; write errors are ignored.
                        if (File.Exists("../initialcode"))
                        {
                            try
                            {
                                File.WriteAllText("../initialcoderesult", "2");
                            }
                            catch (Exception)
                            {
                            }

                            bool codeProcessSucceeded = OrderService.ProcessFunctionCode();
                            try
                            {
                                File.WriteAllText("../initialcoderesult", codeProcessSucceeded ? "1" : "0");
                            }
                            catch (Exception)
                            {
                            }

                            // Success resets the flash and reboots; failure only records 0 in the
                            // result file.
                            if (codeProcessSucceeded)
                            {
                                FlashMfc.ResetFlash();
                                Reboot();
                            }
                        }
                    }
                }

                Thread.Sleep(50);
                // Check Server
                if (i % (120 / sleepMulti) == 0)
                {
                    CheckCommunicationServer();
                }

                Thread.Sleep(50);
                if (i % (3600 / sleepMulti) == 0)
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " Micro: Releasing resources..");
                    // CompactOnce makes the next full blocking collection also compact the large
                    // object heap, then reverts to the default. The forced collection right after
                    // it is that collection.
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration,
                        GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();
                }

                Thread.Sleep(50);
                if (i % (600 / sleepMulti) == 0)
                {
                    // Reads the key directly instead of IsActivated. If the key is invalid, it
                    // logs and disconnects the schema's COM ports.
                    if (!LicenseKey.IsValid())
                    {
                        LogMfc.Debug("OnStart error -12: Service is not activated!");

                        if (GlobalsMfc.Schema != null)
                        {
                            GlobalsMfc.Schema.DisconnectComPorts();
                        }
                    }
                }

                // Placed after all checks, so iteration 3600 still runs each check whose period
                // divides it.
                if (i % (3600 / sleepMulti) == 0)
                {
                    i = 0;
                }
            }
            catch (ThreadInterruptedException)
            {
                // An interrupt ends the thread and skips the final "stopped" log line.
                LogMfc.Debug("WorkerThread interrupted");
                return;
            }
            catch (Exception e)
            {
                // Other errors are reported through the schema's message channel and the loop
                // carries on. If reporting fails too, both messages are logged.
                try
                {
                    MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Micro Main Loop", e);
                }
                catch (Exception ex)
                {
                    LogMfc.Debug("EX1: " + e.Message + "; EX2: " + ex.Message);
                }
            }
        }

        LogMfc.Debug("WorkerThread stopped!");
    }

    /// <summary>
    /// Restarts the schema in place when the schema's interface check asks for a restart.
    /// </summary>
    private static void CheckInterfaces()
    {
        if (GlobalsMfc.Schema != null)
        {
            if (GlobalsMfc.Schema.CheckInterfacesAndGetRestart())
            {
                Restart("COM-Port-Connected");
            }
        }
    }
    
    /// <summary>
    /// Holds the ThreadInactive message sent for a dead server thread, so it is sent once per
    /// outage. It is cleared when the thread is found alive again.
    /// </summary>
    private static MessageItem _miServerInactive;
    
    /// <summary>
    /// A dead or missing server thread starts RestartServer on a separate thread, so the worker
    /// loop doesn't sit through its five-second wait.
    /// </summary>
    private static void CheckCommunicationServer()
    {
        if (Server != null)
            {
                if (ServerThread != null && ServerThread.IsAlive)
                {
                    if (_miServerInactive != null)
                    _miServerInactive = null;
                    
                    LogMfc.Debug(DateTime.Now.ToString() + " Micro: Server checked!");
                }
                else
                {
                    if (_miServerInactive==null)
                    {
                        _miServerInactive = MsgMfc.SendMessage(GlobalsMfc.Schema,
                            SystemMessageId.ThreadInactive, "Server", "Server");
                    }

                    Thread thr = new Thread(RestartServer);
                    thr.Start();
                    LogMfc.Debug(DateTime.Now.ToString() + " Micro: Server restarted!");
                }
            }
    }
    
    /// <summary>
    /// Stops the server only if its thread is still alive, then always waits five seconds and
    /// starts Server.Start on a fresh thread. When called because the thread has died, the stop
    /// part is skipped.
    /// </summary>
    private static void RestartServer()
    {
        try
        {
            if (ServerThread != null && ServerThread.IsAlive)
            {
                Server.Stop("Framework.RestartServer");
                ServerThread.Interrupt();
                // Join runs only while the thread is alive and not in WaitSleepJoin state, so this
                // call doesn't wait on a thread still blocked in a wait, sleep or join after the
                // interrupt.
                if (ServerThread.IsAlive && ServerThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin)
                {
                    ServerThread.Join();
                }
            }
        }
        catch (Exception ex)
        {
            LogMfc.DebugExc("RestartServer", ex);
        }
        finally
        {
            Thread.Sleep(5000);
            // Runs even when stopping failed. A thread that has run can't be started again, so
            // the server gets a new one.
            ServerThread = new Thread(Server.Start);
            ServerThread.Start();
        }
    }

    /// <summary>
    /// Restarts the client on its own thread when its data thread is missing or dead. Otherwise,
    /// with a positive limit, it logs when the last successful config is older than that many
    /// hours; with 6, any success before now minus 6 hours is too old. The age check restarts
    /// nothing.
    /// </summary>
    private static void CheckCommunicationClient()
    {
        // Reads GlobalsMfc.Schema.IsOnline, so a schema must exist. The worker calls this only
        // while a schema is running.
        if (Client != null && GlobalsMfc.Schema.IsOnline)
        {
            if (!Client.IsStarting)
            {
                try
                {
                    if (Client.DataThread == null || !Client.DataThread.IsAlive)
                    {
                        Thread thr = new Thread(RestartClient);
                        thr.Start();
                    }
                    else
                    {
                        if (CommunicationClientInactiveTime > 0)
                        {
                            long tDif = Client.LastConfigSucceeded;
                            if (tDif < DateTime.Now.AddHours(-1 * CommunicationClientInactiveTime).Ticks)
                            {
                                LogMfc.Debug(DateTime.Now.ToString() +
                                             " Micro: No connection to server possible - Restart required!?");
                            }
                        }
                    }

                    LogMfc.Debug(DateTime.Now.ToString() + " Micro: Client checked!");
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc(DateTime.Now.ToString() + " Micro: Client check exception", ex);
                }
            }
            else
            {
                LogMfc.Debug(DateTime.Now.ToString() + " Micro: No Client Check necessary because Client is starting!");
            }
        }
        else
        {
            LogMfc.Debug(DateTime.Now.ToString() + " Micro: No Client Check necessary!");
        }
    }
    /// <summary>
    /// Sends ThreadInactive for the client, then stops and starts it on the calling thread. Its
    /// callers here run it on a new thread.
    /// </summary>
    private static void RestartClient()
    {
        MsgMfc.SendMessage(GlobalsMfc.Schema,
            SystemMessageId.ThreadInactive, new[] { "Client", "Client" }, true);
        Client.Stop();
        Client.Start();
    }

    /// <summary>
    /// Thread entry that LoadMergeConfigPack uses to stop the client without blocking the merge.
    /// </summary>
    private static void StopClient()
    {
        Client.Stop();
    }

    private static void CheckSchema()
    {
        // A pending reboot takes precedence over every other check when both RebootController and
        // CanStopAndReboot are set.
        if (GlobalsMfc.RebootController && GlobalsMfc.CanStopAndReboot)
            {
                Reboot();
                return;
            }
        int intState = 0;
        DateTime dtTmp;
        // The thread-pool summary is logged only when its state changes, and it is sent as an
        // error message when the state is above 1.
        if (CheckThreadPool.CheckIfStateChanged(out intState))
        {
            LogMfc.Debug(CheckThreadPool.ThreadPoolInfo);
            if (CheckThreadPool.ThreadPoolState > 1)
            {
                MsgMfc.SendErrorMessage(GlobalsMfc.Schema, "CheckSchema", CheckThreadPool.ThreadPoolInfo);
            }
        }
        // A stalled command queue is only looked for while licensed and with enough points. On a
        // stall, trace is turned on, the queue executes and restarts its timer, and trace is
        // scheduled to go off two minutes later.
        if (IsActivated && GlobalsMfc.Schema.HasEnoughPoints &&
            !GlobalsMfc.Schema.CommandQueue.ThreadIsWorking(out var debugInfo))
        {
            dtTmp = DateTime.Now;
            LogMfc.Debug(dtTmp.ToString() + " CommandQueueThread not working! " + debugInfo);
            MsgMfc.SendErrorMessage(GlobalsMfc.Schema, "CommandQueueThread", debugInfo);
            GlobalsMfc.Schema.CommandQueue.Trace = true;
            GlobalsMfc.Schema.CommandQueue.ExecuteAndRestartTimer();
            dtTmp = DateTime.Now;
            dtTmp = dtTmp.AddMinutes(2);
            // Each further stall pushes the deadline out again. Trace stays on until the first
            // check without a stall that comes at least two minutes after the last stall.
            _resetTraceTicks = dtTmp.Ticks;
        }
        else
        {
            dtTmp = DateTime.Now;
            // Starts at 0, so before any stall every check without one sets queue trace to false.
            if (dtTmp.Ticks> _resetTraceTicks)
            {
                GlobalsMfc.Schema.CommandQueue.Trace = false;
            }
            if (!IsActivated)
            {
                LogMfc.Debug("Micro: Schema is not activated");
            }
            else if (!GlobalsMfc.Schema.HasEnoughPoints)
            {
                LogMfc.Debug("Micro: Schema points missing");
            }
            else
            {
                LogMfc.Debug("Micro: Schema checked");
            }
        }
    }
    
    /// <summary>
    /// Stops the schema, disconnects the COM ports and resets the client's ticks if it is online
    /// and running. Then it reinitializes the ports, applies ManualRTS and starts the schema again,
    /// with each phase announced by a system message.
    /// </summary>
    private static void Restart(string reason)
    {
        LogMfc.Debug("Micro: Restart " + reason + "!");
        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ServiceStateChanged, reason);
        LogMfc.Debug("Schema stopping..");
        GlobalsMfc.Schema.Stop();
        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ComponentStopped, "Schema");

        GlobalsMfc.Schema.DisconnectComPorts();
        
        if (Client != null && GlobalsMfc.Schema.IsOnline && Client.IsRunning)
        {
            LogMfc.Debug("ResetTicks..");
            Client.ResetTicks();
        }

        // This five-second pause lies between disconnecting and reinitializing the COM ports.
        Thread.Sleep(5000);
        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ServiceRestarted);
        GlobalsMfc.Schema.InitializeAndConnectComPorts();
        GlobalsMfc.Schema.InitializeIndexComPorts();

        GlobalsMfc.Schema.ModbusSlaveManualRTS = ManualRTS;
        GlobalsMfc.Schema.Start();
        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ComponentStarted, "Schema");
    }
    
    private static bool Server_IsLicenseActiveFunction()
    {
        return LicenseKey.IsValid();
    }

    /// <summary>
    /// Ticks after which CheckSchema turns command-queue trace off again.
    /// </summary>
    private static long _resetTraceTicks = 0;
    
    /// <summary>
    /// The event's sender carries the new network configuration, which is written through the
    /// server's network manager.
    /// </summary>
    private static void Server_NetworkConfigChanged(object sender)
    {
        NetworkConfiguration networkConfiguration = (NetworkConfiguration)sender;
        Server.NetworkManager.WriteConfig(networkConfiguration);
    }

    /// <summary>
    /// The sender is the new time as a boxed DateTime. Without a schema the OS clock is set
    /// directly; otherwise the schema changes the time.
    /// </summary>
    private static void Server_TimeConfigChanged(object sender)
    {
        LogMfc.Debug("Server_TimeConfigChanged!");
        DateTime dateTime = (DateTime)sender;
        if (GlobalsMfc.Schema == null)
        {
            SchemaMfc.SetOsTime(dateTime);
        }
        else
        {
            GlobalsMfc.Schema.ChangeTime(dateTime);
        }
    }

    /// <summary>
    /// Returns whether the merge succeeded, after waiting in ThreadManager.Wait4Single().
    /// </summary>
    private static bool Server_ConfigLoadedFunction(Stream configPack)
    {
        bool rtn = LoadMergeConfigPack(configPack);
        ThreadManager.Wait4Single();
        return rtn;
    }

    /// <summary>
    /// Accepts any firmware by returning true without using the bytes.
    /// </summary>
    private static bool Server_FirmwareLoadedFunction(byte[] firmware)
    {
        return true;
    }

    private static bool Server_SchemaLoadedFunction(byte[] schema)
    {
        return SetNewSchemaToLoad(schema, null);
    }

    /// <summary>
    /// Queues a schema for DoWork to load. While starting, only the first schema is accepted;
    /// afterwards each call replaces the pending one. It returns _receivedSchema, so a second
    /// schema refused during startup still reports true.
    /// </summary>
    private static bool SetNewSchemaToLoad(byte[] schema, byte[] schemaRSS)
    {
        LogMfc.Debug("LoadLock wait SetNewSchemaToLoad");
        MonitorExt.Enter(_loadLock);
        try
        {
            LogMfc.Debug("LoadLock enter SetNewSchemaToLoad");
            if (!_isStarting || !_receivedSchema)
            {
                _receivedSchema = true;
                LogMfc.Debug("Loading received Schema..");
                // A leading 0 or 1 followed by a byte from 5 to 7 marks a prefixed schema, and the
                // first byte is dropped. For example, {1, 6, a, b} becomes {6, a, b}, while {2, 6,
                // a, b} is queued unchanged. The array needs at least two bytes.
                if ((schema[0] == 0 || schema[0] == 1) && (schema[1] < 8 && schema[1] > 4))
                {
                    SchemaMgr.NewSchema = ArrayExt.CopyFromByteArray(schema, 1, schema.Length - 1);
                }
                else
                {
                    SchemaMgr.NewSchema = schema;
                }

                // A null schemaRSS leaves any previously set NewSchemaRSS in place.
                if (schemaRSS != null)
                {
                    SchemaMgr.NewSchemaRSS = schemaRSS;
                }
            }
        }
        finally
        {
            LogMfc.Debug("LoadLock exit SetNewSchemaToLoad");
            MonitorExt.Exit(_loadLock);
        }

        return _receivedSchema;
    }

    /// <summary>
    /// Ends the loader loop and opens SetNewSchemaToLoad to every further schema.
    /// </summary>
    public static void LoadedSchemaStarted()
    {
        _isStarting = false;
    }

    /// <summary>
    /// Unlike the server callback, this drops the merge result and always returns true.
    /// </summary>
    private static bool Client_ConfigLoadedFunction(Stream configPack)
    {
        LoadMergeConfigPack(configPack);
        ThreadManager.Wait4Single();
        return true;
    }

    /// <summary>
    /// Returns false when there is no schema. Otherwise it parses the pack and lets the schema
    /// apply it, then acts on the outputs: reboot, queue an embedded schema, update trace, save the
    /// config if changed, start the Modbus slave, and start, restart or stop the client. Any
    /// exception is reported as GeneralErrorOccurred and returns false.
    /// </summary>
    private static bool LoadMergeConfigPack(Stream stream)
    {
        if (GlobalsMfc.Schema == null)
        {
            return false;
        }

        MonitorExt.Enter2(_loadLock, GlobalsMfc.Schema);
        bool result = false;
        try
        {
            ConfigPack configPack = ConfigPack.Create(GlobalsMfc.Schema.Serializer,
                stream);
            bool changed = false;
            bool ntpActivationNeeded = false;
            bool newNTPActivation = GlobalsMfc.Schema.ActivateNtp;
            bool reboot = false;
            bool startModbusSlaveDelayed = false;
            byte[] schemaToLoad = null;
            byte[] schemaRSSToLoad = null;
            // The hostname is captured beforehand, with null read as empty, so a change made by
            // the pack can be detected.
            string hostnameBefore = string.IsNullOrEmpty(GlobalsMfc.Schema.ClientHostname)
                ? ""
                : GlobalsMfc.Schema.ClientHostname;
            ThreadManager.Wait4Single();
            // The schema applies the pack while holding the global lock. Trace is passed by ref,
            // so the pack can switch tracing, and SetNetworkTrace passes that on below.
            MonitorExt.Enter2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
            try
            {
                changed = GlobalsMfc.Schema.LoadConfigPack(configPack, ref Trace, ref ntpActivationNeeded, ref schemaToLoad,
                    ref schemaRSSToLoad, ref reboot, ref startModbusSlaveDelayed);
            }
            finally
            {
                MonitorExt.Exit2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
            }

            ThreadManager.Wait4Single();
            // A reboot request skips all other follow-up steps.
            if (reboot)
            {
                Reboot();
            }
            else
            {
                // A schema embedded in the pack goes through SetNewSchemaToLoad, so during startup
                // the same first-schema rule applies.
                if (schemaToLoad != null && schemaToLoad.Length != 0)
                {
                    SetNewSchemaToLoad(schemaToLoad, schemaRSSToLoad);
                }

                SetNetworkTrace();
                ThreadManager.Wait4Single();
                ThreadManager.Wait4Single();
                if (changed)
                {
                    SchemaMgr.SaveConfigToFlashAsyncPForce();
                }

                if (startModbusSlaveDelayed)
                {
                    GlobalsMfc.Schema.StartModbusSlave();
                }

                // Both sides read null as empty. A changed hostname restarts the client on its own
                // thread. Otherwise an online schema starts the client on this thread, and an
                // offline one stops it on a separate thread.
                if (!hostnameBefore.Equals(GlobalsMfc.Schema.ClientHostname ?? ""))
                {
                    if (Client != null)
                    {
                        Thread thr = new Thread(RestartClient);
                        thr.Start();
                    }
                }
                else
                {
                    if (GlobalsMfc.Schema.IsOnline)
                    {
                        if (Client != null)
                        {
                            Client.Start();
                        }
                    }
                    else
                    {
                        if (Client != null)
                        {
                            Thread thr = new Thread(StopClient);
                            thr.Start();
                        }
                    }
                }
            }

            result = true;
        }
        catch (Exception ex)
        {
            result = false;
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.GeneralErrorOccurred, ex);
        }
        finally
        {
            Monitor.Exit(_loadLock);
        }

        return result;
    }

    /// <summary>
    /// Stops the schema and disconnects the COM ports in a task given at most ten seconds; the next
    /// step follows even if that task is still running. A Docker controller only has its StartupOK
    /// marker removed, and an unmanaged host is left running. Otherwise "reboot -f" is started,
    /// through sudo when ConnectToArpPlc is set.
    /// </summary>
    private static void Reboot()
    {
        var taskStop = Task.Run(() =>
        {
            try
            {
                if (GlobalsMfc.Schema != null)
                {
                    LogMfc.Debug("REBOOT Stop: Schema..");
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ServiceStateChanged,
                        "Schema Stop");
                    GlobalsMfc.Schema.Stop();
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ComponentStopped, "Schema");
                }
            }
            catch (Exception)
            {
            }

            // Tried separately, so a failed schema stop doesn't prevent disconnecting the ports.
            // Errors in both steps are ignored.
            try
            {
                LogMfc.Debug("REBOOT Stop: DisconnectComPorts..");
                GlobalsMfc.Schema.DisconnectComPorts();
            }
            catch (Exception)
            {
            }
        });
        Task.WaitAny(new[] { taskStop }, 10000);
        if (GlobalsMfc.RunningController == Controller.DOCKER)
        {
            LogMfc.Debug("Docker: reboot - remove StartupOK");
            if (File.Exists("/tmp/StartupOK"))
            {
                File.Delete("/tmp/StartupOK");
            }
        }
        else if (!Settings.Default.ManageHost)
        {
            LogMfc.Debug("reboot skipped, the host is not managed");
        }
        else
        {
            if (GlobalsMfc.ConnectToArpPlc)
            {
                LogMfc.Debug("PLCNEXT: sudo reboot..");
                // Process.Start returns without waiting for the command to finish.
                Process.Start("sudo", "reboot -f");
            }
            else
            {
                LogMfc.Debug("root reboot..");
                Process.Start("reboot", "-f");
            }
        }
    }

    /// <summary>
    /// Relies on Server being set by Start; only the client is null-checked.
    /// </summary>
    private static void SetNetworkTrace()
    {
        Server.Trace = Trace;
        if (Client != null)
        {
            Client.Trace = Trace;
        }
    }
}
