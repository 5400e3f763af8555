/*
 * Startup for a server process. It copies application settings into static configuration on
 * Framework, GlobalsMfc, ConstMfc, XmlModule and FlashMfc, checks the license key, and then calls
 * Framework.Start through StartNeureusEdition. If the key is not valid and ConnectToArpPlc is set,
 * a PLCnextSystem is created, loaded with no modules and started before the framework starts. A
 * false result from Framework.Start, or any exception along the way, ends the process with exit
 * code 3.
 */
using System;

using Lorralor.Core.Logging;
using Lorralor.Assemble.ViewModel.Common;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Phoenix;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Assemble.Model.Modules;

#nullable enable
namespace Lorralor.Assemble.MonoServer.FrameworkService
{
	public class FrameworkService
	{
#pragma warning disable CA1416		
		/// <summary>
		/// Runs synchronously. Ends the process with exit code 3 when the framework does not
		/// start.
		/// </summary>
		public void Start()
		{
			try
			{
				//ENVIRONMENT FLAGS
				Log.Info("Checking Settings...");
				// The LED state is set before any setting is read, so it is set even when a later
				// settings read throws.
				LEDWAGO.SetState(LEDPFC.LED_DEBUG_CONSOLE);

				bool isTraceEnabled = Settings.Default.Trace;
				bool performanceCounting = Settings.Default.PerformanceCounting;
				Framework.ActivateWatchdog = Settings.Default.ActivateWatchdog;

				string dataDir = Settings.Default.DataDir;
				string dataBackupDir = Settings.Default.DataBackupDir;
				
				string controller = Settings.Default.Controller;
				
				GlobalsMfc.SetController(controller,"5.5.2.5");
				XmlModule.ProjectsDir = Settings.Default.PlcNextProjectsDir;

				bool sendStatisticAtRestart = Settings.Default.SendStatisticAtRestart;

				Framework.SendStatisticAtRestart = sendStatisticAtRestart;
				Framework.ManualRTS = Settings.Default.ManualRTS;
				Framework.ServerPort = Settings.Default.Port;

				// If reading the polling interval throws, both intervals fall back to 1 and
				// startup goes on.
				try
				{
					ConstMfc.OnlineVisualInterval = Settings.Default.ServerPollingInterval;
					ConstMfc.ClientRequestInterval = Settings.Default.ServerPollingInterval;
				}
				catch (Exception ex)
				{
					ConstMfc.OnlineVisualInterval = 1;
					ConstMfc.ClientRequestInterval = 1;
				}

				Log.Info("Checking Runtime...");
				// When the key is valid, no PLCnextSystem is created here.
				if (LicenseKey.IsValid() == true)
				{
					Log.Info("Runtime is activated!");
					Framework.IsActivated = true;
				}
				else
				{
					Log.Warn("Runtime is not activated!");
					Framework.IsActivated = false;
					if (GlobalsMfc.ConnectToArpPlc)
					{
						Log.Info("Runtime PHOENIX.PLCnextSystem.InitializeAndLoad!");
						// The instance is stored on PhoenixAxlComPort before InitializeAndLoad
						// runs with an empty module array, and it is started only after that call
						// returns.
						PhoenixAxlComPort.PlcNextSystem = new PLCnextSystem();
						PLCnextSystem.InitializeAndLoad(Array.Empty<AnyModulMfc>());
						PhoenixAxlComPort.PlcNextSystem.Start();
					}
					else
					{
						if (GlobalsMfc.PhoenixController)
						{
							Log.Info("Runtime is not connected to PHOENIX.PLCnextSystem!");
						}
					}
				}

				//SELECT DATABASE STORAGE MODE
				MicroStorageMode Licensed = MicroStorageMode.NereusEdition;
				// A null or empty path leaves the current FlashMfc volume name in place.
				if (!string.IsNullOrEmpty(dataDir))
				{
					FlashMfc.VolumeName = dataDir;
				}

				if (!string.IsNullOrEmpty(dataBackupDir))
				{
					FlashMfc.BackupVolumeName = dataBackupDir;
				}

				bool bStarted = false;
				//Services: Neureus edition
				if (Licensed >= MicroStorageMode.NereusEdition)
				{
					Log.Debug("Licensed Type: Nereus Edition ");
					bStarted = StartNeureusEdition(bStarted);
				}
				else
				{
					Log.Error("Licensed Type: Invalid Edition");
				}
										
				if (bStarted == true)
				{
					Log.Info("MonoStorageService is started");
				}
				else
				{
					Log.Info("MonoStorageService start failed");
					// This uses the same exit code as the exception handler below, so a false
					// start result and a thrown error end the process the same way.
					Environment.Exit(3);
				}
			}
			catch (Exception ex)
			{
				Log.Error("MonoStorageService start failed: " + ex);
				Environment.Exit(3);
			}
		}/* Start()*/
		/// <summary>
		/// Builds a ProcessDataOnline from GlobalsMfc.ControllerVersion, passes it to
		/// Framework.Start together with this service, and returns the result Framework.Start
		/// reports.
		/// </summary>
		private bool StartNeureusEdition(bool bStarted)
		{
			bStarted = Framework.Start(new ProcessDataOnline(Lorralor.Assemble.Model.Communication.GlobalsMfc.ControllerVersion),this);

			return bStarted;
		}
		
	}
}
