/*
 * Keeps a timetable loaded from a file and reloads it from a one-shot timer after the name
 * changes, after the file system watcher reports a change, or when the file's write time is newer
 * than the last load. The timer callback runs under the port's monitor, loads the table through
 * TimetableManager, writes a status text to the result connector and then calls the refresh
 * delegate. If that delegate returns false, the timer is re-armed for one minute. StartStopTimer
 * arms or disarms both the timer and the watcher, depending on the port's enable flag and whether
 * the function block's schema is running.
 */
namespace Lorralor.Assemble.Model.Ports;

using System;
using System.IO;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;

public class TimetableWatcher: IDisposable
{
    private PortBaseMfc _port;
    private PortConnector _resultConnector;

    private readonly Action _timetableLoaded;
    private readonly Func<bool> _refreshValues;
    
    private Timer _refreshvaluesTimer;
    private const int TableReloadDelay = 1000;
    private FileSystemWatcher _timetableWatcher;
    private string _timetableName;
    /// <summary>
    /// Starts true so the first callback loads the table without comparing timestamps.
    /// </summary>
    private bool _tableNameChanged = true;
    /// <summary>
    /// MinValue makes the write time of any existing file count as newer than the last load.
    /// </summary>
    private DateTime _lastLoaded = DateTime.MinValue;
    public Timetable Timetable
    {
        get;
        set;
    }

    public string TimetableName
    {
        get
        {
            return _timetableName;
        }
        set
        {
            // Null or empty names are ignored, keeping the previous name and leaving the timer
            // untouched.
            if (!string.IsNullOrEmpty(value))
            {
                _timetableName = value;
                ReloadTimer(true);
            }
        }
    }

    /// <summary>
    /// Only sets Timetable and creates no timer or watcher, so the null-conditional calls in
    /// ReloadTimer and Dispose do nothing for such an instance.
    /// </summary>
    public TimetableWatcher(Timetable timetable)
    {
        Timetable = timetable;
    }

    public TimetableWatcher(PortBaseMfc port, Action timetableLoaded, Func<bool> refreshValues, PortConnector resultConnector,
        string timetableName=null)
    {
        _port = port;
        _resultConnector = resultConnector;
        // Created disarmed; it only fires after ReloadTimer, StartStopTimer or
        // SetClockAllignedTimer arm it.
        _refreshvaluesTimer = new System.Threading.Timer(RefreshValuesCallback, null, Timeout.Infinite, Timeout.Infinite);
        _timetableLoaded = timetableLoaded ?? throw new ArgumentNullException("timetableLoaded");
        _refreshValues = refreshValues ?? throw new ArgumentNullException("refreshValues");
        TimetableName = timetableName;
    }
    
    /// <summary>
    /// Each call restarts the 1 s delay, so a burst of calls leads to one reload; with nameChanged
    /// false the callback reloads only if the file is newer than the last load.
    /// </summary>
    public void ReloadTimer(bool nameChanged)
    {
        _tableNameChanged = nameChanged;
        _refreshvaluesTimer?.Change(TableReloadDelay, Timeout.Infinite);
    }

    public void Dispose()
    {
        _refreshvaluesTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        if (this._timetableWatcher!=null)
        {
            this._timetableWatcher.Changed -= TimetableFileChanged;
            this._timetableWatcher.EnableRaisingEvents = false;
            this._timetableWatcher.Dispose();
            this._timetableWatcher = null;
        }   
    }

    private void TimetableFileChanged(object sender, FileSystemEventArgs e)
    {
        LogMfc.Debug($"Timetable {e.Name} has been updated at {DateTime.Now}");
        _tableNameChanged = true;
        // Unlike ReloadTimer, this arms the timer only while the port is enabled and the schema is
        // running, and the delay merges bursts of change events into one reload.
        StartStopTimer(TableReloadDelay);
    }

    public void StartStopTimer(int delay = 100)
    {
        _port.PortMonitorEnter();
        try
        {
            if (_port.FreigabeEuI && _port.FunctionBlock != null && _port.FunctionBlock.Schema.IsRunning)
            {
                if (_timetableWatcher != null)
                {
                    _timetableWatcher.EnableRaisingEvents = true;
                }

                _refreshvaluesTimer.Change(delay, Timeout.Infinite);
            }
            else
            {
                _refreshvaluesTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (_timetableWatcher!=null)
                {
                    _timetableWatcher.EnableRaisingEvents = false;
                }
            }
        }
        finally
        {
            _port.PortMonitorExit();
        }
    }
    
    /// <summary>
    /// Example: deltaSeconds 300 at 10:07:30 UTC gives passedSeconds 36450 and residual 150, so the
    /// timer fires in 150000 ms at 10:10:00, and useStartFrom 1 returns 10:10:00 (0 would return
    /// 10:05:00); deltaSeconds 0 throws DivideByZeroException.
    /// </summary>
    public DateTime SetClockAllignedTimer(int deltaSeconds, int useStartFrom, out int nextTimerMs)
    {
        var now = DateTime.UtcNow.TimeOfDay;
        var passedSeconds = (int) now.TotalSeconds;
        var residual = passedSeconds % deltaSeconds;
        nextTimerMs = (deltaSeconds -residual) * 1000;
        _refreshvaluesTimer.Change(nextTimerMs, Timeout.Infinite);
        var firstTimestamp = DateTime.UtcNow.Date.AddSeconds(passedSeconds - residual + deltaSeconds * useStartFrom);
        return firstTimestamp;
    }  
    
    private void RefreshValuesCallback(object state)
    {
        // Returns before taking the monitor and without re-arming, so the timer stays stopped
        // until something arms it again.
        if (_port.FunctionBlock == null || !_port.FunctionBlock.Schema.IsRunning)
            return; // not scheduled in FBD
        _port.PortMonitorEnter();
        var resultSetMode = false;
        try
        {
            var b = new StringBuilder(DateTime.UtcNow.ToString("HH:mm:ss "));
            if (string.IsNullOrWhiteSpace(TimetableName))
            {
                b.Append("name missing");
                Timetable = null;
                // The outer finally still re-arms the timer for 60 s, but the result connector is
                // not written and the refresh delegate is not called.
                return;
            }

            try
            {
                var filename = TimetableManager.GetTimetableFilename(TimetableName);
                if (!_tableNameChanged && File.Exists(filename))
                {
                    // check timestamp
                    var timestamp = File.GetLastWriteTimeUtc(filename);
                    if (_lastLoaded < timestamp)
                    {
                        _tableNameChanged = true;
                    }
                }
                if (_tableNameChanged)
                {
                    // Taken before loading, so a write that happens during the load counts as
                    // newer and triggers another reload.
                    _lastLoaded = DateTime.UtcNow;
                    Timetable = TimetableManager.LoadTimetable(filename, b, _port);
                    if (_timetableWatcher == null)
                    {
                        _timetableWatcher = new FileSystemWatcher();
                        _timetableWatcher.Changed += TimetableFileChanged;
                    }
                    // Path and filter are set on every load because the timetable name may have
                    // changed.
                    _timetableWatcher.Path = Path.GetDirectoryName(filename);
                    _timetableWatcher.Filter = Path.GetFileName(filename);
                    _timetableWatcher.EnableRaisingEvents = _port.FreigabeEuI && _port.FunctionBlock != null && _port.FunctionBlock.Schema.IsRunning;
                    if (Timetable == null)
                        b.Append("not found");
                    else
                    {
                        b.Append(Timetable.Unit);
                        b.Append(" loaded");
                        if (_port.Trace)
                        {
                            MsgMfc.SendMessage(this, SystemMessageId.Changed,
                                "LOAD: " + filename,
                                TimetableManager.SerializeTimetable(Timetable));
                        }

                    }
                    // Also called when the table was not found, but not when loading threw.
                    _timetableLoaded();
                }
            }
            catch (Exception e)
            {
                LogMfc.GetExceptionInfoLimited(b, e, 200);
                Timetable = null;
            }
            finally
            {
                // Publishes the status text on every load attempt: the time, then the unit and
                // "loaded", "not found", or the exception text.
                _resultConnector.Value = new DoubleN(b.ToString());
            }

            // A true result skips the one-minute re-arm below; an exception here leaves it false.
            resultSetMode = _refreshValues();
        }
        catch (Exception e)
        {
            MsgMfc.SendCRException(_port, e);
        }
        finally
        {
            if (!resultSetMode)
            {
                if (_port.Trace)
                {
                    MsgMfc.SendMessage(this, SystemMessageId.Changed, "CheckTimestamp NextTimer in 1 min");
                }
                // Without another schedule, the file timestamp is checked again once a minute.
                _refreshvaluesTimer.Change(60000, Timeout.Infinite);
            }
            _port.PortMonitorExit();
        }
    }   

}
