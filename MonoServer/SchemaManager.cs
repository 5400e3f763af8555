/*
 * Manages the single controller schema kept in GlobalsMfc.Schema: it loads it, starts and stops
 * it, and saves its flash data. RestoreSchema runs LoadSchema on its own thread. LoadSchema stops
 * the running schema, saves the bytes in PendingSchema, rebuilds the schema through
 * LoadMastervisionSchema and LoadSchemaFromAssembly, reapplies a config pack and then calls Start
 * again. LoadMastervisionSchemaMfc instead rebuilds the schema from the stored schema file and
 * falls back to an older backup if that fails. Start checks the point budget, launches an external
 * program and starts the schema and its client; Stop shuts them down. WriteToFlash packs and saves
 * the flash config pack under a private lock.
 */
using System;
using System.Resources;
using System.Threading;
using System.Runtime;
using System.IO;
using System.Diagnostics;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common.Processor;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Torvonix;

/// <summary>
/// Dies ist der gemeinsame Teil des Frameworks
/// </summary>
public static class SchemaManager
{
    /// <summary>
    /// Held by WriteToFlash for the whole pack-and-save, so flash writes started on separate
    /// threads by the two WriteToFlash entry points run one after another.
    /// </summary>
    private static object dataLock = new object();

    /// <summary>
    /// Sichert die gültigen Datenbeschreibung
    /// </summary>
    public static byte[] PendingSchema = null;

    /// <summary>
    /// Extra schema bytes that LoadSchema saves through ModulIO.SaveRssSchema when they are not
    /// null, and then sets back to null.
    /// </summary>
    public static byte[] PendingRssSchema = null;
    /// <summary>
    /// RestoreSchema sets this to true before its loader thread starts, and LoadSchema sets it to
    /// false once the pending data has been handled. An early license failure in LoadSchema leaves
    /// it true.
    /// </summary>
    public static bool SchemaSavePending = false;

    #region Hauptprogramm

    /// <summary>
    /// Startet die Interfaces des Controllers
    /// </summary>
    public static void Start()
    {
        // Runs on its own thread because StartExternalApplication can block for up to 60 seconds
        // for each process it waits on. It is started whether or not a schema is loaded.
        Thread ExternalApplicationThread = new Thread(new ThreadStart(StartExternalApplication));
        ExternalApplicationThread.Start();

        // With no schema loaded, Start only launches the external application.
        if (GlobalsMfc.Schema != null)
        {
            // Runtime activation mirrors license validity; an invalid license does not stop the
            // schema from starting, it only adds a message further down.
            GlobalsMfc.Schema.RuntimeActivated = ControllerService.LicenseValid;

            Thread refreshClientVersionThread = new Thread(new ThreadStart(ControllerService.RefreshClientVersion));
            refreshClientVersionThread.Start();

            // check if we have enough points
            LogMfc.Debug("Check if we have enough points for license!");
            PointsSummary pSum = new PointsSummary();

            // Fills pSum with the points the schema needs. A total of zero takes the else branch,
            // which treats the budget as satisfied.
            Calculator.GetTotalPoints(pSum, GlobalsMfc.Schema);
            if (pSum.TotalPoints > 0)
            {
                // purge old points
                if (GlobalsMfc.Schema.Points.Length > 0)
                {
                    try
                    {
                        // TimeSpan(4 * 7 * 24, 0, 0) is 672 hours, a 28-day window. Any exception
                        // here is only logged, so the point comparison below still runs.
                        Pools.MergeSdPoolWithTime(GlobalsMfc.Schema.Points, new TimeSpan(4 * 7 * 24, 0, 0));
                    }
                    catch (Exception ex)
                    {
                        LogMfc.Debug(ex.Message);
                    }
                }

                // Read after the merge, so it reflects the purged pool. For example, needing 120
                // points with 100 available sets HasEnoughPoints to false; the schema still
                // starts, but it gets a SYS151 message with LIC000.
                int pointsAvailable = new Pool().GetPoints();
                if (pSum.TotalPoints > pointsAvailable)
                {
                    LogMfc.Debug("***** NOT ENOUGH POINTS! AVAILABLE: " + pointsAvailable.ToString() + " NEEDED: " + pSum.TotalPoints.ToString() + ") *****");
                    GlobalsMfc.Schema.HasEnoughPoints = false;
                }
                else
                {
                    LogMfc.Debug("Limit of points is OK with: " + pointsAvailable.ToString() + " NEEDED: " + pSum.TotalPoints.ToString() + ") *****");
                    GlobalsMfc.Schema.HasEnoughPoints = true;
                }
            }
            else
            {
                LogMfc.Debug("***** INFORMATION! NO PROGRAM-BLOCKS DEFINED! *****");
                GlobalsMfc.Schema.HasEnoughPoints = true;
            }

            ControllerService.LogSystemInfo();

            LogMfc.Debug("Loaded-Version: " + GlobalsMfc.Schema.LoadedVersionNumber.ToString() + " now saving for firmware-update!");
            try
            {
                // Writes the loaded version number as plain text to firmwareversion.env in the
                // schema directory. Write errors are swallowed so startup goes on.
                System.IO.File.WriteAllText(FlashMfc.SchemaDirectoryName + "\\firmwareversion.env", GlobalsMfc.Schema.LoadedVersionNumber.ToString());
            }
            catch (Exception)
            { }

            GlobalsMfc.Schema.ModbusSlaveManualRTS = ControllerService.ModbusManualRts;

            // vom Pegelmast freimachen
            ControllerService.TcpServer.BlockVisualizationData = true;
            // Visualization data is blocked while the schema starts. The finally block clears the
            // flag even if Schema.Start, the client start or the messages throw.
            try
            {
                GlobalsMfc.Schema.Start();

                // The client is started only when the schema is online.
                if (GlobalsMfc.Schema.IsOnline)
                    ControllerService.MfcClient.Start();

                // SYS051 is always sent. The two SYS151 messages below are independent, so a
                // schema short on points with an invalid license gets both LIC000 and LIC001.
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS051);

                if (!GlobalsMfc.Schema.HasEnoughPoints)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS151, new String[] { SystemMessageId.LIC000.ToString() } );
                }
                if (!ControllerService.LicenseValid)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS151, new String[] { SystemMessageId.LIC001.ToString() });
                }

                // StopLoop runs inside the try, so visualization data stays blocked until it
                // returns.
                ControllerService.StopLoop();
            }
            finally
            {
                // wieder freigeben
                ControllerService.TcpServer.BlockVisualizationData = false;
            }
        }
    }

    /// <summary>
    /// Stoppt die Interfaces des controllers
    /// </summary>
    public static void Stop()
    {
        // Without a schema nothing is stopped. The order is: request interval set to
        // UInt32.MaxValue, then client, then schema, then COM ports.
        if (GlobalsMfc.Schema != null)
        {
            // WICHTIG!!!!!!!! damit der RSS-Server (tcp) nicht noch funktioniert
            GlobalsMfc.Schema.ClientRequestInterval = UInt32.MaxValue;

            // The client is optional here and is stopped only when it exists.
            if (ControllerService.MfcClient != null) 
                ControllerService.MfcClient.Stop();

            GlobalsMfc.Schema.Stop();
            GlobalsMfc.Schema.DisconnectComPorts();
        }
    }

    /// <summary>
    /// Ein externes Modbus-Pegelmast läuft parallel zu der Hardware
    /// </summary>
    private static void StartExternalApplication()
    {
        try
        {
            // The executable under bin takes priority. The controller name has its double quotes
            // removed and is wrapped in quotes, so it is passed as a single argument. The other
            // branch is tried only when this file is absent.
            if (File.Exists("bin//GsmModMast.exe"))
            {
                string controllername = CalculateControllerName();
                Process p = Process.Start("bin//GsmModMast.exe", "\"" + controllername.Replace("\"", String.Empty) + "\"");
                try
                {
                    // Waits at most 60000 ms (60 s). If the process runs longer it keeps running;
                    // only the handle is disposed.
                    p.WaitForExit(60000);
                }
                finally
                {
                    if (p != null)
                    {
                        p.Dispose();
                    }
                }

                LogMfc.Debug("Modbus: Masteranwendung: " + controllername);
            }
            else
                if (File.Exists(GlobalsMfc.ExternApplicationDirectoryAndName))
                {
                    // Second branch: the controller name overwrites the contents of the file at
                    // ExternApplicationDirectoryAndName. Then two listener executables are started
                    // one after the other, each waited on for up to 60 s.
                    string controllername = CalculateControllerName();

                    // echtes Starten
                    File.WriteAllText(GlobalsMfc.ExternApplicationDirectoryAndName, controllername);

                    Process p;
                    // The first listener must exit, or reach its 60 s timeout, before the second
                    // is started.
                    p = Process.Start("jalbera/PortListener.exe", " -PLSR 7");

                    try
                    {
                        p.WaitForExit(60000);
                    }
                    finally
                    {
                        if (p != null)
                        {
                            p.Dispose();
                        }
                    }

                    // Restart, falls eines beendet wurde ! ;0)
                    p = Process.Start("jalbera/PortListenerRuntime.exe", " -PLSO");

                    try
                    {
                        p.WaitForExit(60000);
                    }
                    finally
                    {
                        if (p != null)
                        {
                            p.Dispose();
                        }
                    }

                    LogMfc.Debug("Modbus: Masteranwendung: " + controllername);
                }
        }
        catch (Exception)
        {
            // A failure in either branch, including a missing executable at Process.Start, is only
            // logged. The thread then ends.
            LogMfc.Debug("Fehler beim externen startenden Modbus-Master! ");
        }
    }

    #endregion Hauptprogramm

    #region Flash-Schreiben

    /// <summary>
    /// Starts a thread that always saves the packed config, whether or not packing changed
    /// anything. It returns at once without waiting for the write.
    /// </summary>
    public static void WriteToFlashforceByte()
    {
        Thread thr = new Thread(new ThreadStart(writeToFlashThreadforceBytes));
        thr.Priority = ThreadPriority.Normal; // Needed for Delay

        thr.Start();
    }

    /// <summary>
    /// Starts a thread that saves only when packing changed LastModifiedTicks. It returns at once.
    /// </summary>
    public static void WriteToFlashonlyWhenModified()
    {
        Thread thr = new Thread(new ThreadStart(writeToFlashThreadonlyWhenModified));
        thr.Priority = ThreadPriority.Normal; // Needed for Delay

        thr.Start();
    }

    /// <summary>
    /// Thread entry point that calls WriteToFlash with forceWrite set to true.
    /// </summary>
    public static void writeToFlashThreadforceBytes()
    {
        WriteToFlash(true);
    }

    /// <summary>
    /// Thread entry point that calls WriteToFlash with forceWrite set to false.
    /// </summary>
    public static void writeToFlashThreadonlyWhenModified()
    {
        WriteToFlash(false);
    }

    /// <summary>
    /// Packs the schema's flash data and saves the config pack while holding dataLock. IO errors
    /// are logged, not rethrown.
    /// </summary>
    public static void WriteToFlash(bool forceWrite)
    {
        MonitorExt.Enter(dataLock);
        try
        {
            // Captured before PackFlashData so the value can be compared afterwards. If packing
            // updates LastModifiedTicks, the two differ and the save goes ahead even with
            // forceWrite set to false.
            long time = GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks;

            ThreadManager.Wait4Single();
            GlobalsMfc.Schema.PackFlashData();

            ThreadManager.Wait4Single();
            // Falls die Buildnummer geändert wurde und eine neue Datei erstellt wurde
            if (forceWrite || time != GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks)
            {
                LogMfc.Debug("Start writing to Flash");

                // The save result is reported through MsgMfc and not returned to the caller.
                ResultInfo res = ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);
                MsgMfc.SendResult(GlobalsMfc.Schema, res, ControllerService.TraceEnabled, false);

                ThreadManager.Wait4Single();

                LogMfc.Debug("Ending of writing to Flash");
            }
        }
        catch (Exception ex) // IO Errors
        {
            // The exception is logged here, and the finally block below releases dataLock.
            LogMfc.DebugExc("Error writing Flash!", ex);
        }
        finally
        {
            System.Threading.Monitor.Exit(dataLock);
        }
    }
    #endregion Flash-Schreiben

    #region flash laden

    /// <summary>
    /// Alle .mast einlesen, bzw. das letzte von mehreren
    /// </summary>
    public static void LoadSchema()
    {
        // With an invalid license it returns before stopping anything, so the running schema and
        // all pending fields stay as they are.
        if (!LicenseKey.IsValid())
        {
            LogMfc.Debug(SystemMessageId.LIC001.ToString());
            return;
        }

        LED.SetState(LEDState.LED_ERR_ENABLED_SCHEMA);

        // The running schema is stopped before its replacement is built.
        Stop();

        ConfigPack keepConfigPack = null;

        // With KeepConfig set, the current config pack is read before the flash reset below, so it
        // can be reapplied to the new schema.
        if (GlobalsMfc.KeepConfig)
        {
            keepConfigPack = new ConfigPack();
            LoadFlashConfigPack(keepConfigPack);
        }

        // T28084328
        // Wichtig! Damit nach dem Download nicht die Firmware startet,
        // weil diese üblicherweise von alleine gestartet wird. Ist ein Timing Problem.
        FlashMfc.ResetFlash();

        // The save result is only reported; the load below runs from the in-memory PendingSchema
        // either way.
        ResultInfo resOfflineSave = ModulIO.SaveSchema(PendingSchema);
        MsgMfc.SendResult(null, resOfflineSave, ControllerService.TraceEnabled, false);
        if (resOfflineSave.CanContinue)
        {
            if (ControllerService.TraceEnabled) MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS001, SystemMessageId.CFG.ToString(), SystemMessageId.NF_FLASH.ToString());
        }

        // When KeepConfig is false, keepConfigPack is null, so the new schema is built without a
        // configuration taken from a pack.
        if (LoadMastervisionSchema(PendingSchema, keepConfigPack).CanContinue)
        {
            // nur laden ohne Save, da gerade erledigt oben! ;0)
            if (GlobalsMfc.KeepConfig)
            {
                // KeepConfig is cleared before the pack is reapplied with keepconfig set to true.
                GlobalsMfc.KeepConfig = false; // darf zum Spreichen ermittelte ConfigPack nur nicht noch mal laden, daher das KeepConfig =false
                LoadFlashConfigPack(keepConfigPack, true);
            }

            // After a successful load the schema's config pack is saved, and the TCP server is
            // told the load succeeded.
            ResultInfo res = ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);
            MsgMfc.SendResult(null, res, ControllerService.TraceEnabled, false);

            ControllerService.TcpServer.SendLoadAnswer(true);
        }
        else
        {
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS005, SystemMessageId.CFG.ToString(), SystemMessageId.NF_FLASH.ToString());

            // On failure the TCP server gets a negative answer, but the code below still clears
            // the pending data and calls Start.
            ControllerService.TcpServer.SendLoadAnswer(false);
        }
        PendingSchema = null; // für GC

        if (PendingRssSchema != null)
        {
            ModulIO.SaveRssSchema(PendingRssSchema);
        }
        PendingRssSchema = null;
        SchemaSavePending = false;

        // Start runs on both paths, with whatever schema GlobalsMfc.Schema holds at this point.
        Start();

        // speicher freigeben T30776925
        try
        {
            LogMfc.Debug("GCSettings.LargeObjectHeapCompactionMode (before): ");

            // CompactOnce makes the next blocking full collection compact the large object heap,
            // after which the setting goes back to its default. Any exception is ignored.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Marks a load as pending, then runs LoadSchema on a new thread and returns without waiting
    /// for it.
    /// </summary>
    public static void RestoreSchema()
    {
        SchemaSavePending = true;
        Thread thr = new Thread(new ThreadStart(LoadSchema));
        thr.Start();
    }


    /// <summary>
    /// Die Beschreibung wird anhand der letzten Auftragsdatei wieder geladen
    /// Somit muss das KeepConfig nicht verwendet werden!
    /// </summary>
    public static bool LoadMastervisionSchemaMfc()
    {
        // Rebuilds the schema from the stored schema file instead of PendingSchema. It returns
        // true only when the schema and its config pack were applied.
        if (!LicenseKey.IsValid())
        {
            LogMfc.Debug(SystemMessageId.LIC001.ToString());
            return false;
        }

        LED.SetState(LEDState.LED_ERR_ENABLED_SCHEMA);

        // ba starts empty; if ModulIO.LoadSchema fills nothing, the length check returns false
        // before any result is looked at.
        byte[] ba = new byte[0];
        long lastWriteTime = 0;
        bool isTxState = false;
        ResultInfo resOfflineLoad = ModulIO.LoadSchema(ref ba, ref lastWriteTime, out isTxState);

        if (ba.Length == 0)
        {
            LogMfc.Debug(String.Concat("Keine Schema-Datei gefunden unter: ", ModulIO.SchemaDirFileNameCrc, SystemMessageId.NF_FLASH.ToString(), "?"));
            return false;
        }
        if (resOfflineLoad.CanContinue)
        {
            ConfigPack cp = new ConfigPack();
            // The stored config pack is loaded first. ResultInfo.Add then combines its result with
            // the schema load result, so both decide CanContinue.
            resOfflineLoad = LoadFlashConfigPack(cp);

            // laden
            if (ControllerService.TraceEnabled) MsgMfc.SendMessage(null, SystemMessageId.SYS002, SystemMessageId.CFG.ToString(), (new DateTime(lastWriteTime)).ToString());
            resOfflineLoad = ResultInfo.Add(resOfflineLoad, LoadMastervisionSchema(ba, cp));
            if (resOfflineLoad.CanContinue)
            {
                // isTxState only adds a SYS155 message after a successful load.
                if (isTxState)
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS155);

                // Applies the pack to the new schema with keepconfig set to false.
                WriteConfigPack2Ports(cp);

                return true;
            }
            else
            {
                // Fallback: the older backup is read into the same ba and lastWriteTime variables,
                // and the whole load is tried again with a fresh ConfigPack.
                resOfflineLoad = ModulIO.LoadSchemaBackupOld(ref ba, ref lastWriteTime);
                if (ba.Length == 0)
                {
                    LogMfc.Debug("Keine Schema-Datei (old) gefunden!");
                    return false;
                }

                if (resOfflineLoad.CanContinue)
                {
                    // laden
                    cp = new ConfigPack();
                    resOfflineLoad = LoadFlashConfigPack(cp);

                    if (ControllerService.TraceEnabled) MsgMfc.SendMessage(null, SystemMessageId.SYS002, SystemMessageId.CFG.ToString(), (new DateTime(lastWriteTime)).ToString());
                    resOfflineLoad = ResultInfo.Add(resOfflineLoad, LoadMastervisionSchema(ba, cp));

                    if (resOfflineLoad.CanContinue)
                    {
                        // The old backup is restored only after it has loaded successfully.
                        ModulIO.RestoreSchemaBackupOld();
                        WriteConfigPack2Ports(cp);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    MsgMfc.SendMessage(null, SystemMessageId.SYS006, SystemMessageId.SCH.ToString(), SystemMessageId.NF_FLASH.ToString());
                    MsgMfc.SendResult(null, resOfflineLoad);
                    return false;
                }
            }
        }
        else
        {
            MsgMfc.SendMessage(null, SystemMessageId.SYS006, SystemMessageId.SCH.ToString(), SystemMessageId.NF_FLASH.ToString());
            MsgMfc.SendResult(null, resOfflineLoad);
            return false;
        }
    }

    /// <summary>
    /// Reads a pack from storage into conPack. On failure it reports SYS006, sets the network error
    /// LED and returns the failing result.
    /// </summary>
    private static ResultInfo LoadFlashConfigPack(ConfigPack conPack)
    {
        ResultInfo res = ResultInfo.OK;
        res = ResultInfo.Add(res, ModulIO.LoadConfigPack(conPack));

        if (!res.CanContinue)
        {
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS006, SystemMessageId.CFG.ToString(), SystemMessageId.NFCFG.ToString());
            MsgMfc.SendResult(GlobalsMfc.Schema, res);

            // LED setzen
            LED.SetState(LEDState.LED_ERR_ENABLED_NETWORK);
        }

        return res;
    }

    /// <summary>
    /// Applies an already loaded pack to the current schema without keepconfig.
    /// </summary>
    public static ResultInfo WriteConfigPack2Ports(ConfigPack conPack)
    {
        return LoadFlashConfigPack(conPack, false);
    }

    /// <summary>
    /// Applies conPack to GlobalsMfc.Schema. An exception is reported as SYS006, logged and
    /// signalled by LED instead of being thrown.
    /// </summary>
    public static ResultInfo LoadFlashConfigPack(ConfigPack conPack, bool keepconfig)
    {
        ResultInfo res = ResultInfo.OK;
        try
        {
            LogMfc.Debug("Reading configpack with count: " + conPack.Count.ToString() + " items!");
            GlobalsMfc.Schema.LoadFlashConfigPack(conPack, keepconfig);

            if (ControllerService.TraceEnabled) MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS002, SystemMessageId.CFG.ToString(), SystemMessageId.NFCFG.ToString());
        }
        catch (Exception ex)
        {
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS006, SystemMessageId.CFG.ToString(), SystemMessageId.NFCFG.ToString());
            LogMfc.Debug("Error LoadFlashConfigPack #1 =>" + ex.Message + " Stack: " + ex.StackTrace);

            // LED setzen
            LED.SetState(LEDState.LED_ERR_ENABLED_NETWORK);
        }
        return res;
    }

    /// <summary>
    /// Builds the schema with SerializeMfc(true). On success it attaches the network configuration
    /// from NetworkManager.ReadConfig. On failure it returns a SYS006 result with
    /// NOSUPPORTFORMVERSION.
    /// </summary>
    public static ResultInfo LoadMastervisionSchema(byte[] form, ConfigPack conPack)
    {
        ResultInfo res = null;
        if (LoadSchemaFromAssembly(new SerializeMfc(true), form, conPack))
        {
            res = ResultInfo.OK;
            try
            {
                // für den Querverweis service.config zu main.mast
                NetworkConfiguration nc = new NetworkConfiguration();
                nc = ControllerService.NetworkManager.ReadConfig();
                GlobalsMfc.Schema.LocalNetworkConfig = nc;
            }
            catch (Exception ex)
            {
                // A failure reading the network configuration is only logged; the result stays OK.
                LogMfc.DebugExc("Fehler beim einlesen der service.config! ", ex);
            }
        }
        else
        {
            res = new ResultInfo(SystemMessageId.SYS006, SystemMessageId.SCH.ToString(), SystemMessageId.NOSUPPORTFORMVERSION.ToString());
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SYS006, SystemMessageId.SCH.ToString(), SystemMessageId.NOSUPPORTFORMVERSION.ToString());
        }

        return res;
    }

    /// <summary>
    /// Ein .mast laden
    /// </summary>
    /// <param name="rf"></param>
    /// <param name="form"></param>
    /// <returns></returns>
    private static Boolean LoadSchemaFromAssembly(SerializeMfc rf, byte[] form, ConfigPack conPack)
    {
        // Returns true only if every step up to the time-change subscriptions completes without an
        // exception.
        Boolean blReturn = false;

        try
        {
            LogMfc.Debug("START CREATING SCHEMA!");

            MemoryStream ms = new MemoryStream(form);
            // neu initialisieren
            try
            {
                // The old schema is disposed and set to null, and ResumeSchemaLink then hands null
                // to the dependent services before the new schema exists.
                if (GlobalsMfc.Schema != null)
                {
                    GlobalsMfc.Schema.Dispose();
                    GlobalsMfc.Schema = null;

                    ResumeSchemaLink();
                }

                // Creates the new schema and function block, and ResumeSchemaLink links every
                // dependent service to it.
                InitSchemaAndBlockMfc();

                ResumeSchemaLink();

                // Subscribed before DeSerialize, so the handler is already in place for the rest
                // of the load.
                GlobalsMfc.Schema.InterfacesLoaded += new RssEventHandler(initSchemaAndBlocks);

                // Konfiguration aus Parameter wenn verfügbar, oder (Konvertierung!)
                if (conPack != null)
                {
                    // The pack's configuration is supplied before deserialization. Without a pack,
                    // LoadConfigurationFromFlash is false.
                    GlobalsMfc.Schema.LoadConfigurationFromFlash = true;
                    GlobalsMfc.Schema.Configuration = conPack.SchemaConfiguration;
                }
                else
                {
                    GlobalsMfc.Schema.LoadConfigurationFromFlash = false;
                }

                GlobalsMfc.Schema.DeSerialize(rf, ms);

                // auf das geladene schema aktualisieren ;0)
                if (conPack != null)
                {
                    // After deserialization the pack takes the loaded schema's ControlSystemGuid.
                    conPack.ControlSystemGuid = GlobalsMfc.Schema.ControlSystemGuid;
                }

                // Nummer aus dem client einfügen
                if (ControllerService.DataClient is ProcessDataOnline)
                {
                    ((ProcessDataOnline)ControllerService.DataClient).RefreshHostname();
                }

                // Time-change handlers are attached only after a successful deserialization.
                GlobalsMfc.Schema.BeforeChangeTime += new RssEventHandler(BeforeChangeTime);
                GlobalsMfc.Schema.AfterChangeTime += new RssEventHandler(AfterChangeTime);
            }
            finally
            {
                ms.Close();
                ms.Dispose();
            }

            blReturn = true;

            LogMfc.Debug("DONE CREATING SCHEMA!");
        }
        catch (Exception ex)
        {
            // The message always names file.mast. The method returns false and sets the
            // communication error LED.
            MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Fehler beim Laden der Datei: " + "file.mast", ex);
            // im Falle eines Fehlers ein LED setzen
            LED.SetState(LEDState.LED_ERR_ENABLED_COMMUNICATION);
        }
        return blReturn;
    }

    /// <summary>
    /// Nachdem das Schema eingelesen wurde, auch die Blöcke initialisieren
    /// </summary>
    /// <param name="o"></param>
    private static void initSchemaAndBlocks(object o)
    {
        // Handler for InterfacesLoaded: it runs the Bert communication setup before the COM ports
        // are initialized and connected.
        GlobalsMfc.Schema.HandleBertCommunication();
        GlobalsMfc.Schema.InitializeAndConnectComPorts();
    }

    private static void BeforeChangeTime(object o)
    {
        // Only a running client on an online schema is flushed and stopped. Seconds are computed
        // as elapsed ticks divided by TicksPerSecond. For example, 45 seconds since
        // LastConfigSucceeded, with StartConfigSucceeded different from it, sends the stored
        // messages and then sleeps 2 s.
        if (ControllerService.MfcClient != null && GlobalsMfc.Schema.IsOnline && ControllerService.MfcClient.IsRunning)
        {
            long ticksdiffernce1 = (DateTime.Now.Ticks - ControllerService.MfcClient.LastConfigSucceeded) / TimeSpan.TicksPerSecond;
            if (ticksdiffernce1 < 60 && ControllerService.MfcClient.StartConfigSucceeded != ControllerService.MfcClient.LastConfigSucceeded)
            {
                LogMfc.Debug(DateTime.Now.ToString() + " send old messages!");

                ControllerService.MfcClient.SendMessageData();
                ControllerService.MfcClient.SendMultiMessageData();

                Thread.Sleep(2000);
            }

            ControllerService.MfcClient.Stop();
            LogMfc.Debug(DateTime.Now.ToString() + " holdRunTimeActive.Stop()!");
        }

        // The monitor is disabled in every case, followed by a 1 s pause before the time change
        // goes ahead.
        ControllerService.MonitorActive = false;

        Thread.Sleep(1000);
    }

    /// <summary>
    /// Reverses BeforeChangeTime. It re-enables and starts the monitor, and for an online schema it
    /// resets the client's ticks and restarts the client.
    /// </summary>
    private static void AfterChangeTime(object o)
    {
        ControllerService.MonitorActive = true;
        ControllerService.StartMonitor();

        if (ControllerService.MfcClient != null && GlobalsMfc.Schema.IsOnline)
        {
            ControllerService.MfcClient.ResetTicks();
            ControllerService.MfcClient.Start();
        }
    }


    #endregion flash laden

    #region Hilfsfunktion

    internal static void InitSchemaAndBlockMfc()
    {
        // Replaces the global schema without disposing the previous one; LoadSchemaFromAssembly
        // disposes it before calling this.
        GlobalsMfc.Schema = new SchemaMfc(new PortFactoryMfc());
        GlobalsMfc.Schema.FunctionBlock = new FunctionBlockMfc(GlobalsMfc.Schema);
    }

    /// <summary> 
    /// Die Schemaverbindung bei Änderung des Controllers erneuern
    /// </summary>
    private static void ResumeSchemaLink()
    {
        // Pushes the current GlobalsMfc.Schema, which may be null, to LogicQueue, the TCP server,
        // the data client and MfcClient. It also stops the TCP server's net clients.
        LogicQueue.Schema = GlobalsMfc.Schema;
        ControllerService.TcpServer.Schema = GlobalsMfc.Schema;
        ControllerService.TcpServer.StopNetClients();
        if (ControllerService.DataClient is ProcessDataOnline) ((ProcessDataOnline)ControllerService.DataClient).SetGlobalSchema(GlobalsMfc.Schema);
        ControllerService.MfcClient.SetSchema(GlobalsMfc.Schema);
    }

    /// <summary>
    /// Builds the name passed to the external program. Example: ControllerName "Station12" with
    /// block name "Pump A" gives "Station12_Pump-A" (16 characters), which is cut to
    /// "Station12_Pump-".
    /// </summary>
    internal static String CalculateControllerName()
    {
        string controllername = GlobalsMfc.ControllerName;
        // The block-name suffix is added only when the schema, its FunctionBlock and a non-empty
        // name all exist; otherwise the plain controller name is only length-checked.
        if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.FunctionBlock != null
                                      && !String.IsNullOrEmpty(GlobalsMfc.Schema.FunctionBlock.Name))
            controllername =
                String.Concat(
                    controllername,
                    "_",
                    GlobalsMfc.Schema.FunctionBlock.Name
                                   .Replace(' ', '-')
                                   .Replace('+', '-')
                                   .Replace('*', '-')
                                   .Replace('?', '-')
                                   .Replace('\'', '-')
                                   .Replace('$', '-')
                                   .Replace('(', '-')
                                   .Replace(')', '-')
                                   .Replace('&', '-')
                                   .Replace('%', '-')
                                   .Replace('§', '-')
                                   .Replace('!', '-')
                                   .Replace('\\', '-')
                                   .Replace('/', '-')
                                   .Replace("ö", "o")
                                   .Replace("ä", "a")
                                   .Replace("ü", "u")
                                   .Replace("Ö", "O")
                                   .Replace("Ä", "A")
                                   .Replace("Ü", "U")
                                   );

        // max. 15 Zeichen, wie beim java-Modbus
        if (controllername.Length > 15)
        {
            // Keeps the first 15 characters. For example, the 14-character name "ControllerNo14"
            // plus "_X" is cut to "ControllerNo14_".
            controllername = controllername.Substring(0, 15);
        }

        if (controllername.EndsWith("_"))
        {
            // Removes one trailing underscore, so "ControllerNo14_" becomes "ControllerNo14". A
            // name that ends in two underscores keeps one of them.
            controllername = controllername.Substring(0, controllername.Length - 1);
        }

        return controllername;
    }

    #endregion Hilfsfunktion

}
