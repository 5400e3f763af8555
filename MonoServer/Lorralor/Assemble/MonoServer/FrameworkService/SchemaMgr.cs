/*
 * Manages the lifecycle of the single global schema held in GlobalsMfc.Schema: loading it from
 * flash or from a freshly received byte array, starting and stopping it, and saving its
 * configuration back to flash. Loading replaces the global schema, pushes the new instance to the
 * logic queue, server, process data and client, and hooks its events. Start then checks points and
 * activation, starts the schema and the online client, and reports the result. Configuration saves
 * run under a lock, and a save requested while the lock is held makes the running save loop once
 * more. A new schema is loaded by setting NewSchema (and optionally NewSchemaRSS) and calling
 * LoadNewSchemaAsync.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using static Lorralor.Assemble.Model.Common.Processor;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;

namespace Lorralor.Assemble.MonoServer.FrameworkService
{
	public static class SchemaMgr
	{
		/// <summary>
		/// Byte threshold for the progress log in SaveConfigToFlashP; 1048576 bytes is one
		/// mebibyte, so each log line reports whole megabytes written.
		/// </summary>
		private const int MessageAfterBytesWritten = 1048576;

		public static void Start()
		{
			// The hostname is set on its own thread, so a slow script or service restart does not
			// delay the schema start below.
			var thread = new Thread(SetHostName);
			thread.Start();

			if (GlobalsMfc.Schema != null)
			{
				GlobalsMfc.Schema.RuntimeActivated = Framework.IsActivated;
				LogMfc.Debug("Micro: Checking points...");
				var pointsSummary = new PointsSummary();
				// The summary is filled from the schema; a total of zero skips the pool check
				// entirely and counts as having enough points.
				Calculator.GetTotalPoints(pointsSummary, GlobalsMfc.Schema);
				if (pointsSummary.TotalPoints > 0UL)
				{
					if (GlobalsMfc.Schema.Points.Length != 0)
					{
						try
						{
							// Before the available points are read, the schema's points are merged
							// into the SD pool using a 28-day span; a failure here is only logged,
							// and the check continues with whatever the pool reports.
							Pools.MergeSdPoolWithTime(GlobalsMfc.Schema.Points, new TimeSpan(28, 0, 0, 0));
						}
						catch (Exception ex)
						{
							LogMfc.Debug(ex.Message);
						}
					}
					PoolBase p = new Pool();
					long points = p.GetPoints();
					// The unsigned total is cast to long to compare with the pool; for example,
					// 500 needed against 300 existing sets HasEnoughPoints to false, but the
					// schema still starts.
					if ((long)pointsSummary.TotalPoints > points)
					{
						LogMfc.Debug("Micro: Not enough points available! (Existing: " + points.ToString() + " / Needed: " + pointsSummary.TotalPoints.ToString() + ")");
						GlobalsMfc.Schema.HasEnoughPoints = false;
					}
					else
					{
						LogMfc.Debug("Micro: Points checked! (Existing: " + points.ToString() + " / Needed: " + pointsSummary.TotalPoints.ToString() + ")");
						GlobalsMfc.Schema.HasEnoughPoints = true;
					}
				}
				else
				{
					LogMfc.Debug("Micro: No points needed!");
					GlobalsMfc.Schema.HasEnoughPoints = true;
				}

				Framework.PrintDeviceInfo();
				LogMfc.Debug("Micro: Starting schema (version " + GlobalsMfc.Schema.LoadedVersionNumber + ") from " + FlashMfc.SchemaDirectoryName + "  ... Please wait!");

				try
				{
					// Records the loaded version next to the schema files; any write failure is
					// ignored so the start is not interrupted.
					File.WriteAllText(FlashMfc.SchemaDirectoryName + "/version", GlobalsMfc.Schema.LoadedVersionNumber.ToString());
				}
				catch (Exception)
				{
				}

				GlobalsMfc.Schema.ModbusSlaveManualRTS = Framework.ManualRTS;

				LogMfc.Debug("Micro: BlockVisualizationData BEGIN");
				// Visualization data is held back while the schema starts; the finally block
				// clears the flag even if Schema.Start or a later step throws.
				Framework.Server.BlockVisualizationData = true;
				try
				{
					GlobalsMfc.Schema.Start();

					if (GlobalsMfc.Schema.IsOnline)
					{
						Framework.Client.Start();
					}

					// Schon hier starten, damit seitens der Zentrale schon alle Communication Nachrichten aufgefangen werden können
					MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadNewSchemaSucceeded);

					if (!GlobalsMfc.Schema.HasEnoughPoints)
					{
						MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Error, new[] { "Punkte fehlen!" });
					}

					if (!Framework.IsActivated)
					{
						MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Error, new[] { "Runtime nicht aktiviert!" });
					}
					Framework.LoadedSchemaStarted();
				}
				finally
				{
					Framework.Server.BlockVisualizationData = false;
					LogMfc.Debug("Micro: BlockVisualizationData END");
				}
			}
		}

		public static void Stop()
		{
			if (GlobalsMfc.Schema != null)
			{
				// ClientRequestInterval is set to the largest 32-bit unsigned value before the
				// client and schema are stopped.
				GlobalsMfc.Schema.ClientRequestInterval = 4294967295;
				if (Framework.Client != null)
				{
					Framework.Client.Stop();
				}
				GlobalsMfc.Schema.Stop();

				// COM ports are disconnected last, after the schema itself has stopped.
				GlobalsMfc.Schema.DisconnectComPorts();
			}
		}

		private static void SetHostName()
		{
			// Builds the hostname from the controller name plus the function block name, with
			// listed special characters replaced by dashes and German umlauts and sharp s spelled
			// out. The result is cut to 15 characters and one trailing dash is dropped. Example:
			// "Ctrl" and "Pump Room 1" give "Ctrl-Pump-Room-1" (16 chars), then "Ctrl-Pump-Room-",
			// then "Ctrl-Pump-Room".
			string GetHostnameFromSchema()
			{
				string text = GlobalsMfc.ControllerName;
				if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.FunctionBlock != null && !string.IsNullOrEmpty(GlobalsMfc.Schema.FunctionBlock.Name))
				{
					text = text + "-" + GlobalsMfc.Schema.FunctionBlock.Name.Replace(" ", "-").Replace("+", "-").Replace("*", "-").Replace("?", "-").Replace("'", "-").Replace("$", "-").Replace("(", "-").Replace(")", "-").Replace("&", "-").Replace("%", "-").Replace("§", "-").Replace("!", "-").Replace("\\", "-").Replace("/", "-").Replace("ö", "oe").Replace("ä", "ae").Replace("ü", "ue").Replace("Ö", "Oe").Replace("Ä", "Ae").Replace("Ü", "Ue").Replace("ß", "sz");
				}
				if (text.Length > 15)
				{
					text = text.Substring(0, 15);
				}
				if (text.EndsWith("-"))
				{
					text = text.Substring(0, text.Length - 1);
				}

				return text;
			}

			try
			{
				// The firmware script is preferred when present; otherwise /etc/hostname is
				// written and the hostname and samba services are restarted. Each child process
				// gets up to 60 seconds, and any exception only logs that the hostname was not
				// set.
				if (!Settings.Default.ManageHost)
				{
					LogMfc.Debug("Hostname " + GetHostnameFromSchema() + " not set, the host is not managed");
				}
				else if (File.Exists("/boot/Assemble/Firmware/SetHostname.sh"))
				{
					string hostnameFromSchema = GetHostnameFromSchema();
					using (Process process = Process.Start("/boot/Assemble/Firmware/SetHostname.sh", hostnameFromSchema))
					{
						process.WaitForExit(60000);
					}
					LogMfc.Debug("Hostname set to " + hostnameFromSchema);
				}
				else if (File.Exists("/etc/hostname"))
				{
					string hostnameFromSchema = GetHostnameFromSchema();
					File.WriteAllText("/etc/hostname", hostnameFromSchema);
					using (Process process = Process.Start("/etc/init.d/hostname.sh", "start"))
					{
						process.WaitForExit(60000);
					}

					using (Process process = Process.Start("service", "samba restart"))
					{
						process.WaitForExit(60000);
					}

					LogMfc.Debug("Hostname set to " + hostnameFromSchema);
				}
			}
			catch (Exception)
			{
				LogMfc.Debug("Hostname not set!");
			}
		}

		public static void SaveConfigToFlashAsyncP()
		{
			// Runs the save on a separate thread so the caller is not blocked by flash writes.
			var thread = new Thread(SaveConfigToFlashP) { Priority = ThreadPriority.Normal };
			thread.Start();
		}

		public static void SaveConfigToFlashAsyncPForce()
		{
			var thread = new Thread(SaveConfigToFlashPForce) { Priority = ThreadPriority.Normal };
			thread.Start();
		}

		public static void SaveConfigToFlashP()
		{
			SaveConfigToFlashP(false);
		}

		public static void SaveConfigToFlashPForce()
		{
			SaveConfigToFlashP(true);
		}

		/// <summary>
		/// Saves the flash config pack under _configPackLockObject, waiting at most 10 ms for the
		/// lock. If the lock is busy, saveAgain is set and the call returns, so the thread that
		/// holds the lock repeats its loop. The lock is released in finally on every pass and taken
		/// again for the next pass. Without force, the pack is written only when PackFlashData
		/// changed its LastModifiedTicks.
		/// </summary>
		public static void SaveConfigToFlashP(bool force)
		{
			if (MonitorExt.TryEnter(_configPackLockObject, 10))
			{
				do
				{
					// solange speichern bis alle wichtigen Zähler geladen sind
					saveAgain = false;
					try
					{
						long lastModified = GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks;

						// # jedesmal Zähler abklopfen
						GlobalsMfc.Schema.PackFlashData();

						if (force || lastModified != GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks)
						{
							if (GlobalsMfc.Schema.Trace)
							{
								LogMfc.Debug("Micro: Saving configs to flash..");
							}

							// bytesWritten accumulates across calls. For example, at 2,500,000
							// bytes the log reports 2 MB and keeps the remainder of 402,848 for
							// later calls. The log is skipped while another save is pending.
							bytesWritten += ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);

							if (bytesWritten > MessageAfterBytesWritten && !saveAgain)
							{
								int megabytes = bytesWritten / MessageAfterBytesWritten;
								LogMfc.Debug("Micro: " + megabytes.ToString() + " MB config written to disk");
								bytesWritten = bytesWritten % MessageAfterBytesWritten;
							}
							if (GlobalsMfc.Schema.Trace)
							{
								LogMfc.Debug("Micro: Saving configs to flash finished!");
							}
						}
					}
					catch (System.Exception ex)
					{
						// Errors are logged only with tracing on; the finally still releases the
						// lock, and the loop may run again if saveAgain was set meanwhile.
						if (GlobalsMfc.Schema.Trace)
						{
							LogMfc.DebugExc("Micro: Error Saving configs to flash", ex);
						}
					}
					finally
					{
						MonitorExt.Exit(_configPackLockObject);
					}
				}
				while (saveAgain && MonitorExt.TryEnter(_configPackLockObject, 10));
			}
			else
			{
				saveAgain = true;
				if (GlobalsMfc.Schema.Trace)
				{
					LogMfc.Debug("Micro: Saving configs to flash skipped because locked!");
				}
			}
		}

		public static void LoadNewSchemaP()
		{
			// Without a valid license nothing is stopped or changed, and NewSchema and
			// IsLoadingNewSchema stay as they are.
			if (!LicenseKey.IsValid())
			{
				LogMfc.Debug("OnStart error -12: Service is not activated!");
				return;
			}

			LED.SetState(LEDState.BusProgramming);
			// The running schema is stopped before its configuration is read and the flash is
			// reset.
			Stop();

			ConfigPack configPack = null;
			// When KeepConfig is set, the current configuration is read from flash before
			// ResetFlash, so it can be applied to the new schema afterwards. Otherwise configPack
			// stays null and the schema loads without flash configuration.
			if (GlobalsMfc.KeepConfig)
			{
				configPack = new ConfigPack();
				LoadConfigPackFromFlash(configPack);
			}

			// falls man gerade from debug service reloaded
			FlashMfc.ResetFlash();

			// The new schema bytes are saved before they are loaded; the save result is reported
			// but does not stop the load.
			ResultInfo resultInfo = ModulIO.SaveSchema(SchemaMgr.NewSchema);
			MsgMfc.SendResult(null, resultInfo, Framework.Trace);
			if (resultInfo.CanContinue && Framework.Trace)
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SaveNewSchemaOrConfig, new[] { "Micro:", "Schema" });
			}


			if (LoadSchema(SchemaMgr.NewSchema, configPack).CanContinue)
			{
				if (GlobalsMfc.KeepConfig)
				{
					GlobalsMfc.KeepConfig = false;
					// KeepConfig is cleared so it applies to one load only; the kept pack is
					// applied with port configurations ignored.
					LoadConfigFromFlash(configPack, true);
				}

				ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);
				Framework.Server.SendLoadAnswer(true);
			}
			else
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaCorrupted, new[] { "Micro:", "Schema" });
				Framework.Server.SendLoadAnswer(false);
			}

			// The received buffers are released and the loading flag cleared before Start, whether
			// the load succeeded or not; Start only acts when GlobalsMfc.Schema is not null.
			SchemaMgr.NewSchema = null;
			if (SchemaMgr.NewSchemaRSS != null)
			{
				ModulIO.SaveRssSchema(SchemaMgr.NewSchemaRSS);
			}
			SchemaMgr.NewSchemaRSS = null;

			SchemaMgr.IsLoadingNewSchema = false;
			Start();

			try
			{
				LogMfc.Debug("Clean up Memory!");

				// Forces a full blocking collection with a one-time large object heap compaction
				// to return the memory of the old schema and byte buffers; failures are ignored.
				System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce; System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced);
				System.GC.WaitForPendingFinalizers();
			}
			catch (Exception)
			{
			}
		}

		public static void LoadNewSchemaAsync()
		{
			// The flag is set before the thread starts, so callers see the load as in progress
			// right away; LoadNewSchemaP clears it only when its license check passes.
			IsLoadingNewSchema = true;
			var thread = new Thread(LoadNewSchemaP);
			thread.Start();
		}

		/// <summary>
		/// Tries the primary schema, then falls back to the older backup when the primary fails to
		/// load; true means a schema is loaded and its configuration applied. A read error on the
		/// primary is reported and does not lead to the backup.
		/// </summary>
		public static bool LoadSchemaFromFlash()
		{
			if (!LicenseKey.IsValid())
			{
				LogMfc.Debug("OnStart error -13: Service is not activated!");
				return false;
			}

			LED.SetState(LEDState.BusProgramming);

			byte[] schema = new byte[0];
			long fileDate = 0L;
			bool corrupted = false;
			ResultInfo resultInfo = ModulIO.LoadSchema(ref schema, ref fileDate, out corrupted);

			// An empty array means no schema file exists, which returns false without sending
			// failure messages.
			if (schema.Length == 0)
			{
				LogMfc.Debug("No schema found (" + ModulIO.SchemaDirFileNameCrc + ") !");
				return false;
			}

			if (resultInfo.CanContinue)
			{
				var pack = new ConfigPack();
				resultInfo = LoadConfigPackFromFlash(pack);

				if (Framework.Trace)
				{
					MsgMfc.SendMessage(null, SystemMessageId.LoadNewSchemaOrConfig, new[] { "Micro:", "Schema " + new DateTime(fileDate).ToString() });
				}
				// The config pack result and the schema load result are combined; CanContinue on
				// the combined result decides between the primary and the backup path.
				resultInfo = ResultInfo.Add(resultInfo, LoadSchema(schema, pack));
				if (resultInfo.CanContinue)
				{
					// A schema that loaded but was flagged corrupted on the SD card still counts
					// as success; only a message is sent.
					if (corrupted) // Wenn SD-Karte korrupt, Meldung senden
					{
						MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SDCardCorruptionDetected);
					}

					LoadConfigFromFlash(pack);
					return true;
				}
				else
				{
					resultInfo = ModulIO.LoadSchemaBackupOld(ref schema, ref fileDate);
					if (schema.Length == 0)
					{
						LogMfc.Debug("No schema backup found!");
						return false;
					}
					else
					{
						if (resultInfo.CanContinue)
						{
							pack = new ConfigPack();
							resultInfo = LoadConfigPackFromFlash(pack);
							if (Framework.Trace)
							{
								MsgMfc.SendMessage(null, SystemMessageId.LoadNewSchemaOrConfig, new[] { "Micro:", "Schema Backup " + new DateTime(fileDate).ToString() });
							}
							resultInfo = ResultInfo.Add(resultInfo, LoadSchema(schema, pack));
							if (resultInfo.CanContinue)
							{
								// After the backup loads, it is restored as the stored schema,
								// then its configuration is applied.
								ModulIO.RestoreSchemaBackupOld();
								LoadConfigFromFlash(pack);
								return true;
							}
						}
						else
						{
							MsgMfc.SendMessage(null, SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro: ", "Schema" });
							MsgMfc.SendResult(null, resultInfo);
						}
						return false;
					}
				}
			}
			else
			{
				MsgMfc.SendMessage(null, SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro: ", "Schema" });
				MsgMfc.SendResult(null, resultInfo);
				return false;
			}
		}

		/// <summary>
		/// Reads the stored config pack into the given instance; on failure it reports the result
		/// and sets the LED to process stopped, but still returns the result so callers can combine
		/// it.
		/// </summary>
		private static ResultInfo LoadConfigPackFromFlash(ConfigPack pack)
		{
			ResultInfo resultInfo = ResultInfo.OK;

			resultInfo = ResultInfo.Add(resultInfo, ModulIO.LoadConfigPack(pack));
			if (!resultInfo.CanContinue)
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro:", "ConfigPack" });
				MsgMfc.SendResult(GlobalsMfc.Schema, resultInfo);
				LED.SetState(LEDState.ProcessStopped);
			}
			return resultInfo;
		}

		public static ResultInfo LoadConfigFromFlash(ConfigPack pack)
		{
			return LoadConfigFromFlash(pack, false);
		}

		/// <summary>
		/// Applies a config pack to the current schema; an exception is reported by message, log
		/// and LED, and the method still returns ResultInfo.OK.
		/// </summary>
		public static ResultInfo LoadConfigFromFlash(ConfigPack pack, bool ignorePortConfigs)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				LogMfc.Debug("Loading " + pack.Count.ToString() + " configs..");

				GlobalsMfc.Schema.LoadFlashConfigPack(pack, ignorePortConfigs);
				if (Framework.Trace)
				{
					MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadNewSchemaOrConfig, new[] { "Micro:", "ConfigPack" });
				}
			}
			catch (System.Exception ex)
			{
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro:", "ConfigPack" });
				LogMfc.Debug("ERROR: " + ex.Message + " STACKTRACE: " + ex.StackTrace);
				LED.SetState(LEDState.ProcessStopped);
			}
			return resultInfo;
		}

		public static ResultInfo LoadSchema(byte[] baSchema, ConfigPack pack)
		{
			ResultInfo resultInfo = null;
			// A fresh serializer is created for each load; on success the local network
			// configuration is read and stored on the schema.
			if (LoadSchema(new SerializeMfc(true), baSchema, pack))
			{
				resultInfo = ResultInfo.OK;
				try
				{
					Lorralor.Assemble.Model.Common.NetworkConfiguration networkConfiguration = new Lorralor.Assemble.Model.Common.NetworkConfiguration();
					networkConfiguration = Framework.NetworkManager.ReadConfig();
					GlobalsMfc.Schema.LocalNetworkConfig = networkConfiguration;
				}
				catch (Exception ex)
				{
					// A failure to read the network configuration leaves the schema loaded and the
					// result OK.
					LogMfc.DebugExc("Cant read local ip! Network Send Ports with placeholder will not work correctly!", ex);
				}
			}
			else
			{
				resultInfo = new ResultInfo(SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro: ", "Schema (CORRUPTED)" });
				MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadNewSchemaOrConfigFailed, new[] { "Micro: ", "Schema (CORRUPTED)" });
			}
			return resultInfo;
		}

		/// <summary>
		/// Replaces the global schema with one deserialized from the given bytes. Any old schema is
		/// disposed and null is pushed to all consumers before a new instance is created and
		/// pushed. When a pack is given, its schema configuration is used during deserialization
		/// and the pack takes the schema's ControlSystemGuid afterwards.
		/// </summary>
		private static bool LoadSchema(SerializeMfc serializer, byte[] schema, ConfigPack pack)
		{
			bool result = false;
			try
			{
				LogMfc.Debug("Micro: Loading schema... Please wait!");
				using (var memoryStream = new MemoryStream(schema))
				{
					if (GlobalsMfc.Schema != null)
					{
						GlobalsMfc.Schema.Dispose();
						GlobalsMfc.Schema = null;
						SetGlobalSchema();
					}
					InitializeSchema();
					SetGlobalSchema();
					// InterfacesLoaded is subscribed before DeSerialize, so the handler is in
					// place during deserialization.
					GlobalsMfc.Schema.InterfacesLoaded += Schema_InterfacesLoaded;

					if (pack != null)
					{
						GlobalsMfc.Schema.LoadConfigurationFromFlash = true;
						GlobalsMfc.Schema.Configuration = pack.SchemaConfiguration;
					}
					else
					{
						GlobalsMfc.Schema.LoadConfigurationFromFlash = false;
					}

					GlobalsMfc.Schema.DeSerialize(serializer, memoryStream);
					if (pack != null)
					{
						pack.ControlSystemGuid = GlobalsMfc.Schema.ControlSystemGuid;
					}
					if (Framework.PDC is ProcessDataOnline)
					{
						((ProcessDataOnline)Framework.PDC).RefreshHostname();
					}

					// Time change handlers are attached only after deserialization has completed.
					GlobalsMfc.Schema.BeforeChangeTime += Schema_BeforeChangeTime;
					GlobalsMfc.Schema.AfterChangeTime += Schema_AfterChangeTime;
				}

				result = true;
				LogMfc.Debug("Micro: Schema loaded!");
			}
			catch (System.Exception ex)
			{
				MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "LoadSchema", ex);

				// Any exception leaves the result false and sets the LED to show no CPU program.
				LED.SetState(LEDState.NoCpuProgram);
			}
			return result;
		}

		private static void Schema_InterfacesLoaded(object sender)
		{
			// Once the schema's interfaces are loaded, communication is handled first and the COM
			// ports are connected after it.
			GlobalsMfc.Schema.HandleBertCommunication();
			GlobalsMfc.Schema.InitializeAndConnectComPorts();
		}

		/// <summary>
		/// Runs before the system time changes. If the online client ran a config within the last
		/// 60 seconds (ticks divided by 10,000,000 give seconds), pending message data is sent with
		/// a two-second wait. The client is then stopped, and the framework pauses for one second.
		/// </summary>
		private static void Schema_BeforeChangeTime(object sender)
		{
			if (Framework.Client != null && GlobalsMfc.Schema.IsOnline && Framework.Client.IsRunning)
			{
				// Example: LastConfigSucceeded 45 seconds ago and different from
				// StartConfigSucceeded sends the data; 90 seconds ago skips straight to stopping
				// the client.
				if ((DateTime.Now.Ticks - Framework.Client.LastConfigSucceeded) / 10000000L < 60L && Framework.Client.StartConfigSucceeded != Framework.Client.LastConfigSucceeded)
				{
					LogMfc.Debug(DateTime.Now.ToString() + " Framework: Sending and receiving Messages...");
					Framework.Client.SendMessageData(); // --> Wird benutzt, um Meldungen für Modus 09 Nachrichten zu erreichen
					Framework.Client.SendMultiMessageData(); // --> Wird benutzt, um Meldungen für Modus 09 Nachrichten zu erreichen
					System.Threading.Thread.Sleep(2000);
				}
				Framework.Client.Stop();
				LogMfc.Debug(DateTime.Now.ToString() + " Framework: Sending and receiving Messages succeeded");
			}
			Framework.IsRunning = false;
			System.Threading.Thread.Sleep(1000);
		}

		/// <summary>
		/// Reverses Schema_BeforeChangeTime: the framework resumes with its worker thread, and an
		/// online client gets its ticks reset before restarting, since the time it measured against
		/// has changed.
		/// </summary>
		private static void Schema_AfterChangeTime(object sender)
		{
			Framework.IsRunning = true;
			Framework.StartWorkerThread();
			if (Framework.Client != null && GlobalsMfc.Schema.IsOnline)
			{
				Framework.Client.ResetTicks();
				Framework.Client.Start();
			}
		}

		internal static void InitializeSchema()
		{
			// The function block is created with the schema it belongs to and then assigned to
			// that same schema.
			GlobalsMfc.Schema = new SchemaMfc(new PortFactoryMfc());
			GlobalsMfc.Schema.FunctionBlock = new FunctionBlockMfc(GlobalsMfc.Schema);
		}

		/// <summary>
		/// Gives every consumer the current global schema, which may be null during a reload; the
		/// server's network clients are stopped on each switch.
		/// </summary>
		private static void SetGlobalSchema()
		{
			LogicQueue.Schema = GlobalsMfc.Schema;
			Framework.Server.Schema = GlobalsMfc.Schema;
			Framework.Server.StopNetClients();
			if (Framework.PDC is ProcessDataOnline)
			{
				((ProcessDataOnline)Framework.PDC).SetGlobalSchema(GlobalsMfc.Schema);
			}
			Framework.Client.SetSchema(GlobalsMfc.Schema);
		}

		/// <summary>
		/// Serializes config pack saves in SaveConfigToFlashP.
		/// </summary>
		private static TraceLockObject _configPackLockObject = new TraceLockObject("ConfigPack_LockObject");

		public static byte[] NewSchema = null;

		public static byte[] NewSchemaRSS = null;

		public static bool IsLoadingNewSchema = false;

		/// <summary>
		/// Set when a save finds the lock busy; makes the thread holding the lock loop and save
		/// once more.
		/// </summary>
		private static bool saveAgain = false;

		/// <summary>
		/// Bytes written since the last megabyte log; only the remainder below one megabyte is kept
		/// after each log line.
		/// </summary>
		private static int bytesWritten = 0;
	}
}
