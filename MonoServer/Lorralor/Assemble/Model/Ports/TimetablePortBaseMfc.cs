/*
 * Runs a one-shot timer that reloads a timetable file, named from the prefix, device and method
 * values, and then asks the derived class to refresh its values. Setting any of those three
 * values, or a FileSystemWatcher change on the loaded file, marks the table as changed and arms
 * the timer one second out, so bursts of writes fold into one reload. Each tick takes the port
 * monitor, reloads when the flag is set or the file is newer than the last load, publishes a
 * diagnostic string to Current, calls TimetableLoaded after a reload and then RefreshValues. The
 * timer never repeats by itself: every arm is a single shot, rearmed by these callers, by
 * SetClockAllignedTimer, or for 60 seconds when RefreshValues does not report done.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using System;
using System.IO;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{

    public abstract class TimetablePortBaseMfc : LogicPortBaseMfc
    {
        /// <summary>
        /// Hides any inherited member of the same name; each Change call pushes the due time out
        /// again, so watcher events arriving within 1000 ms of each other end in a single reload.
        /// </summary>
        private new const int TableReloadDelay = 1000;  // allow for multiple log file updates with one tick

        /// <summary>
        /// Every Change call below passes Timeout.Infinite as the period, so each arm yields
        /// exactly one callback.
        /// </summary>
        private System.Threading.Timer _refreshvaluesTimer;
        /// <summary>
        /// Created on the first reload and re-pointed at each newly loaded file; null before that
        /// and after DisposeTimetableWatcher.
        /// </summary>
        private FileSystemWatcher _timetableWatcher;

        protected Communication.Timetable _timetable;

        private string _timetablePrefixValue;
        /// <summary>
        /// This and the next two name parts each set the change flag and rearm the reload timer, so
        /// the new table loads on the next tick; assigning a value equal to the old one still
        /// forces a reload.
        /// </summary>
        public string TimetablePrefixValue
        {
            get { return _timetablePrefixValue; }
            protected set
            {
                _timetablePrefixValue = value;
                _tableNameChanged = true;
                ReloadTimer();
            }
        }

        private string _timetableDeviceValue; 
        public string DeviceValue
        { 
            get { return _timetableDeviceValue; }
            protected set
            {
                _timetableDeviceValue = value;
                _tableNameChanged = true;
                ReloadTimer();
            }
        }

        private string _timetableMethodValue; 
        public string MethodValue
        { 
            get { return _timetableMethodValue; }
            protected set
            {
                _timetableMethodValue = value;
                _tableNameChanged = true;
                ReloadTimer();
            }
        }

        /// <summary>
        /// Set to the table name before the load is attempted, so it can name a table that failed
        /// to load; empty when an input is missing.
        /// </summary>
        protected string TimetableNameLoaded { get; private set; }

        /// <summary>
        /// Starts true so the first tick loads the table; cleared only after a load returns a
        /// non-null timetable, so a missing file is retried on every tick.
        /// </summary>
        private bool _tableNameChanged = true;
        /// <summary>
        /// MinValue makes any existing file count as newer than the last load at the first check.
        /// </summary>
        private DateTime _lastLoaded = DateTime.MinValue;

        //=================================================================
        public TimetablePortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType)
        //=================================================================
        {
            this._refreshvaluesTimer = new System.Threading.Timer(RefreshValuesCallback, null, Timeout.Infinite, Timeout.Infinite); // Only schedule manually setup next tick
        }

        /// <summary>
        /// Arms one reload a second out only while FreigabeEuI is set and the schema runs;
        /// otherwise cancels any pending tick.
        /// </summary>
        private void ReloadTimer()
        {
            if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning)
                _refreshvaluesTimer.Change(TableReloadDelay, Timeout.Infinite);
            else
                _refreshvaluesTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Unhooks and disposes the watcher and cancels any pending tick; the timer itself is not
        /// disposed, so a later setter or StartStopTimer can arm it again.
        /// </summary>
        protected void DisposeTimetableWatcher()
        {
            if (_timetableWatcher != null)
            {
                _timetableWatcher.Changed -= new FileSystemEventHandler(TimetableFileChanged);
                _timetableWatcher.EnableRaisingEvents = false;
                _timetableWatcher.Dispose();
                _timetableWatcher = null;
            }
            _refreshvaluesTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Only flags the change and defers the reload through StartStopTimer, so the actual load
        /// runs in RefreshValuesCallback under the port monitor.
        /// </summary>
        protected void TimetableFileChanged(object sender, FileSystemEventArgs e)
        {
            LogMfc.Debug($"Timetable {e.Name} has been updated at {DateTime.Now}");

            _tableNameChanged = true;
            StartStopTimer("TimetableFileChanged", TableReloadDelay);
        }


        //==================================================
        protected void StartStopTimer(string action, int delay = 100) // 100msec ok for one-off (e.g network port status)
        //==================================================
        {
            // Waits up to 10000 ms for the port monitor; on timeout nothing is changed and a
            // ComPortTimeout message names the caller through action.
            if (PortMonitorTryEnter(10000))
            {
                try
                {
                    // Same gate as ReloadTimer: when it holds, watcher events resume and one tick
                    // is scheduled after delay; otherwise both the timer and the watcher are
                    // stopped.
                    if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning)
                    {
                        if (this._timetableWatcher != null)
                            _timetableWatcher.EnableRaisingEvents = true; // scanning table-file watcher enable

                        _refreshvaluesTimer.Change(delay, Timeout.Infinite); // Once setup schedule next tick

                        if (Trace) LogMfc.Debug($"Timer started at {DateTime.Now} from {action}");
                    }
                    else
                    {
                        _refreshvaluesTimer.Change(Timeout.Infinite, Timeout.Infinite); // stopped or freeded

                        if (_timetableWatcher != null)
                            _timetableWatcher.EnableRaisingEvents = false; // scanning table-file watcher disable

                        if (Trace) LogMfc.Debug($"Timer stopped at {DateTime.Now} from {action}");
                    }
                }
                finally
                {
                    PortMonitorExit();
                }
            }
            else
                MsgMfc.SendMessage(this, SystemMessageId.ComPortTimeout, "10sec", $"{action} calling StartStopTimer");
        }

        //=================================================================
        protected DateTime SetClockAllignedTimer(int deltaSeconds, int useStartFrom, out int nextTimerMs)
        //=================================================================
        {
            // Schedules the next tick on the next UTC multiple of deltaSeconds since midnight and
            // returns that slot's start moved by useStartFrom intervals. Example: deltaSeconds 60
            // at 10:15:42 gives secondsNow 36942, remainder 42, nextTimerMs 18000, and a result of
            // 10:15:00 plus useStartFrom minutes, so useStartFrom 1 names 10:16:00, when the tick
            // fires. A deltaSeconds of zero throws DivideByZeroException.
            int secondsNow, nextTimerSeconds;

            DateTime now = DateTime.UtcNow;

            secondsNow = (int)now.TimeOfDay.TotalSeconds;
            nextTimerSeconds = secondsNow % deltaSeconds;
            nextTimerMs = (deltaSeconds - nextTimerSeconds) * 1000;
            _refreshvaluesTimer.Change(nextTimerMs, Timeout.Infinite);

            now = DateTime.UtcNow;
            // Only the date comes from this second read; the seconds come from the first read, so
            // the result matches the delay that was armed.
            return now.Date.AddSeconds(secondsNow - nextTimerSeconds + (deltaSeconds * useStartFrom));
        }

        //================================================
        private void RefreshValuesCallback(Object state)
        //================================================
        {
            // Returns before entering the monitor and without rearming, so ticks stop until a
            // setter or StartStopTimer arms the timer again while the schema runs.
            if (FunctionBlock == null || !FunctionBlock.Schema.IsRunning) return;

            // Blocks until the monitor is free, unlike the 10 s wait in StartStopTimer; the outer
            // finally is the single place that releases it.
            PortMonitorEnter();

            bool done = false;

            try
            {
                // The diagnostic text reaches Current only through the inner finally, so the early
                // returns below leave Current unchanged.
                StringBuilder b = new StringBuilder(DateTime.UtcNow.ToString("HH:mm:ss ")); // Diag debug

                // Each early return clears the timetable and the loaded name; the outer finally
                // still runs with done false, so the tick is retried after 60 s.
                if (string.IsNullOrWhiteSpace(this.TimetablePrefixValue))
                {
                    b.Append("prefix missing");
                    _timetable = null;
                    TimetableNameLoaded = string.Empty;
                    return;
                }
                if (string.IsNullOrWhiteSpace(this.DeviceValue))
                {
                    b.Append("device missing");
                    _timetable = null;
                    TimetableNameLoaded = string.Empty;
                    return;
                }
                if (string.IsNullOrWhiteSpace(this.MethodValue))
                {
                    b.Append("method missing");
                    _timetable = null;
                    TimetableNameLoaded = string.Empty;
                    return;
                }
                // The FlexA getMeasurement pair is handled like a missing input and loads no
                // table.
                if (this.TimetablePrefixValue == "FlexA" && this.MethodValue == "getMeasurement")
                {
                    b.Append("latest value from FlexA"); // single file no correct replacement pairs
                    _timetable = null;
                    TimetableNameLoaded = string.Empty;
                    return;
                }

                try // to update the unit derived output values from any changes in the table or the prefix tag name
                {
                    string tn = TimetableManager.GetTimetableFilename(this.TimetablePrefixValue, this.DeviceValue, this.MethodValue, out string _tableName);

                    // Catches updates the watcher missed: a file written after the last load
                    // attempt forces a reload.
                    if (!_tableNameChanged && File.Exists(tn) && _lastLoaded < File.GetLastWriteTimeUtc(tn))
                        _tableNameChanged = true;

                    if (_tableNameChanged)
                    {
                        this.TimetableNameLoaded = _tableName; // value to be added to reports
                        // Stamped before loading, so a file rewritten during the load counts as
                        // newer on the next tick; if LoadTimetable throws, the flag stays set and
                        // the load is retried.
                        _lastLoaded = DateTime.UtcNow; // LoadTimeTable might throw!
                        _timetable = TimetableManager.LoadTimetable(tn, b, this); // LoadTimeTable might throw!

                        if (_timetableWatcher == null)
                        {
                            if (Trace) LogMfc.Debug($"FileSystemWatcher created at {DateTime.Now} for {tn}");
                            _timetableWatcher = new FileSystemWatcher();
                            _timetableWatcher.Changed += new FileSystemEventHandler(TimetableFileChanged);
                        }
                        // Re-pointed on every reload because the file can change with the prefix,
                        // device or method; the filter limits events to that one file.
                        _timetableWatcher.Path = Path.GetDirectoryName(tn);
                        _timetableWatcher.Filter = Path.GetFileName(tn);
                        _timetableWatcher.EnableRaisingEvents = FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning;

                        if (_timetable == null)
                        {
                            if (Trace) LogMfc.Debug($"LoadTimetable at {DateTime.Now} but {tn} not found");
                            b.Append("not found");
                        }
                        else
                        {
                            _tableNameChanged = false;

                            if (Trace) LogMfc.Debug($"LoadTimetable at {DateTime.Now} for {tn} ok");
                            b.Append(this._timetable.Unit);
                            b.Append(" loaded");

                            if (Trace) MsgMfc.SendMessage(this, SystemMessageId.Changed, "LOAD: " + tn, TimetableManager.SerializeTimetable(_timetable)); // large report event
                        }

                        if (Trace) LogMfc.Debug($"TimetableLoaded event called at {DateTime.Now}");
                        // Runs after every reload attempt that does not throw, including a
                        // not-found result where _timetable is null.
                        TimetableLoaded(); // Special case to reset unit values
                    }
                }
                catch (Exception ex)
                {
                    // Adds the exception details, limited to 200, to the diagnostic text;
                    // TimetableLoaded is skipped on this path.
                    LogMfc.GetExceptionInfoLimited(b, ex, 200);
                    _timetable = null; // ensure reset
                }
                finally
                {
                    // Publishes the diagnostic text as the port's current value whether the load
                    // succeeded, failed or was not needed.
                    Current.Value = new DoubleN(b.ToString()); // Diag debug
                }

                if (Trace) LogMfc.Debug($"RefreshValues event called at {DateTime.Now}");

                // A true result means this method does not rearm the timer; only done false
                // triggers the fallback below.
                done = RefreshValues(); // might throw!
            }
            catch (Exception ex)
            {
                // Exceptions from RefreshValues are reported here and leave done false, which
                // gives the 60 s retry.
                MsgMfc.SendCRException(this, ex);
            }
            finally
            {
                if (!done)
                {
                    if (Trace) MsgMfc.SendMessage(this, SystemMessageId.Changed, "CheckTimestamp NextTimer in 1 min");
                    this._refreshvaluesTimer.Change(60000, Timeout.Infinite);
                }
                PortMonitorExit();
            }
        }

        protected abstract void TimetableLoaded(); // Private helper is wired up to send TimetableLoaded event after load timetable and FSW changed - called for every new unit logging timetable or change to timetable (i.e. accuracty etc)

        /// <summary>
        /// Returning true suppresses the 60 s fallback rearm in RefreshValuesCallback.
        /// </summary>
        protected abstract bool RefreshValues();
    }

}
