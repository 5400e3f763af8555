/*
 * Runs the controller's supervision layer as static state. StartMonitor launches a
 * below-normal-priority loop that ticks about once a second. While the schema runs, that loop fans
 * out periodic checks, and otherwise it logs the schema's state. Schema bytes can come from flash,
 * from a client config pack or from a marker file. Each source places them in
 * SchemaManager.PendingSchema, and the loop applies them. Stop paths tear down the client, the
 * server, the logic processor and the schema in that order. Restart paths either restart the
 * schema in place or restart the whole platform through an external process.
 */
using LANRERO.Infrastructure;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;

public static partial class ControllerService
{
	public static CommServerMFTCP TcpServer;
	public static Thread NetClientThread;
	public static CommClientMfc MfcClient;
	public static bool MonitorActive;
	public static bool TraceEnabled = false;
	public static bool AutoRestartEnabled = true;
	public static int DefaultPort = 50000;
	/// <summary>
	/// Serializes LoadConfigPackThread's fallback load against LoadSchemaBytes, so only one of them
	/// decides schemaLoaded and fills PendingSchema at a time.
	/// </summary>
	private static TraceLockObject schemaCopyLock = new TraceLockObject(@"Processor.SchemaCopy");
	private static bool schemaLoaded;
	/// <summary>
	/// Keeps LoadConfigPackThread looping; BackgroundThread's schema-status logging runs only once
	/// this is false.
	/// </summary>
	private static bool waitingForSchema = true;
	/// <summary>
	/// Counts consecutive loop passes in which a schema exists but is not running; the healthy
	/// branch resets it, and passing 120 forces a reload.
	/// </summary>
	private static int notRunningCount = 0;
	public static IProcessDataClient DataClient = null;
	private static Worker worker = null;
	/// <summary>
	/// While true, each healthy pass tries to send mfcs4301, and the flag is cleared only when that
	/// send returns a non-null message.
	/// </summary>
	private static bool sendStartedMessage = false;
	public static INetworkManager NetworkManager = null;
	internal static bool LicenseValid = false;
	/// <summary>
	/// Keeps each abnormal schema state from being logged on every pass.
	/// </summary>
	private static bool schemaStateLogged = false;
	/// <summary>
	/// A non-null value means the listener-restart notice was already sent, so an ongoing listener
	/// outage is reported only once.
	/// </summary>
	private static MessageItem listenerMessage;

	public static bool ChecksEnabled = true;
	public static bool ReportsEnabled = true;
	/// <summary>
	/// Maximum age of MfcClient.LastConfigSucceeded before CheckTcpClient restarts the client; zero
	/// or less disables the age check.
	/// </summary>
	public static int ConfigMaxAgeHours = 6;
	public static bool ModbusManualRts = false;
	/// <summary>
	/// Tick deadline until which command queue tracing stays on after a stuck queue is detected.
	/// </summary>
	private static long queueTraceUntil = 0;

	/// <summary>
	/// Caches LicenseKey.IsValid() in LicenseValid, which CheckCommandQueue reads; the argument is
	/// ignored, which lets the method serve as a one-object callback.
	/// </summary>
	private static void UpdateLicenseState(object e)
	{
		if (LicenseKey.IsValid())
		{
			LicenseValid = true;
		}
		else
		{
			LicenseValid = false;
		}
	}

	/// <summary>
	/// BackgroundThread exits at once unless MonitorActive is already true, so set it before
	/// calling this.
	/// </summary>
	public static void StartMonitor()
	{
		Thread thread = new Thread(BackgroundThread) {
			Priority = ThreadPriority.BelowNormal
		};
		thread.Start();
	}

	/// <summary>
	/// Each part is stopped only if it exists; exceptions are logged, and the 8-second sleep in
	/// finally runs either way, so every call blocks at least 8 seconds.
	/// </summary>
	public static void StopServices(string e)
	{
		try
		{
			if (MfcClient != null)
			{
				MfcClient.Stop();
			}
			if (TcpServer != null)
			{
				TcpServer.StopNetClients();
				TcpServer.Stop(e);
			}
			if (Processor.LogicProcessor != null)
			{
				Processor.LogicProcessor.Stop();
			}
			if (GlobalsMfc.Schema != null)
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1009, "Restart application by restarter.txt");
				GlobalsMfc.Schema.Stop();
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1004, "MonoServer");
			}
			GlobalsMfc.Schema.DisconnectComPorts();
			LEDReder.SetState(LEDBERT.Started, false);
			LEDWAGO.SetState(LEDPFC.RestartTimer, false);
		}
		catch (Exception ex)
		{
			LogMfc.Debug("Something wrong happens in StopSchemaAndExit : " + ex.Message + "    " + ex.StackTrace);
		}
		finally
		{
			Thread.Sleep(8000);
		}

	}

	/// <summary>
	/// Clearing MonitorActive and waiting 8 seconds lets the background loop see the flag after its
	/// 1-second sleep and leave before teardown begins; with the final sleep, a call takes at least
	/// 16 seconds.
	/// </summary>
	public static void ShutdownAndLog(string e)
	{
		try
		{
			LogMfc.Debug("Stop system, reason: " + e);
			MonitorActive = false;
			Thread.Sleep(8000);
			if (MfcClient != null)
			{
				MfcClient.Stop();
			}
			if (TcpServer != null)
			{
				TcpServer.StopNetClients();
				TcpServer.Stop(e);
			}
			if (Processor.LogicProcessor != null)
			{
				Processor.LogicProcessor.Stop();
			}
			if (GlobalsMfc.Schema != null)
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1009, "Restart application by restarter.txt");
				GlobalsMfc.Schema.Stop();
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1004, "MonoServer");
			}
			GlobalsMfc.Schema.DisconnectComPorts();
			LEDReder.SetState(LEDBERT.Started, false);
			LEDWAGO.SetState(LEDPFC.RestartTimer, false);
		}
		catch (Exception ex)
		{
			LogMfc.Debug("Something wrong happens in StopSchemaAndExit : " + ex.Message + "    " + ex.StackTrace);
		}
		finally
		{
			Thread.Sleep(8000);
		}
	}

	public static void LogSystemInfo()
	{
		PointsInformation pointsInformation = new PointsInformation(true);
		WritePointsInformation(pointsInformation);
		LogMfc.Debug("##################################################################################################################");
		LogMfc.Debug("Version of the Controller: " + GlobalsMfc.ControllerVersion);
		LogMfc.Debug("Points to prepare for Client: " + pointsInformation.Points);
		// Logs the daylight zone name when the current local time falls in daylight saving time,
		// and the standard name otherwise.
		if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
		{
			LogMfc.Debug("Daylight saving time: " + TimeZoneInfo.Local.DaylightName);
		}
		else
		{
			LogMfc.Debug("Daylight saving time: " + TimeZoneInfo.Local.StandardName);
		}
		LogMfc.Debug("Date and time: " + DateTime.Now.ToString());
		LogMfc.Debug("##################################################################################################################");
	}

	/// <summary>
	/// Failures in both steps are swallowed. Sending runs on its own thread, so a slow
	/// SendInformation does not hold up the logging caller.
	/// </summary>
	private static void WritePointsInformation(PointsInformation e)
	{
		try
		{
			File.WriteAllText(StringResolver.LookupString(1237270541), e.Points.ToString());
			ModulIO.SyncFat32Linux();
		}
		catch (Exception)
		{
		}
		try
		{
			Thread thread = new Thread(new ParameterizedThreadStart(SendPointsInformation));
			thread.Start(e);
		}
		catch (Exception)
		{
		}
	}

	private static void SendPointsInformation(object e)
	{
		try
		{
			((PointsInformation)e).SendInformation();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Retries the fallback schema load until waitingForSchema is cleared. The counter starts at
	/// 30, so the first pass tries at once. After a try it drops to 0 and rises by one per
	/// one-second pass, so the next try comes 31 passes later.
	/// </summary>
	private static void LoadConfigPackThread()
	{
		LED.SetState(LEDState.WaitingForSchema);
		int num = 0x1e;
		while (waitingForSchema)
		{
			if (num == 0x1e)
			{
				LogSystemInfo();
			}
			if ((num == 0x1e))
			{
				MonitorExt.Enter2(schemaCopyLock, GlobalsMfc.Schema);
				try
				{
					if (!schemaLoaded)
					{
						LogMfc.Debug("No update needed. Load config pack from the client as a fallback.");
						TraceEnabled = false;
						UpdateTrace();

						// A .NET schema is reloaded in place and ends this loop. A successful TLS
						// load only sets schemaLoaded, so later passes skip the work until
						// StopLoop is called.
						if (SchemaManager.IsDotNetSchema())
						{
							schemaLoaded = true;
							SchemaManager.PendingSchema = null;
							SchemaManager.ReloadSchema();
							waitingForSchema = false;
						}
						else if (GlobalsMfc.ControllerHasTLSSupport)
						{
							string[] array = ControllerSchemaClient.GetControllerSchema();
							// The client returns the schema in element 0 and the visualization in
							// element 1, both Base64; an empty first element counts as no schema,
							// and the load is retried after another 31 passes.
							if (array != null && array[0].Length > 0)
							{
								SchemaManager.PendingSchema = Convert.FromBase64String(array[0]);
								LogMfc.Debug("Schema bytes from Flash loaded: schema-bytes: " + array[0].Length.ToString() + " got visualization with bytes: " + array[1].Length.ToString() + ".");
								SchemaManager.ApplyPendingSchema();
								ModulIO.SaveSchema(SchemaManager.PendingSchema);
								if (array[1].Length > 0)
								{
									ModulIO.SaveVisualization(Convert.FromBase64String(array[1]));
									// Nulling the elements drops the references to the Base64
									// strings as soon as they have been decoded.
									array[1] = null;
								}
								array[0] = null;
								schemaLoaded = true;
							}
							else
							{
								LED.SetState(LEDState.NoSchemaLoaded);
							}
						}
						else
						{
							LogMfc.Debug("The Service may have problems with this firmware since TLS has not been detected");
						}
					}
				}
				catch (ThreadInterruptedException)
				{
					LogMfc.Debug("Thread interrupted (stop thread)");
					break;
				}
				catch (Exception exception)
				{
					LogMfc.DebugExc("Error in ThreadLoadConfigPackFromClient", exception);
				}
				finally
				{
					// Resets the counter even after a failed attempt, so errors also wait the full
					// interval before the next try.
					num = 0;
					MonitorExt.Exit(schemaCopyLock);
				}
			}
			else
			{
				num++;
			}
			Thread.Sleep(1000);
		}
	}

	public static void RefreshClientVersion()
	{
		if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.IsOnline)
		{
			MfcClient.RefreshVersion(GlobalsMfc.ControllerVersion);
		}
	}

	/// <summary>
	/// num counts passes, and each task fires when num is a multiple of its period divided by
	/// loopSleepTimeInSec. The added 50 ms sleeps make a healthy pass about 1.45 seconds, so the
	/// periods are passes rather than exact seconds. num resets at 3600, so 140 does not divide
	/// evenly: the TCP check fires at 3500 and next at 140 after the reset, a 240-pass gap. A
	/// loopSleepTimeInSec above 5 would make 5 / loopSleepTimeInSec zero, and the modulo would
	/// throw.
	/// </summary>
	private static void BackgroundThread()
	{
		LogMfc.Debug("Start background thread");
		int num = 0;
		int loopSleepTimeInSec = 1;
		Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
		while (MonitorActive)
		{
			try
			{
				Thread.Sleep(1000 * loopSleepTimeInSec);
				num++;
				if (!MonitorActive)
				{
					break;
				}
				//for TLS controller a config schema can be set via telnet
				if (File.Exists("/tmp/RemoteSchema.xml"))
				{
					LogMfc.Debug("Schema set by Telnet");
					try
					{
						File.Delete("/tmp/RemoteSchema.xml");
						MemoryTributary memoryTributary = new MemoryTributary();
						try
						{
							GlobalsMfc.Schema.Serialize(GlobalsMfc.Schema.Serializer, memoryTributary);
							SchemaManager.PendingSchema = memoryTributary.ToArray();
						}
						finally
						{
							((IDisposable)memoryTributary).Dispose();
						}
					}
					catch (Exception exception)
					{
						LogMfc.DebugExc("Error in create schema bytesL: ", exception);
					}
				}
				// This is the healthy state: nothing is pending, and a schema exists that has
				// finished loading and is running.
				if (SchemaManager.PendingSchema == null && GlobalsMfc.Schema != null && !GlobalsMfc.Schema.IsLoading && GlobalsMfc.Schema.IsRunning)
				{
					notRunningCount = 0;
					if (sendStartedMessage && MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs4301) != null)
					{
						sendStartedMessage = false;
					}
					Thread.Sleep(50);
					// Runs hourly on its own thread, so the client call does not stall this loop.
					if (num % (3600 / loopSleepTimeInSec) == 0)
					{
						Thread thread = new Thread(RefreshClientVersion);
						thread.Start();
					}
					Thread.Sleep(50);
					// Saves every 300 passes or on the schema's request; the flag is cleared
					// before saving, so a request raised during the save is kept for a later pass.
					if (GlobalsMfc.Schema != null && (num % (300 / loopSleepTimeInSec) == 0 || GlobalsMfc.Schema.SaveFlashConfigPack))
					{
						GlobalsMfc.Schema.SaveFlashConfigPack = false;
						SchemaManager.SaveFlashConfigPack();
					}

					Thread.Sleep(50);
					if (num % (5 / loopSleepTimeInSec) == 0)
					{
						CheckCommandQueue();
					}
					Thread.Sleep(50);
					if (num % (140 / loopSleepTimeInSec) == 0)
					{
						CheckTcpClient();
					}
					Thread.Sleep(50);
					if (num % (30 / loopSleepTimeInSec) == 0)
					{
						CheckInterfaces();
					}
					Thread.Sleep(50);

					if (num % (60 / loopSleepTimeInSec) == 0)
					{
						LED.CheckWarning();
					}
				}
				else if (!waitingForSchema)
				{
					if (SchemaManager.PendingSchema != null)
					{
						if (!schemaStateLogged)
						{
							schemaStateLogged = true;
							LogMfc.Debug("Schema is loading.");
						}
					}
					else if (GlobalsMfc.Schema == null)
					{
						if (!schemaStateLogged)
						{
							schemaStateLogged = true;
							LogMfc.Debug("Schema loaded is empty.");
						}
					}
					else if (GlobalsMfc.Schema.IsLoading)
					{
						if (!schemaStateLogged)
						{
							schemaStateLogged = true;
							LogMfc.Debug("Schema is loading.");
						}
					}
					else if (!GlobalsMfc.Schema.IsRunning)
					{
						if (!schemaStateLogged)
						{
							schemaStateLogged = true;
							LogMfc.Debug("Schema is not running.");
						}
						notRunningCount++;
						// After 121 consecutive passes without a running schema, the schema is
						// reloaded and the count starts over.
						if (notRunningCount > 120)
						{
							notRunningCount = 0;
							LogMfc.Debug("Schema is not running for 120 intervals.");
							SchemaManager.ReloadSchema();
						}
					}
					else if (schemaStateLogged)
					{
						schemaStateLogged = false;
						LogMfc.Debug("Schema is back loaded.");
					}
				}
				// While SchemaSavePending is set, a pending schema waits across passes and is not
				// applied.
				if (SchemaManager.PendingSchema != null && !SchemaManager.SchemaSavePending)
				{
					LogMfc.Debug("No update needed. Updating Config.");
					SchemaManager.ApplyPendingSchema();
				}
				// The file check comes before TryCreateSystemFromFunction, so that call only
				// happens every 30 passes, on TLS controllers, when the loader file exists.
				if (num % (30 / loopSleepTimeInSec) == 0 && GlobalsMfc.ControllerHasTLSSupport && File.Exists("/ModuleIO/FlashLoader.bin") && ControllerSchemaClient.TryCreateSystemFromFunction())
				{
					FlashMfc.ResetFlash();
					RestartPlatform();
				}
				Thread.Sleep(50);
				if (num % (120 / loopSleepTimeInSec) == 0)
				{
					CheckConnectionListener();
				}
				Thread.Sleep(50);
				if (num % (3600 / loopSleepTimeInSec) == 0)
				{
					LogMfc.Debug(DateTime.Now.ToString() + " cleanup Large Object Heap in Background thread");
					// CompactOnce takes effect on the next blocking full collection, which the
					// forced collect that follows provides.
					GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
					GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
					GC.WaitForPendingFinalizers();
				}
				Thread.Sleep(50);
				// Every 600 passes, an invalid license disconnects the COM ports, but the loop
				// keeps running.
				if (num % (600 / loopSleepTimeInSec) == 0 && !LicenseKey.IsValid())
				{
					LogMfc.Debug("No valid license, disconnect communication");
					if (GlobalsMfc.Schema != null)
					{
						GlobalsMfc.Schema.DisconnectComPorts();
					}
				}
				if (num % (3600 / loopSleepTimeInSec) == 0)
				{
					num = 0;
				}
			}
			catch (ThreadInterruptedException)
			{
				LogMfc.Debug("Thread interrupted (stop background thread)");
				return;
			}
			catch (Exception exception2)
			{
				try
				{
					MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Exception in background thread", exception2);
				}
				catch (Exception arg)
				{
					LogMfc.Debug("Exception in catch: ex: " + exception2.Message + "    e: " + arg.Message);
				}
			}
		}
		LogMfc.Debug("End of background thread");
	}

	private static void CheckInterfaces()
	{
		if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.CheckInterfacesAndGetRestart())
		{
			Restart("CheckInterfacesAndGetRestart");
		}
	}

	/// <summary>
	/// Runs every 120 passes. A live listener thread clears listenerMessage, so a later outage is
	/// reported again. Otherwise, the restart runs on its own thread because it sleeps 5 seconds.
	/// </summary>
	private static void CheckConnectionListener()
	{
		if (TcpServer != null)
		{
			if (NetClientThread != null && NetClientThread.IsAlive)
			{
				if (listenerMessage != null)
				{
					listenerMessage = null;
				}
				LogMfc.Debug(DateTime.Now.ToString() + ": Close Connection Listener is still running");
				return;
			}
			if (listenerMessage == null)
			{
				listenerMessage = MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1302, "Close Connection Listener", "Close Connection Listener");
			}
			Thread thread = new Thread(RestartConnectionListener);
			thread.Start();
			LogMfc.Debug(DateTime.Now.ToString() + ": Connection Listener started");
		}
	}

	private static void RestartConnectionListener()
	{
		try
		{
			if (NetClientThread != null && NetClientThread.IsAlive)
			{
				TcpServer.Stop("Close Connection Listener");
				NetClientThread.Interrupt();
				// Join is skipped when the thread is still in WaitSleepJoin, so the method does
				// not wait for an interrupted, sleeping listener to finish.
				if (NetClientThread.IsAlive && NetClientThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin)
				{
					NetClientThread.Join();
				}
			}
		}
		catch (Exception exception)
		{
			LogMfc.DebugExc("Error in Connection listener Thread", exception);
		}
		finally
		{
			// Runs even if stopping failed, so the listener is always restarted after a 5-second
			// pause. A thread that has run can't be started again, so the listener gets a new one.
			Thread.Sleep(5000);
			NetClientThread = new Thread(TcpServer.Start);
			NetClientThread.Start();
		}
	}

	/// <summary>
	/// Acts only when a client exists and the schema is online, and skips while the client is
	/// starting. It restarts the client if its data thread is missing or dead, or else if the last
	/// successful config is too old. With ConfigMaxAgeHours 6, a check at 14:00 restarts the client
	/// when LastConfigSucceeded falls before 08:00.
	/// </summary>
	private static void CheckTcpClient()
	{
		DateTime dateTime;
		if (MfcClient != null && GlobalsMfc.Schema.IsOnline)
		{
			if (!MfcClient.IsStarting)
			{
				try
				{
					if (MfcClient.DataThread == null || !MfcClient.DataThread.IsAlive)
					{
						Thread thread = new Thread(RestartClient);
						thread.Start();
					}
					else if (ConfigMaxAgeHours > 0)
					{
						long lastConfigSucceeded = MfcClient.LastConfigSucceeded;
						dateTime = DateTime.Now;
						dateTime = dateTime.AddHours(-ConfigMaxAgeHours);
						if (lastConfigSucceeded < dateTime.Ticks)
						{
							dateTime = DateTime.Now;
							LogMfc.Debug(dateTime.ToString() + " Last Communication is to Old! , restart thread.");
							Thread thread2 = new Thread(RestartClient);
							thread2.Start();
						}
					}
					dateTime = DateTime.Now;
					LogMfc.Debug(dateTime.ToString() + " Tcpip Thread checked successfully!.");
					return;
				}
				catch (Exception exception)
				{
					dateTime = DateTime.Now;
					LogMfc.DebugExc(dateTime.ToString() + " CatchAction", exception);
					return;
				}
			}
			dateTime = DateTime.Now;
			LogMfc.Debug(dateTime.ToString() + " Tcpip Thread is still Starting!.");
			return;
		}
		dateTime = DateTime.Now;
		LogMfc.Debug(dateTime.ToString() + " Skip work, not online or client not found.");
	}

	/// <summary>
	/// Sends the restart notice before stopping, and starts the client again after the stop
	/// returns.
	/// </summary>
	private static void RestartClient()
	{
		MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1302, new string[] { "Restart TCPIP-Client", "Restart TCPIP-Client" }, true);
		MfcClient.Stop();
		MfcClient.Start();
	}

	private static void StopClient()
	{
		MfcClient.Stop();
	}

	/// <summary>
	/// A pending reboot request preempts all other checks. A thread pool state above 1 is reported
	/// as an error. A stuck queue turns tracing on and pushes the trace deadline two minutes out: a
	/// stall at 10:00:00 keeps tracing on until a check after 10:02:00, unless another stall
	/// extends it.
	/// </summary>
	private static void CheckCommandQueue()
	{
		if (GlobalsMfc.RebootController && GlobalsMfc.CanStopAndReboot)
		{
			RestartPlatform();
			return;
		}
		int num;
		string empty;
		DateTime dateTime;
		if (CheckThreadPool.CheckIfStateChanged(out num))
		{
			LogMfc.Debug(CheckThreadPool.ThreadPoolInfo);
			if (CheckThreadPool.ThreadPoolState > 1)
			{
				MsgMfc.SendErrorMessage(GlobalsMfc.Schema, "ThreadPoolStatus", CheckThreadPool.ThreadPoolInfo, false);
			}
		}
		if (LicenseValid && GlobalsMfc.Schema.HasEnoughPoints && !GlobalsMfc.Schema.CommandQueue.ThreadIsWorking(out empty))
		{
			dateTime = DateTime.Now;
			LogMfc.Debug(dateTime.ToString() + " CommandQueue STUCKED! Thread: " + empty);
			MsgMfc.SendErrorMessage(GlobalsMfc.Schema, "CommandQueue exist for a while", empty, false);
			GlobalsMfc.Schema.CommandQueue.Trace = true;
			GlobalsMfc.Schema.CommandQueue.ExecuteAndRestartTimer();
			dateTime = DateTime.Now;
			dateTime = dateTime.AddMinutes(2);
			queueTraceUntil = dateTime.Ticks;
			return;
		}
		dateTime = DateTime.Now;
		if (dateTime.Ticks > queueTraceUntil)
		{
			GlobalsMfc.Schema.CommandQueue.Trace = false;
		}
		if (!LicenseValid)
		{
			LogMfc.Debug("Skipped: Not valid license.");
			return;
		}
		if (!GlobalsMfc.Schema.HasEnoughPoints)
		{
			LogMfc.Debug("Skipped: No enough points.");
			return;
		}
		LogMfc.Debug("Commandqueue checked successfully!");
	}

	/// <summary>
	/// Restarts the schema in place without restarting the platform. The client's ticks are reset
	/// only if it is running online. After a 5-second pause, the COM ports are connected and
	/// indexed before Start, and the manual RTS setting is applied before Start.
	/// </summary>
	private static void Restart(string e)
	{
		LogMfc.Debug("Stopping schema and restart due: " + e + StringResolver.LookupString(1237278215));
		MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1009, e);
		LogMfc.Debug("Stopping running schema");
		GlobalsMfc.Schema.Stop();
		MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1004, "MonoServer");
		GlobalsMfc.Schema.DisconnectComPorts();
		if (MfcClient != null && GlobalsMfc.Schema.IsOnline && MfcClient.IsRunning)
		{
			MfcClient.ResetTicks();
		}
		Thread.Sleep(5000);
		MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1010);
		GlobalsMfc.Schema.InitializeAndConnectComPorts();
		GlobalsMfc.Schema.InitializeIndexComPorts();
		GlobalsMfc.Schema.ModbusSlaveManualRTS = ModbusManualRts;
		GlobalsMfc.Schema.Start();
		MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1003, "MonoServer");
	}

	private static bool IsLicenseValid()
	{
		return LicenseKey.IsValid();
	}

	/// <summary>
	/// The argument must be a NetworkConfiguration, or the cast throws InvalidCastException.
	/// </summary>
	private static void WriteNetworkConfig(object e)
	{
		NetworkConfiguration networkConfiguration = (NetworkConfiguration)e;
		TcpServer.NetworkManager.WriteConfig(networkConfiguration);
	}

	/// <summary>
	/// The argument must be a boxed DateTime. Without a schema, the OS time is set directly;
	/// otherwise, the schema applies the change.
	/// </summary>
	private static void ReloadStaticsThread(object e)
	{
		LogMfc.Debug("Start ReloadStaticsThread");
		DateTime dateTime = (DateTime)e;
		if (GlobalsMfc.Schema == null)
		{
			SchemaMfc.SetOsTime(dateTime);
			return;
		}
		GlobalsMfc.Schema.ChangeTime(dateTime);
	}

	private static bool LoadSchemaFile(Stream ef)
	{
		bool result = LoadSchemaFileFromClient(ef);
		ThreadManager.Wait4Single();
		return result;
	}

	private static bool CheckSchemaBytes(byte[] eg)
	{
		return true;
	}

	private static bool LoadSchemaBytes(byte[] h)
	{
		return LoadSchemaBytes(h, null);
	}

	/// <summary>
	/// Takes the TcpServer lock before schemaCopyLock. A new schema is rejected only when the
	/// startup wait is still on and a schema is already loaded.
	/// </summary>
	private static bool LoadSchemaBytes(byte[] eg, byte[] @as)
	{
		MonitorExt.Enter(TcpServer);
		MonitorExt.Enter(schemaCopyLock);
		try
		{
			if (!waitingForSchema || !schemaLoaded)
			{
				schemaLoaded = true;
				LogMfc.Debug("MaybeLoadTLSSchemaConfigPack");
				// Leading 0 or 1 followed by 5, 6 or 7 drops the first byte: {1, 6, ...} of length
				// 100 becomes 99 bytes starting at the 6. The array must hold at least one byte,
				// and two if the first is 0 or 1, or indexing throws.
				if (eg[0] == 0 || eg[0] == 1)
				{
					if (eg[1] < 8 && eg[1] > 4)
					{
						SchemaManager.PendingSchema = eg.CopyFromByteArray(1, eg.Length - 1);
					}
					else
					{
						SchemaManager.PendingSchema = eg;
					}
				}
				else
				{
					SchemaManager.PendingSchema = eg;
				}
				// The second array is stored as PendingRssSchema only when supplied; otherwise,
				// any earlier value stays.
				if (@as != null)
				{
					SchemaManager.PendingRssSchema = @as;
				}
			}
		}
		finally
		{
			MonitorExt.Exit(schemaCopyLock);
			Monitor.Exit(TcpServer);
		}
		return schemaLoaded;
	}

	/// <summary>
	/// Ends LoadConfigPackThread after its current pass and enables BackgroundThread's status
	/// branch.
	/// </summary>
	public static void StopLoop()
	{
		waitingForSchema = false;
	}

	/// <summary>
	/// Returns true whatever the load outcome; LoadSchemaFile passes the result through.
	/// </summary>
	private static bool LoadSchemaFileIgnoreResult(Stream eg)
	{
		LoadSchemaFileFromClient(eg);
		ThreadManager.Wait4Single();
		return true;
	}

	/// <summary>
	/// Returns false without taking locks when there is no schema. Otherwise, it takes the client
	/// lock, then the server lock, and parses the config pack. LoadConfigPack runs under
	/// GlobalsMfc.LockObject and reports back through its ref arguments, including TraceEnabled.
	/// Any exception sends mfcs1502 and yields false.
	/// </summary>
	private static bool LoadSchemaFileFromClient(Stream str)
	{
		if (GlobalsMfc.Schema == null)
		{
			return false;
		}
		MonitorExt.Enter2(MfcClient, GlobalsMfc.Schema);
		MonitorExt.Enter2(TcpServer, GlobalsMfc.Schema);
		bool result = false;
		try
		{
			ConfigPack configPack = ConfigPack.Create(GlobalsMfc.Schema.Serializer, str);
			bool flag = false;
			bool activateNtp = GlobalsMfc.Schema.ActivateNtp;
			byte[] array = null;
			byte[] ntpTimezoneToApply = null;
			bool flag2 = false;
			bool flag3 = false;
			bool flag4 = false;
			// A null hostname becomes empty, so the later Equals comparison never runs on null.
			string text = string.IsNullOrEmpty(GlobalsMfc.Schema.ClientHostname) ? string.Empty : GlobalsMfc.Schema.ClientHostname;
			ThreadManager.Wait4Single();
			MonitorExt.Enter2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
			try
			{
				flag = GlobalsMfc.Schema.LoadConfigPack(configPack, ref TraceEnabled, ref flag4, ref array, ref ntpTimezoneToApply, ref flag2, ref flag3);
			}
			finally
			{
				MonitorExt.Exit2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
			}
			ThreadManager.Wait4Single();
			// A platform restart request skips every follow-up step: schema bytes, trace, config
			// save, Modbus slave and client handling.
			if (flag2)
			{
				RestartPlatform();
			}
			else
			{
				if (array != null && array.Length > 0)
				{
					LoadSchemaBytes(array, ntpTimezoneToApply);
				}
				UpdateTrace();
				ThreadManager.Wait4Single();
				ThreadManager.Wait4Single();
				if (flag)
				{
					SchemaManager.SaveConfig();
				}
				if (flag3)
				{
					GlobalsMfc.Schema.StartModbusSlave();
				}
				// A changed hostname restarts the client on its own thread. If it is unchanged and
				// the schema is online, the client is started directly. Otherwise, the client is
				// stopped on its own thread.
				if (!text.Equals(GlobalsMfc.Schema.ClientHostname))
				{
					if (MfcClient != null)
					{
						Thread thread = new Thread(RestartClient);
						thread.Start();
					}
				}
				else if (GlobalsMfc.Schema.IsOnline)
				{
					MfcClient.Start();
				}
				else if (MfcClient != null)
				{
					Thread thread2 = new Thread(StopClient);
					thread2.Start();
				}
			}
			result = true;
		}
		catch (Exception e)
		{
			result = false;
			MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.mfcs1502, e);
		}
		finally
		{
			Monitor.Exit(TcpServer);
			Monitor.Exit(MfcClient);
		}
		return result;
	}

	/// <summary>
	/// Waits at most 10 seconds for PlatformToRestart, then restarts whether or not that task
	/// finished. Flex controllers restart by deleting /TempRestart.dat, and nothing happens if the
	/// file is absent. Other controllers launch RestartArpMiddleware when
	/// GlobalsMfc.ConnectToArpPlc is set, and otherwise launch mono with RemoteRestarter.txr.
	/// </summary>
	private static void RestartPlatform()
	{
		Task task = Task.Run(delegate
		{
			PlatformToRestart();
		});
		Task.WaitAny(new Task[] { task }, 10000);
		if (GlobalsMfc.RunningController == Controller.Flex)
		{
			LogMfc.Debug("Restart platform by deleting 'TempRestart.dat'");
			if (File.Exists("/TempRestart.dat"))
			{
				File.Delete("/TempRestart.dat");
				return;
			}
		}
		else
		{
			if (GlobalsMfc.ConnectToArpPlc)
			{
				LogMfc.Debug("Restart ARP Middleware, RestartArpMiddleware executable");
				Process.Start("RestartArpMiddleware", "RestartArpMiddleware");
				return;
			}
			LogMfc.Debug("Restart platform by restarting RemoteRestarter.txr");
			Process.Start("mono", "RemoteRestarter.txr");
		}
	}

	/// <summary>
	/// Pushes TraceEnabled to the server and to the client, if one exists. Call it after anything
	/// changes TraceEnabled, such as LoadConfigPack through its ref argument or the fallback load
	/// that clears it.
	/// </summary>
	private static void UpdateTrace()
	{
		TcpServer.Trace = TraceEnabled;
		if (MfcClient != null)
		{
			MfcClient.Trace = TraceEnabled;
		}
	}
}
