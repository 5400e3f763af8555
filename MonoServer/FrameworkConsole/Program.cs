/*
 * Starts the console host. It first sets up log4net with a rolling file in the first writable log
 * folder and switches the red and yellow LEDs on. If an executable script, whose path is stored
 * Base64-encoded, exists and is not read-only, it runs that script and waits for it to end. It
 * then deletes the script and its ".config" companion and runs FrameworkService.Start on a worker
 * thread until that thread ends. The error exits and the normal end all switch red off and leave
 * yellow on.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using log4net.Appender;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.MonoServer.FrameworkService;

namespace MonoServer.FrameworkConsole
{
    class Program
    {
        /// <summary>
        /// Arguments are ignored; all the work happens in Start.
        /// </summary>
        static void Main(string[] args)
        {
            Start();
        }

        /// <summary>
        /// Runs in three phases that must stay in this order. Logging comes first so later failures
        /// are recorded, then the script run, then file cleanup and the service. A failure in the
        /// first two phases returns before the service starts. Failures in the last phase are
        /// logged and still fall through to the final LED update.
        /// </summary>
        private static void Start()
        {
            // The path is decoded as UTF-8 at run time, and osResetFile is the same path with
            // ".config" appended; both files are removed before the service starts.
            string osResetScript = Encoding.UTF8.GetString(Convert.FromBase64String("L3Jlc2V0Z2F0ZXdheS5zaA=="));
            string osResetFile = osResetScript + ".config";

            try
            {
                // LOG
                Lorralor.Core.Logging.Log.Initialize("Runtime Linux PLC");

                Console.WriteLine("Current directory: " + (Directory.GetCurrentDirectory()));
                var logFolder = "";
                // The && chain stops at the first folder where TestLogFolder succeeds, so
                // logFolder holds that folder. If all four fail, logFolder stays empty and the log
                // file name below becomes a path relative to the current directory.
                if (!TestLogFolder("/var/log/", ref logFolder)
                    && !TestLogFolder("/var/volatile/log/", ref logFolder)
                    && !TestLogFolder("/var/volatile/", ref logFolder)
                    && !TestLogFolder("../Logs/", ref logFolder)
                )
                {
                    Console.WriteLine("All Log-Folders are not writeable!");
                }
                // The appender is configured in code, not from a config file. RollingMode.Once
                // rolls the file at each program start and keeps one backup. ActivateOptions must
                // run after every property is set and before BasicConfigurator attaches the
                // appender.
                RollingFileAppender roller = new RollingFileAppender();
                roller.Name = "RollingFileAppender";
                roller.File = logFolder + "FrameworkConsole.log";
                roller.StaticLogFileName = true;
                roller.AppendToFile = true;
                roller.RollingStyle = RollingFileAppender.RollingMode.Once;
                roller.MaxSizeRollBackups = 1;
                roller.MaxFileSize = 1024 * 1024;
                roller.MaximumFileSize = "1MB";
                roller.PreserveLogFileNameExtension = true;
                roller.Layout = new log4net.Layout.PatternLayout("%logger [%thread] %date{yyyy-MM-dd HH:mm:ss}: %message%newline");
                roller.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(roller);

                Lorralor.Core.Logging.Log.Info("FrameworkConsole is starting...");
                // Red and yellow on marks the start-up phase; every later exit switches red off
                // and leaves yellow on.
                LEDWAGO.SetState(LEDPFC.red, true);
                LEDWAGO.SetState(LEDPFC.yellow, true);

                // UpgradeScripts
                try
                {
                    // Only a message is logged when this script exists; the script itself is not
                    // run here.
                    if (File.Exists("/boot/Assemble/Scripts/scripts.sh"))
                    {
                        // Because of missing read rights is not possible!!!
                        Lorralor.Core.Logging.Log.Info("Because of missing rights: ServiceKeeper must execute scripts.sh !");
                    }
                }
                catch (Exception ex)
                {
                    Lorralor.Core.Logging.Log.Error("Error execute update scripts: " + ex.Message + "\n" + ex.StackTrace);
                }

                // start reset script
                if (File.Exists(osResetScript) && !(new FileInfo(osResetScript)).IsReadOnly)
                {
                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();

                        startInfo.CreateNoWindow = true;
                        startInfo.UseShellExecute = false;
                        startInfo.FileName = osResetScript;
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        using (Process exeProcess = Process.Start(startInfo))
                        {
                            exeProcess.WaitForExit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("OnStart error -1 " + ex.Message);
                        Lorralor.Core.Logging.Log.Error("OnStart error -1 " + ex.Message);
                        LEDWAGO.SetState(LEDPFC.red, false);
                        LEDWAGO.SetState(LEDPFC.yellow, true);
                        // A failure to start or wait for the script ends start-up without
                        // launching the service.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("OnStart error -4 " + ex.Message);
                Lorralor.Core.Logging.Log.Error("OnStart error -4 " + ex.Message);
                LEDWAGO.SetState(LEDPFC.red, false);
                LEDWAGO.SetState(LEDPFC.yellow, true);
                return;
            }

            // This outer catch only sees exceptions the inner catches do not handle, such as one
            // from the Info call. It logs a fixed license message without the exception details.
            try
            {
                    Lorralor.Core.Logging.Log.Info("Checking Files...");
                    try
                    {
                        // Both files are deleted before the service starts, so a placed script is
                        // run at most at one start-up.
                        if (File.Exists(osResetScript))
                        {
                            File.Delete(osResetScript);
                        }
                        if (File.Exists((osResetFile)))
                        {
                            File.Delete(osResetFile);
                        }

                        try
                        {
                            var frameworkService = new FrameworkService();
                            // FrameworkService.Start runs on its own thread, and Join blocks here
                            // until it returns, so the process lives as long as the service. An
                            // exception thrown inside that thread is not caught by the surrounding
                            // catch.
                            System.Threading.Thread wst = new System.Threading.Thread(frameworkService.Start);
                            wst.Start();
                            Console.WriteLine("OnStart after Start");
                            wst.Join();
                            Console.WriteLine("OnStart after Join ended normally");
                            Lorralor.Core.Logging.Log.Info("OnStart ended normally");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("OnStart error " + ex.Message);
                            Lorralor.Core.Logging.Log.Error("OnStart error " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("OnStart error -3 " + ex.Message);
                        Lorralor.Core.Logging.Log.Error("OnStart error -3 " + ex.Message);
                    }
            }
            catch (Exception)
            {
                Console.WriteLine("OnStart error -6: License is not valid!");
                Lorralor.Core.Logging.Log.Error("OnStart error -6: License is not valid!");
            }
            // Reached after the service thread ends or after a logged failure in the last phase.
            LEDWAGO.SetState(LEDPFC.red, false);
            LEDWAGO.SetState(LEDPFC.yellow, true);
        }

        /// <summary>
        /// Probes a folder by creating Test.log in it. On success it stores the folder in logFolder
        /// and returns true. Otherwise it prints the error and returns false, leaving logFolder
        /// unchanged. testFolder must end with a slash, because the file name is appended directly.
        /// </summary>
        static internal bool TestLogFolder(string testFolder, ref string logFolder)
        {
            try
            {
                File.Create(testFolder + "Test.log");
                logFolder = testFolder;
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Test file create on " + testFolder + " error " + ex.Message);
            }
            return false;
        }
    }
}
