/*
 * Schedules delayed ends for the running program: a background task can kill the current process
 * or set a controller reboot flag after a given number of seconds, and each step is logged with
 * its reason. ExitOrKillProcess chains into KillProcessAfter, so the total delay before the kill
 * is exitAfter plus time2exit seconds.
 */
using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Common
{
    public static class ThreadManager
    {
        #region Public Methods

        /// <summary>
        ///     Logs the reason, then starts a task that waits exitAfter seconds
        ///     and kills the process time2exit seconds later.
        /// </summary>
        public static void ExitOrKillProcess(string killReason, int exitAfter, int time2exit)
        {
            LogMfc.Debug(killReason);
#pragma warning disable 4014
            System.Threading.Tasks.Task.Run(async () =>
            {
                LogMfc.Debug($@"Killing Thread after {exitAfter.ToString()} seconds. Reason: {killReason}");
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(exitAfter));
                LogMfc.Debug($"Killing process after normal operation fails. Reason: {killReason}");
                await KillProcessAfter(killReason, time2exit);
            });
#pragma warning restore 4014
        }

        /// <summary>
        /// Awaiting the outer Task.Run also waits for the inner async lambda, so a caller that
        /// awaits this method stays suspended through the delay until the process is killed.
        /// </summary>
        public static async System.Threading.Tasks.Task KillProcessAfter(string killReason, int time2exit)
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(time2exit));
                LogMfc.Debug($@"KillProcess after {time2exit.ToString()} seconds. Reason: {killReason}");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            });
        }

        /// <summary>
        /// After the delay this only sets GlobalsMfc.RebootController; no reboot is carried out
        /// here.
        /// </summary>
        public static async System.Threading.Tasks.Task RebootControllerAfter(string killReason, int time2exit)
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(time2exit));
                LogMfc.Debug($@"RebootProcessor after {time2exit.ToString()} seconds. Reason: {killReason}");
                GlobalsMfc.RebootController = true;
            });
        }

        public static void EnterPhysIO()
        {
        }

        public static void ExitPhysIO()
        {
        }

        public static void EnterRS485()
        {
        }

        public static void ExitRS485()
        {
        }

        public static void Wait4Single()
        {
        }

        #endregion Public Methods
    }
}
