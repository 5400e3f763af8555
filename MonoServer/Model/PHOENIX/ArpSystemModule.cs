/*
 * Drives a PLCnext runtime through the native ArpPlc calls. It loads the XML configuration, then
 * stops, resets, loads and starts the PLC program while polling its state, and moves data between
 * .NET and the runtime's GDS buffers. Native calls are made inside a lock on _plcLock, and
 * GetPlcState caches the state in _state1 and _state3 so the Is* properties and the wait loops can
 * test it without another native call. Start has to run before I/O: it registers the callback that
 * drives _plcStopped, _plcCommReady and _stateRefresh, and once the runtime runs it builds the
 * diagnose contexts that Diagnose reads about once a minute. Serial channels use a handshake on
 * one output and one input image: each request carries a header byte that the runtime echoes back,
 * exchangeData polls until the echo arrives, and the send and receive methods chain these
 * exchanges into status, write and read steps, each bounded by a countdown budget in milliseconds.
 */
#region Using directives

using System;
using System.Text;
using System.Threading;
using MonoServer.Model.PHOENIX.PLCnext;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.PHOENIX;
using static MonoServer.Model.PHOENIX.PLCnext.ArpPlcAnsiC;
#endregion

namespace MonoServer.Model.PHOENIX
{
  public static class ArpSystemModule
  {
    #region Fields

    /// <summary>
    /// Enables extra debug logging across the module; some failure messages are logged whether or
    /// not it is set.
    /// </summary>
    public static bool Trace = false;
    
    /// <summary>
    /// Raw state word last returned by ArpPlcDomain_GetPlcState, including the flag bits that
    /// StateToString lists.
    /// </summary>
    private static MonoServer.Model.PHOENIX.PLCnext.TPlcState _state1 = 0;
    /// <summary>
    /// Copy of _state1 as last logged, or as last seen by Start's wait loop; a difference from
    /// _state1 means a change not yet logged. Start resets it to 0 to force a first log line.
    /// </summary>
    private static MonoServer.Model.PHOENIX.PLCnext.TPlcState _state2 = 0;
    /// <summary>
    /// Device-state part of _state1; IsStopped, IsReady and the running checks compare only this
    /// part.
    /// </summary>
    private static MonoServer.Model.PHOENIX.PLCnext.TPlcState _state3 = 0;
    /// <summary>
    /// Last error text read by GetPlcState; _lastError keeps the last text logged, so each distinct
    /// text is logged only once. Start clears _lastError.
    /// </summary>
    private static string _firstError = string.Empty;
    private static string _lastError = string.Empty;

    /// <summary>
    /// Diagnose interval in ticks: 120 * 10,000,000 / 2 = 600,000,000 ticks, which is 60 seconds.
    /// </summary>
    private static long _lastRead = 120 * TimeSpan.TicksPerSecond / 2;
    /// <summary>
    /// Tick time after which Diagnose reads again; 0 makes the next Diagnose call read at once.
    /// </summary>
    private static long _nextRead = 0;

    /// <summary>
    /// Packed diagnose value (status bits shifted left 32, high word shifted left 16, low word).
    /// Diagnose updates it only when it changes, and rebuilds DiagnoseMessage at the same time.
    /// </summary>
    public static long DiagnoseStatus = 0;
    public static string DiagnoseMessage = string.Empty;

    /// <summary>
    /// Last values Diagnose read from the diagnose contexts; they are kept so DiagnoseMessage can
    /// show them.
    /// </summary>
    private static short _diagnoseWordHi = 0;
    private static short _diagnoseWordLo = 0;
    private static bool _diagnoseBoolLvHi = false;
    private static bool _diagnoseBoolLe = false;
    private static bool _diagnoseBoolL1 = false;
    private static bool _diagnoseBoolL2 = false;

    /// <summary>
    /// Contexts for the diagnose variables, created by Start once the runtime runs. The Word
    /// contexts chain their second half in Low. Diagnose does nothing until _diagnoseBufWordLo is
    /// set.
    /// </summary>
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufCommState = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufLvHi = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufLe = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufL2 = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufL1 = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufWordHi = null;
    private static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext _diagnoseBufWordLo = null;

    /// <summary>
    /// Held around the native ArpPlc calls in this class. Monitor locks can be re-entered by the
    /// same thread, so ReadIoBuffer can recurse into Low while it holds this lock.
    /// </summary>
    private static TraceLockObject _plcLock = new TraceLockObject("ThisPlcObject");

    /// <summary>
    /// While set, Start's loop and the wait paths call GetPlcState to refresh the cached state; the
    /// state callback sets or clears it depending on the operation.
    /// </summary>
    private static bool _stateRefresh = false;
    /// <summary>
    /// Starts true and is set again by the Reset or Unload callback; Start and the other callback
    /// operations clear it. Stop returns at once while it is set.
    /// </summary>
    private static bool _plcStopped = true;
    /// <summary>
    /// Set by the first Start that reaches the load step; later Starts use it to load and start the
    /// program themselves.
    /// </summary>
    private static bool _plcStarted = false;
    /// <summary>
    /// Set when the callback reports Load; waitForStopping polls it.
    /// </summary>
    private static bool _plcCommReady = true;
    /// <summary>
    /// Set when Start gives up with killWhenFailed. It makes IsRunning report true and makes
    /// GetIoContextSimple wait 60 seconds before each lookup.
    /// </summary>
    private static bool _killPlc = false;
    
    /// <summary>
    /// GDS buffer pointers cached by getbufferPtrByPortName, one for each direction and for COM or
    /// other port names; IntPtr.Zero means the pointer has not been fetched yet.
    /// </summary>
    private static IntPtr _bufferPtrInput = IntPtr.Zero;
    private static IntPtr _bufferPtrOutput = IntPtr.Zero;
    private static IntPtr _bufferPtrInputComm = IntPtr.Zero;
    private static IntPtr _bufferPtrOutputComm = IntPtr.Zero;
    #endregion

    #region Properties
    public static bool StateRefresh { get => _stateRefresh; set => _stateRefresh = value; }
    public static bool IsStopped { get => _state3 == MonoServer.Model.PHOENIX.PLCnext.TPlcState.Stopped; }
    public static bool IsReady { get => _state3 == MonoServer.Model.PHOENIX.PLCnext.TPlcState.Ready; }
    /// <summary>
    /// Also true once _killPlc is set, so the I/O paths that test IsRunning carry on after Start
    /// has given up with killWhenFailed; StateIsRunning reports only the runtime state.
    /// </summary>
    public static bool IsRunning { get => _state3 == MonoServer.Model.PHOENIX.PLCnext.TPlcState.Running || _killPlc; }
    public static bool StateIsRunning { get => _state3 == MonoServer.Model.PHOENIX.PLCnext.TPlcState.Running; }
    #endregion

    #region Methods

    /// <summary>
    /// Loads the XML configuration from XmlModule's binary directory, application name and ACF
    /// settings path. It returns 0 on success; any other result throws an ApplicationException that
    /// names the three paths, with a separate message for result 3.
    /// </summary>
    public static int Init()
    {
      lock (_plcLock)
      {
        if (Trace)
        {
          LogMfc.Debug("ArpSystemModule.Init: " + Lorralor.Assemble.Model.PHOENIX.XmlModule.ArpBinaryDir + ", " + Lorralor.Assemble.Model.PHOENIX.XmlModule.ApplicationName + ", " + Lorralor.Assemble.Model.PHOENIX.XmlModule.AcfSettingsPath);
        }

        switch (XmlModule.InitXmlFiles(Lorralor.Assemble.Model.PHOENIX.XmlModule.ArpBinaryDir, Lorralor.Assemble.Model.PHOENIX.XmlModule.ApplicationName, Lorralor.Assemble.Model.PHOENIX.XmlModule.AcfSettingsPath))
        {
          case 0:
            if (Trace)
            {
              LogMfc.Debug("ArpSystemModule.Init Done");
            }

            break;

          case 3:
            throw new ApplicationException(
                "FilesDoNotExist: can not find config files"
                + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.ArpBinaryDir
                + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.ApplicationName
                + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.AcfSettingsPath);

          default:
            throw new ApplicationException(
                      "Other Reason: can not find config files"
                      + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.ArpBinaryDir
                      + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.ApplicationName
                      + "\n" + Lorralor.Assemble.Model.PHOENIX.XmlModule.AcfSettingsPath);
        }

        return 0;
      }
    }

    /// <summary>
    /// Reads the raw state and the last error under the lock, derives _state3, and logs a changed
    /// state and any new error text. Code that waits on IsStopped, IsReady or IsRunning must call
    /// this, because those properties only read the cached value.
    /// </summary>
    public static void GetPlcState()
    {
      int code;

      lock (_plcLock)
      {
        if (Trace)
        {
          LogMfc.Debug("Pre GetPlcState");
        }

        _state1 = ArpPlcDomain_GetPlcState();
        ArpPlc_GetLastError(out _firstError, out code);
      }

      // Masking keeps only the device-state part, so flag bits in _state1 don't affect the Is*
      // checks.
      _state3 = _state1 & MonoServer.Model.PHOENIX.PLCnext.TPlcState.DeviceStateMask;

      logStateOnChange();

      // Logs each distinct error text once; a null text leaves _lastError unchanged.
      if ((_firstError != null) && (_firstError != _lastError))
      {
        _lastError = _firstError;
        LogMfc.Debug("GetPlcState lastError: " + _firstError.ToString() + ", errorCode: " + code.ToString());
      }
    }

    /// <summary>
    /// Logs _state1 when it differs from _state2 and then records it, so repeated reads of the same
    /// state log nothing.
    /// </summary>
    private static void logStateOnChange()
    {
      if (_state1 != _state2)
      {
        _state2 = _state1;
        LogMfc.Debug("GetPlcState changed: " + StateToString());
      }
    }

    /// <summary>
    /// Logs a state change like logStateOnChange, but first sleeps one second when the device state
    /// is Running. It shares _state2 with logStateOnChange, which GetPlcState calls, so a change
    /// already logged there is not logged again here.
    /// </summary>
    public static void LogStateFlagsOnChange()
    {
      if (_state1 != _state2)
      {
        if (_state3 == MonoServer.Model.PHOENIX.PLCnext.TPlcState.Running)
        {
          LogMfc.Debug("GetPlcState running now, give it 1 Sec. for startup!!");
          Thread.Sleep(1000);
        }

        string yesFlags = StateToString();

        if (yesFlags.Length > 0)
        {
          LogMfc.Debug("GetPlcState changed: " + yesFlags);
        }
        else
        {
          LogMfc.Debug("GetPlcState changed: <state flags are 0>");
        }

        _state2 = _state1;
      }
    }

    /// <summary>
    /// Formats _state1 as hex, then the name of the device state, then the names of the set flags.
    /// A device state outside the five named values is shown in hex between '=' and '?'; for
    /// example 0x07 appends "=07?".
    /// </summary>
    public static string StateToString()
    {
      StringBuilder sb = new StringBuilder(((uint)_state1).ToString("X"));

      switch (_state3)
      {
        case MonoServer.Model.PHOENIX.PLCnext.TPlcState.Undefined:
          sb.Append(", Undefined");
          break;

        case MonoServer.Model.PHOENIX.PLCnext.TPlcState.Stopped:
          sb.Append(", Stopped");
          break;

        case MonoServer.Model.PHOENIX.PLCnext.TPlcState.Ready:
          sb.Append(", Ready");
          break;

        case MonoServer.Model.PHOENIX.PLCnext.TPlcState.Running:
          sb.Append(", Running");
          break;

        case MonoServer.Model.PHOENIX.PLCnext.TPlcState.Faulty:
          sb.Append(", Faulty");
          break;

        default:
          sb.Append('=');
          sb.Append(((uint)_state3).ToString("X2"));
          sb.Append('?');
          break;
      }

      // Enum members whose numeric value is 4 or below are never listed. A member is listed only
      // when all of its bits are set in otherFlags.
      MonoServer.Model.PHOENIX.PLCnext.TPlcState otherFlags = _state1 & MonoServer.Model.PHOENIX.PLCnext.TPlcState.StateFlagsMask;

      foreach (MonoServer.Model.PHOENIX.PLCnext.TPlcState iFlag in Enum.GetValues(typeof(MonoServer.Model.PHOENIX.PLCnext.TPlcState)))
      {
        if (((uint)iFlag > 4) && ((otherFlags & iFlag) == iFlag))
        {
          sb.Append(", ");
          sb.Append(iFlag);
        }
      }

      return sb.ToString();
    }

	/// <summary>
	/// Stops the runtime. When the stop call succeeds, it waits for Stopped, resets the runtime and
	/// waits about 20 seconds for Ready; the result is then false if the reset call fails,
	/// otherwise the outcome of that wait. It returns true at once while _plcStopped is set, which
	/// is the case initially and after a Reset or Unload callback.
	/// </summary>
	public static bool Stop()
    {
      if (_plcStopped)
      {
        LogMfc.Debug("ArpSystemModule.Stop skip already Stopped");
        return true;
      }

      // Forces state polling and moves the next Diagnose read 60 seconds ahead before the stop
      // call.
      preStopOrReset();

      bool done;

      lock (_plcLock)
      {
        LogMfc.Debug("Pre ArpPlcDomain_Stop");
        done = ArpPlcDomain_Stop();
      }

      if (done)
      {
        LogMfc.Debug("Stop: wait for STOPPED");
        waitForStopped();
        // Repeated before Reset, so Diagnose stays deferred 60 seconds from this point and a state
        // change seen while waiting is logged.
        preStopOrReset();

        lock (_plcLock)
        {
          LogMfc.Debug("Pre ArpPlcDomain_Reset");
          done = ArpPlcDomain_Reset();
        }

        if (done)
        {
          done = waitForReady();
        }
      }
      else
      {
        // On failure the state is read again, so the log line shows what the runtime now reports.
        GetPlcState();
        LogMfc.Debug("ArpPlcDomain_Stop Error: " + StateToString());
      }

      return done;
    }

    /// <summary>
    /// Sets _stateRefresh so the waiting loops poll the state, and moves _nextRead 60 seconds ahead
    /// so Diagnose doesn't read GDS variables during the transition.
    /// </summary>
    private static void preStopOrReset()
    {
      _stateRefresh = true;
      _nextRead = DateTime.UtcNow.Ticks + _lastRead;
      logStateOnChange();
    }

    /// <summary>
    /// Polls every 100 ms until the Load callback sets _plcCommReady, and gives up after 200 polls,
    /// about 20 seconds.
    /// </summary>
    private static bool waitForStopping()
    {
      int count = 0;

      LogMfc.Debug("waitForStopping from " + _plcCommReady.ToString() + " to False");

      while (!_plcCommReady)
      {
        Thread.Sleep (100);
        count++;

        if (count > 200)
        {
          LogMfc.Debug("waitForStopping timeout: No Ready False received");
          return false;
        }

        if (!_plcCommReady)
        {
          GetPlcState();
        }
      }

      LogMfc.Debug("waitForStopping done: Ready false");
      return true;
    }

    /// <summary>
    /// Calls GetPlcState every 100 ms until the device state is Stopped. It returns false after 200
    /// polls, about 20 seconds plus the time of the native calls.
    /// </summary>
    private static bool waitForStopped()
    {
      int count = 0;

      LogMfc.Debug("waitForStopped from " + StateToString() + " to Stopped (2)");

      while (!IsStopped)
      {
        Thread.Sleep (100);
        count++;

        if (count > 200)
        {
          LogMfc.Debug("waitForStopped timeout, not Stopped (2) reached");
          return false;
        }

        if (!IsStopped)
        {
          GetPlcState();
        }
      }

      LogMfc.Debug("waitForStopped done");
      return true;
    }

    /// <summary>
    /// Uses the same polling as waitForStopped but waits for Ready; Stop returns its result.
    /// </summary>
    private static bool waitForReady()
    {
      int count = 0;

      LogMfc.Debug("waitForReady from " + StateToString() + " to Ready (1)");

      while (!IsReady)
      {
        Thread.Sleep (100);
        count++;

        if (count > 200)
        {
          LogMfc.Debug("waitForReady timeout, not Ready (1) reached");
          return false;
        }

        if (!IsReady)
        {
          GetPlcState();
        }
      }

      LogMfc.Debug("waitForReady done");
      return true;
    }
    
    /// <summary>
    /// Waits for the runtime to reach Running, loading and starting the program when needed;
    /// returns false on timeout without killWhenFailed. Exceptions are logged and false is
    /// returned.
    /// </summary>
    public static bool Start(int loadId, int limit, bool killWhenFailed)
    {
      // isInLoadState means the load step has been armed; loadNow means this call must load and
      // start the program itself; readTimeout holds the last logged _stateRefresh, so a flip of
      // that flag gets logged.
      bool isInLoadState = false;
      bool loadNow = false;
      bool readTimeout = false;

      try
      {
        LogMfc.Debug("ArpSystemModule.Start loadId: " + loadId.ToString() + " limit:" + limit.ToString());

        // The callback is registered here only on the first Start; later Starts register it again
        // right after Load.
        if (!_plcStarted)
        {
          lock (_plcLock)
          {
            LogMfc.Debug("Pre ArpPlcDomain_SetHandler");
            ArpPlcDomain_SetHandler(new FPtr(setPlcStateFlags));
          }
        }

        // Resetting _nextRead lets Diagnose read on its next call, and _state2 = 0 forces the
        // first loop pass to log the state.
        _nextRead = 0;
        DiagnoseStatus = 0;
        _lastError = string.Empty;
        _state2 = 0;
        int count = 0;

        while (!IsRunning)
        {
          // Logs every 100 cycles (about 10 seconds), or whenever the state or _stateRefresh
          // changed since the last log line.
          if ((count % 100 == 0) || (_state2 != _state1) || (readTimeout != _stateRefresh))
          {
            LogMfc.Debug("ArpSystemModule.Start wait count: " + count.ToString() + " " + StateToString() + " ReadState:" + _stateRefresh.ToString());
            _state2 = _state1;
            readTimeout =_stateRefresh;
          }

          if (!isInLoadState)
          {
            // Arms the load step as soon as the runtime reports Ready, or else at cycle loadId.
            // Restart passes 301, so the step is armed after about 30 seconds at the latest.
            if ((count == loadId) || IsReady)
            {
              // Start reading PLC State
              preStopOrReset();

              // isInLoadState is always false here, so on the first Start this only marks the
              // runtime as started and waits for it to run; on later Starts it sets loadNow so the
              // program is loaded and started below.
              if (_plcStarted && !isInLoadState)
              {
                loadNow = true;
              }
              else
              {
                _plcStarted = true;
              }

              _plcStopped = false;
              // Cleared so that a Load callback, which sets it again, can be seen.
              _plcCommReady = false;
              isInLoadState = true;
            }
          }

          // Runs once the step is armed and the runtime reports Ready: Load, register the callback
          // again, wait for Stopped, then a runtime start. A failing Load or Start throws, and the
          // catch turns that into a false result.
          if (loadNow && isInLoadState && IsReady)
          {
            loadNow = false;

            // PLC is Ready and is now loaded and started
            preStopOrReset();
            _stateRefresh = true;

            lock (_plcLock)
            {
              LogMfc.Debug("Pre ArpPlcDomain_Load, loadid: " + count.ToString() + " (not after reset, else open when running)");

              if (!ArpPlcDomain_Load())
              {
                throw new InvalidOperationException("ArpPlcDomain_Load");
              }

              LogMfc.Debug("Pre ArpPlcDomain_SetHandler");
              ArpPlcDomain_SetHandler(new FPtr(setPlcStateFlags));
            }

            // The start below is attempted whether or not Stopped was reached within the wait.
            waitForStopped();

            lock (_plcLock)
            {
              LogMfc.Debug("Pre ArpPlcDomain_Start...");

              if (ArpPlcDomain_Start(TPlcStartKind.RuntimeStart))
              {
                LogMfc.Debug("ArpPlcDomain_Start OK");
              }
              else
              {
                throw new InvalidOperationException("ArpPlcDomain_Start");
              }
            }
          }

          Thread.Sleep(100);

          // The state is polled only while _stateRefresh is set; the callback clears that flag on
          // Start or None.
          if (!IsRunning && _stateRefresh)
          {
            GetPlcState();
          }

          count++;

          // Ends after limit cycles of about 100 ms without the runtime reaching Running.
          if (count > limit)
          {
            // With killWhenFailed, it sets _killPlc (which makes IsRunning true), calls
            // ThreadManager.ExitOrKillProcess and returns true; without it, it returns false. For
            // example, Restart's limit of 600 gives about 60 seconds.
            if (killWhenFailed)
            {
              _killPlc = true;
              ThreadManager.ExitOrKillProcess ("ArpSystemModule.Start", 40, 5);
              return true;
            }
            else
            {
              return false;
            }
          }
        }

        // Builds the diagnose contexts once the loop has ended. Each Word context gets its second
        // half in Low, and ReadWordHiLow combines the two.
        if (IsRunning)
        {
          _diagnoseBufCommState = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.nCommState", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
          _diagnoseBufCommState.Low = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.nCommStateLo", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
          _diagnoseBufLvHi = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.0", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool);
          _diagnoseBufLe = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.1", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool);
          _diagnoseBufL2 = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.2", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool);
          _diagnoseBufL1 = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.3", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool);
          _diagnoseBufWordHi = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.4", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
          _diagnoseBufWordHi.Low = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.ComStatusbits.5", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
          _diagnoseBufWordLo = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.nErrorStateHi", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
          _diagnoseBufWordLo.Low = GetIoContextSimple(true, "Arp.Plc.Eclr/Main.nErrorStateLo", Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Word);
        }
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("ArpSystemModule.Start Exception occurred", exc);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Handler given to ArpPlcDomain_SetHandler; it only updates the static flags. Reset and Unload
    /// mark the runtime stopped and return without changing anything else. Load sets _plcCommReady
    /// and then reaches the switch, which has no Load case.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void setPlcStateFlags (MonoServer.Model.PHOENIX.PLCnext.PlcOperation op)
    {
      LogMfc.Debug ("setPlcStateFlags: " + op.ToString());

      if ((op == MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Reset) || (op == MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Unload))
      {
        _plcStopped = true;
        return;
      }

      if (op == MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Load)
      {
        _plcCommReady = true;
      }

      try
      {
        // Halt, Stop, Restart and Continue set _stateRefresh so that waiting code polls the state;
        // Start and None clear it. Every case except None also clears _plcStopped.
        switch (op)
        {
          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Halt:
            _stateRefresh = true;
            _plcStopped = false;
            break;

          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.None:
            _stateRefresh = false;
            break;

          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Start:
            _stateRefresh = false;
            _plcStopped = false;
            break;

          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Stop:
            _stateRefresh = true;
            _plcStopped = false;
            break;

          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Restart:
            _stateRefresh = true;
            _plcStopped = false;
            break;

          case MonoServer.Model.PHOENIX.PLCnext.PlcOperation.Continue:
            _stateRefresh = true;
            _plcStopped = false;
            break;
        }
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("setPlcStateFlags: error", exc);
      }
    }

    /// <summary>
    /// Fills a new 32-byte buffer with the device's unique hardware id under the lock, and returns
    /// the result of the native call.
    /// </summary>
    private static bool getUniqueHardwareId (out byte[] data)
    {
      lock (_plcLock)
      {
        LogMfc.Debug("Pre getUniqueHardwareId...");
        data = new byte[32];

        return ArpPlcDevice_GetUniqueHardwareId (data);
      }
    }

    /// <summary>
    /// Once _nextRead has passed, refreshes the PLC state. After Start has created the diagnose
    /// contexts, it also reads them and updates DiagnoseStatus and DiagnoseMessage when the packed
    /// value changes.
    /// </summary>
    public static void Diagnose()
    {
      if (DateTime.UtcNow.Ticks > _nextRead)
      {
        GetPlcState();

        // Until Start has built the contexts, _nextRead is not advanced, so every call reaches
        // GetPlcState.
        if (_diagnoseBufWordLo == null)
        {
          return;
        }

        // Advanced before the reads because ReadWordHiLow calls Diagnose itself; the nested call
        // then finds the time not yet reached and returns, which ends the recursion.
        _nextRead = DateTime.UtcNow.Ticks + _lastRead;

        if (Trace)
        {
          LogMfc.Debug("Diagnose: ");
        }

        _diagnoseWordHi = ReadWordHiLow(_diagnoseBufWordHi);
        _diagnoseWordLo = ReadWordHiLow(_diagnoseBufWordLo);
        ReadIoBuffer(_diagnoseBufLvHi);
        _diagnoseBoolLvHi = _diagnoseBufLvHi.IoBit;
        ReadIoBuffer(_diagnoseBufLe);
        _diagnoseBoolLe = _diagnoseBufLe.IoBit;
        ReadIoBuffer(_diagnoseBufL1);
        _diagnoseBoolL1 = _diagnoseBufL1.IoBit;
        ReadIoBuffer(_diagnoseBufL2);
        _diagnoseBoolL2 = _diagnoseBufL2.IoBit;

        // Packs the four status bits with the values 1, 2, 4 and 8, in the order LvHi, Le, L1, L2.
        byte sum = 0;

        if (_diagnoseBoolLvHi)
        {
          sum++;
        }

        if (_diagnoseBoolLe)
        {
          sum += 2;
        }

        if (_diagnoseBoolL1)
        {
          sum += 4;
        }

        if (_diagnoseBoolL2)
        {
          sum += 8;
        }

        // Example: LvHi and L1 set give a sum of 5; a high word of 0x0012 and a low word of -1
        // (0xFFFF) give 0x50012FFFF. The ushort casts stop a negative word from sign-extending
        // into the upper bits.
        long diag = ((long)sum << 32) + ((long)(ushort)_diagnoseWordHi << 16) + (ushort)_diagnoseWordLo;
                  
        if (DiagnoseStatus != diag)
        {
          // The comm state word is read only when the status changed, and is used only in the
          // message text.
          short err = ReadWordHiLow(_diagnoseBufCommState);
          DiagnoseStatus = diag;
          StringBuilder msg = new StringBuilder("Diagnose:");
          msg.Append(DateTime.UtcNow.ToString());
          msg.Append(' ');
          msg.Append(err.ToString("X"));

          msg.Append(", ");
          msg.Append(_diagnoseWordHi.ToString("X"));
          msg.Append(", ");
          msg.Append(_diagnoseWordLo.ToString("X"));
          msg.Append(", ");

          // Each set status bit adds its own marker to the message, in the same order as the
          // packed bits.
          if (_diagnoseBoolLvHi)
          {
            msg.Append("<, ");
          }

          if (_diagnoseBoolLe)
          {
            msg.Append("=, ");
          }

          if (_diagnoseBoolL1)
          {
            msg.Append(">, ");
          }

          if (_diagnoseBoolL2)
          {
            msg.Append("##");
          }

          DiagnoseMessage = msg.ToString();

          if (Trace)
          {
            LogMfc.Debug(DiagnoseMessage);
          }
        }
      }
    }

    /// <summary>
    /// Looks up a GDS variable by its node name, prefixed with "GDS:", and returns a context
    /// holding its buffer pointer and offset. For Bool this is a bit offset with boolMin and
    /// boolMax; for other types it is a byte offset with type, count, digits and the COM flag. It
    /// returns null when no buffer pointer could be obtained; when only the offset lookup fails,
    /// the context is still returned and the failure is logged.
    /// </summary>
    public static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext GetIoContextSimple(
                                      bool isInput,
                                      string nodeIdName,
                                      Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes dataType,
                                      int digits = 0,
                                      int dataCount = 1,
                                      double boolMin = 0,
                                      double boolMax = 1,
                                      bool isComPort = false)
    {
      // After Start has given up with killWhenFailed, each call blocks for 60 seconds before the
      // lookup.
      if (_killPlc)
      {
        LogMfc.Debug("GetIoContextSimple waiting...");
        System.Threading.Thread.Sleep(60000);
      }

      string gdsname = "GDS:" + nodeIdName;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context = null;
      IntPtr bufferPtr;
      bool result = false;

      if (Trace)
      {
        LogMfc.Debug("GetIoContextSimple: " + gdsname);
      }

      bool done;

      lock (_plcLock)
      {
        // The buffer pointer and the offset lookup share one hold of the lock, so no other locked
        // native call here runs between them.
        done = getbufferPtrByPortName (nodeIdName, gdsname, isInput, out bufferPtr);
        if (done)
        {
          if (dataType == Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool)
          {
            result = ArpPlcGds_GetVariableBitOffset(bufferPtr, gdsname, out IntPtr offset, out IntPtr bitOffset);
            context = new Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext(nodeIdName, bufferPtr, offset, bitOffset, boolMin, boolMax);
          }
          else
          {
            result = ArpPlcGds_GetVariableOffset(bufferPtr, gdsname, out IntPtr offset);
            context = new Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext(nodeIdName, bufferPtr, offset, dataType, dataCount, digits, isComPort);
          }
        }
      }

      // getIoContextSimpleDone logs every failure, but logs the details of a success only under
      // Trace.
      if (Trace || !result)
      {
        getIoContextSimpleDone ("GetIoContextSimple: ", dataType, gdsname, context, done, bufferPtr, result);
      }

      return context;
    }

    /// <summary>
    /// Returns one of four cached buffer pointers, chosen by direction and by whether the port name
    /// starts with "COM". A native fetch happens only while that cache entry is IntPtr.Zero, and it
    /// uses the GDS name of that call; later calls reuse the pointer whatever name they pass.
    /// </summary>
    private static bool getbufferPtrByPortName (string portName, string gdsName, bool isInput, out IntPtr bufferPtr)
    {
      if (Trace)
      {
        LogMfc.Debug ("GetIoContextSimple: " + gdsName);
      }

      bool done;

      if (isInput)
      {
        if (portName.StartsWith("COM"))
        {
          if (_bufferPtrInputComm == IntPtr.Zero)
          {
            done = ArpPlcIo_GetBufferPtrByPortName ("Arp.Plc.Eclr", gdsName, out _bufferPtrInputComm);
          }
          else
          {
            done = true;
          }

          bufferPtr = _bufferPtrInputComm;
        }
        else
        {
          if (_bufferPtrInput == IntPtr.Zero)
          {
            done = ArpPlcIo_GetBufferPtrByPortName ("Arp.Plc.Eclr", gdsName, out _bufferPtrInput);
          }
          else
          {
            done = true;
          }
          bufferPtr = _bufferPtrInput;
        }
      }
      else
      {
        if (portName.StartsWith("COM"))
        {
          if (_bufferPtrOutputComm == IntPtr.Zero)
          {
            done = ArpPlcIo_GetBufferPtrByPortName ("Arp.Plc.Eclr", gdsName, out _bufferPtrOutputComm);
          }
          else
          {
            done = true;
          }

          bufferPtr = _bufferPtrOutputComm;
        }
        else
        {
          if (_bufferPtrOutput == IntPtr.Zero)
          {
            done = ArpPlcIo_GetBufferPtrByPortName ("Arp.Plc.Eclr", gdsName, out _bufferPtrOutput);
          }
          else
          {
            done = true;
          }

          bufferPtr = _bufferPtrOutput;
        }
      }

      return done;
    }

    /// <summary>
    /// Log helper for both lookup methods. A failed pointer fetch, or a failed offset lookup, logs
    /// the same "not in GDSname list" line; success lines, with offsets and any scaling range, are
    /// written only under Trace.
    /// </summary>
    private static void getIoContextSimpleDone (string text, Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes dataType, string gdsname, Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context, bool done, IntPtr bufferPtr, bool result)
    {
      string txt = text + ' ' + gdsname + ' ' + dataType.ToString();

      if (done && (context != null))
      {
        txt += ' ' + context.DataCount.ToString() + " vars";
        if (result)
        {
          if (Trace)
          {
            if (context.DataType == Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool)
            {
              LogMfc.Debug(txt + ", ptr:" + bufferPtr.ToString() + ", Offset:" + context.Offset.ToString() + ", BitOffset:" + context.BitOffset.ToString());
            }
            else
            {
              if (context.IsScaling)
              {
                LogMfc.Debug(txt + ", ptr:" + bufferPtr.ToString() + ", Offset:" + context.Offset.ToString() + ", scale: (" + context.ScaleFromMin.ToString() + "," + context.ScaleFromMax.ToString() + ") -> (" + context.ScaleToMin.ToString() + "," + context.ScaleToMax.ToString() + ")");
              }
              else
              {
                if (context.ScaleFromMin != context.ScaleFromMax)
                {
                  LogMfc.Debug(txt + ", ptr:" + bufferPtr.ToString() + ", Offset:" + context.Offset.ToString() + ", scale (byte): (" + context.ScaleFromMin.ToString() + "," + context.ScaleFromMax.ToString() + ")");
                }
                else
                {
                  LogMfc.Debug(txt + ", ptr:" + bufferPtr.ToString() + ", Offset:" + context.Offset.ToString());
                }
              }
            }
          }
        }
        else
        {
          LogMfc.Debug(txt + " failed! ptr:" + bufferPtr.ToString() + ", not in GDSname list!");
        }
      }
      else
      {
        LogMfc.Debug(txt + " failed! ptr:" + bufferPtr.ToString() + ", not in GDSname list!");
      }
    }

    /// <summary>
    /// Does the same lookup as GetIoContextSimple, but the context carries a scaling from
    /// (scaleFromMin, scaleFromMax) to (scaleToMin, scaleToMax); for Bool only the target range is
    /// passed. It has no _killPlc wait.
    /// </summary>
    public static Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext GetIoContextScaled(
                                      bool isInput,
                                      string nodeIdName,
                                      Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes dataType,
                                      int dataCount,
                                      int digits,
                                      double scaleFromMin,
                                      double scaleFromMax,
                                      double scaleToMin,
                                      double scaleToMax)
    {
      string gdsname = "GDS:" + nodeIdName;

      if (Trace)
      {
        LogMfc.Debug("getIOContextScaled: " + gdsname);
      }

      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context = null;
      IntPtr bufferPtr;
      bool result = false;
      bool done;

      lock (_plcLock)
      {
        done = getbufferPtrByPortName (nodeIdName, gdsname, isInput, out bufferPtr);
        if (done)
        {
          if (dataType == Lorralor.Assemble.Model.PHOENIX.ArpPlcDataTypes.Bool)
          {
            result = ArpPlcGds_GetVariableBitOffset(bufferPtr, gdsname, out IntPtr offset, out IntPtr bitOffset);
            context = new Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext(nodeIdName, bufferPtr, offset, bitOffset, scaleToMin, scaleToMax);
          }
          else
          {
            result = ArpPlcGds_GetVariableOffset(bufferPtr, gdsname, out IntPtr offset);
            context = new Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext(nodeIdName, bufferPtr, offset, dataType, dataCount, digits, scaleFromMin, scaleFromMax, scaleToMin, scaleToMax);
          }
        }
      }

      if (Trace || !result)
      {
        getIoContextSimpleDone("getIOContextScaled: ", dataType, gdsname, context, done, bufferPtr, result);
      }

      return context;
    }

    /// <summary>
    /// Copies a context's GDS data into its IoBuffer between BeginRead and EndRead, then reads any
    /// chained Low context the same way. When there is a Low context, the return value is that of
    /// the Low read.
    /// </summary>
    public static bool ReadIoBuffer(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context)
    {
      bool result;
      string gdsname = context.NodeIdName + ' ' + context.GdsBuffer.ToString();

      lock (_plcLock)
      {
        // need the data from PLC input buffer
        result = ArpPlcGds_BeginRead(context.GdsBuffer, out IntPtr readBuffer);

        if (result)
        {
          // copy (fast) the data to the data to return the value
          context.ReadBytes(readBuffer);

          // tell the PLC that we have read the PLC data
          result = ArpPlcGds_EndRead(context.GdsBuffer);

          if (result)
          {
            if (Trace)
            {
              LogMfc.TraceBytes(context.IoBuffer, context.IoBuffer.Length, $"ReadIoBuffer {gdsname} done");
            }
          }
          else
          {
            if (Trace)
            {
              LogMfc.Debug($"ReadIoBuffer end read {gdsname} failed");
            }
          }
        }
        else
        {
          LogMfc.Debug($"ReadIoBuffer begin read {gdsname} failed");
        }

        // The recursion runs inside the lock, which the same thread may enter again.
        if (context.Low != null)
        {
          return ReadIoBuffer(context.Low);
        }
      }

      return result;
    }

    /// <summary>
    /// Writes a context's bytes into the GDS output between BeginWrite and EndWrite. It returns
    /// false without writing unless IsRunning is true, and unlike ReadIoBuffer it does not follow
    /// Low.
    /// </summary>
    public static bool WriteIoBuffer(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context)
    {
      bool result = IsRunning;

      if (result)
      {
        lock (_plcLock)
        {
          // need the data to send to PLC output buffer
          result = ArpPlcGds_BeginWrite(context.GdsBuffer, out IntPtr writeBuffer);

          if (result)
          {
            // copy (fast) the data value from caller
            context.WriteBytes(writeBuffer);

            // tell the PLC that we woud like to send the data of PLC input buffer
            result = ArpPlcGds_EndWrite(context.GdsBuffer);

            if (!result)
            {
              LogMfc.Debug($"WriteIoBuffer begin read failed");
            }
          }
          else
          {
            LogMfc.Debug($"WriteIoBuffer begin write failed");
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Reads a two-part value: byte 0 of the context is the high byte and byte 0 of its Low context
    /// is the low byte. On a little-endian host, a high byte of 0x12 and a low byte of 0x34 give
    /// 0x1234. It calls Diagnose first and returns -1 when the runtime isn't running or a read
    /// fails, after logging which part failed.
    /// </summary>
    public static short ReadWordHiLow(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContextByte)
    {
      if (Trace)
      {
        LogMfc.Debug ("ReadIoBuffer: ");
      }

      Diagnose();

      if (IsRunning && ReadIoBuffer(ioContextByte))
      {
        if (ReadIoBuffer(ioContextByte.Low))
        {
          return BitConverter.ToInt16(new byte[] { ioContextByte.Low.IoBuffer[0], ioContextByte.IoBuffer[0] }, 0);
        }
        else
        {
          LogMfc.Debug ("ReadIoBuffer " + ioContextByte.Low.NodeIdName + " failed");
        }
      }
      else
      {
        LogMfc.Debug ("ReadIoBuffer " + ioContextByte.NodeIdName + " failed");
      }

      return -1;
    }

    /// <summary>
    /// Builds a 32-bit value from two 2-byte words stored high byte first: the context holds the
    /// high word and Low holds the low word. On a little-endian host, context bytes {0x12, 0x34}
    /// and Low bytes {0x56, 0x78} give 0x12345678. It returns -1 on failure.
    /// </summary>
    public static int ReadIntHiLow(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContextWord)
    {
      if (Trace)
      {
        LogMfc.Debug ("ReadIntHiLow: ");
      }

      Diagnose();

      if (IsRunning && ReadIoBuffer(ioContextWord))
      {
        if (ReadIoBuffer(ioContextWord.Low))
        {
          return BitConverter.ToInt32 (new byte[] { ioContextWord.Low.IoBuffer[1], ioContextWord.Low.IoBuffer[0], ioContextWord.IoBuffer[1], ioContextWord.IoBuffer[0] }, 0);
        }
        else
        {
          LogMfc.Debug ("ReadIntHiLow " + ioContextWord.Low.NodeIdName + " failed");
        }
      }
      else
      {
        LogMfc.Debug ("ReadIntHiLow " + ioContextWord.NodeIdName + " failed");
      }

      return -1;
    }

    /// <summary>
    /// Sends a Modbus telegram over a serial channel and collects the reply. It waits while the
    /// channel is busy, repeats status commands while READY is set, writes the message in parts,
    /// waits for the write to finish, then reads packets until an error, a Modbus exception reply
    /// or expectedAnswerlength bytes. result is true only when reading ends without the ERROR bit;
    /// send failures and exceptions return null, and read timeouts return the partial data.
    /// </summary>
    public static byte[] SendAndReceiveMODBUS(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContext, byte[] message, uint messageLen, int expectedAnswerlength, out bool result)
    {
      Lorralor.Assemble.Model.PHOENIX.ComStatusbits status;
      // Exchanges go through Out, and Inp's Timeout sets the read budget; either link falls back
      // to ioContext itself when it is null.
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext inpContext = (ioContext.Out == null) ? ioContext : ioContext.Out;
      int interval;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext outContext = (ioContext.Inp == null) ? ioContext : ioContext.Inp;

      // Two countdown budgets in milliseconds: writeCmdTimeout for the command steps and
      // writeCmdrGlobalTimeout for reading. waitTimeout decrements them, and so do the echo waits
      // inside exchangeData.
      int writeCmdTimeout = inpContext.Timeout;
      int writeCmdrGlobalTimeout = outContext.Timeout;

      result = false;

      try
      {
        // This first status query draws on the global budget; the later queries in the send phase
        // use the command budget.
        status = timeoutComStatus (inpContext, "writeComStatus", ref writeCmdrGlobalTimeout, Trace);

        // cmd Status busy?
        interval = outContext.Timeout / 10;

        // Example: a Timeout of 1000 ms gives an interval of 100, so about 10 waits before the
        // command budget is spent.
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
             && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY))
        {
          LogMfc.Debug ("SendAndReceiveMODBUS cmd Busy");

          // Timeout Cmd reached?
          if (!waitTimeout(ref writeCmdTimeout, interval))
          {
            if (Trace)
            {
              LogMfc.Debug ("SendAndReceiveMODBUS cmd Busy: Read Cmd Timeout !");
            }

            return null;
          }

          status = timeoutComStatus (inpContext, "writeComStatus", ref writeCmdTimeout, Trace);
        }

        // Current cmd activ? wait for finish
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
             && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY))
        {
          // Repeats the status command, each time with a new read header, until READY clears,
          // ERROR appears or the budget runs out.
          status = writeComStatusCmd (inpContext, "writeComStatus", ref writeCmdTimeout, Trace);

          if (!waitTimeout(ref writeCmdTimeout, interval))
          {
            if (Trace)
            {
              LogMfc.Debug ("SendAndReceiveMODBUS cmd Active: Cmd Timeout !");
            }

            return null;
          }
        }

        // Sends the message in parts of up to 17 bytes; the returned status comes from the echo of
        // the last part.
        status = writeComData (inpContext, message, messageLen, "writeComData", ref writeCmdTimeout, Trace);

        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (Trace)
          {
            LogMfc.Debug ("SendAndReceiveMODBUS write Error!");
          }

          return null;
        }

        // Cmd Write busy?
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
            && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY))
        {
          if (Trace)
          {
            LogMfc.Debug ("SendAndReceiveMODBUS wri Busy: Write Cmd Timeout !");
          }

          if (!waitTimeout(ref writeCmdTimeout, interval))
          {
            if (Trace)
            {
              LogMfc.Debug ("SendAndReceiveMODBUS wri Busy: Write Cmd Timeout !");
            }

            return null;
          }

          status = timeoutComStatus (inpContext, "writeComData", ref writeCmdTimeout, Trace);
        }

        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (Trace)
          {
            LogMfc.Debug ("SendAndReceiveMODBUS wri Busy Error!");
          }

          return null;
        }

        // read timeouts
        writeCmdrGlobalTimeout = outContext.Timeout;
        // Both budgets restart for the read phase. Reads draw on the global budget, and the status
        // queries in the wait loop draw on the command budget.
        writeCmdTimeout = inpContext.Timeout;

        bool readMore;

        byte[] ret = readComData (inpContext, ref writeCmdrGlobalTimeout, Trace, out status, "readComData", out readMore);

        // isResponseOK is true for a Modbus exception reply, so such a reply ends the loop even
        // when it is shorter than expected.
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
             && !isResponseOK(ret) && (ret.Length < expectedAnswerlength))
        {
          // wait for data received or error?
          while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == 0) && (readMore == false) && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == 0))
          {
            // On timeout the bytes gathered so far are returned, with result still false.
            if (!waitTimeout(ref writeCmdrGlobalTimeout, interval))
            {
              if (Trace)
              {
                LogMfc.TraceBytes(ret, "SendAndReceiveMODBUS Response Interval: " + status.ToString() + ", GotBytes:" + expectedAnswerlength.ToString() + (readMore ? ", More" : string.Empty) + ", ReadError: intervall=" + interval.ToString());
              }

              return ret;
            }

            status = timeoutComStatus(inpContext, "readComData", ref writeCmdTimeout, Trace);
          }

          // read next data package
          while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
               && (readMore || ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY)))
          {
            // A packet read with the ERROR bit set is not appended, and its status ends both
            // loops.
            byte[] rec = readComData (inpContext, ref writeCmdrGlobalTimeout, Trace, out status, "readComData", out readMore);

            if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
            {
              ret = ArrayExt.AddByteArrays(ret, rec);
            }
          }
        }

        // error?
        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (Trace)
          {
            LogMfc.Debug ("SendAndReceiveMODBUS Response Error");
          }

          return ret;
        }

        if (Trace)
        {
          LogMfc.TraceBytes(ret, "SendAndReceiveMODBUS Response OK: ClientTimeout=" + (inpContext.Timeout - writeCmdTimeout).ToString() + ", ControllerTimeout=" + (outContext.Timeout - writeCmdrGlobalTimeout).ToString());
        }

        result = true;
        return ret;
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("SendAndReceiveMODBUS Response Error", exc);
        return null;
      }
      finally
      {
        // Logs the outcome and the time used from each budget, whether the method returned
        // normally or through the catch.
        if (Trace)
        {
          LogMfc.Debug ("SendAndReceiveMODBUS Response Result: " + (result ? "OK" : "FAILED") + ", ClientTimeout=" + (inpContext.Timeout - writeCmdTimeout).ToString() + ", ControllerTimeout=" + (outContext.Timeout - writeCmdrGlobalTimeout).ToString());
        }
      }
    }

    /// <summary>
    /// Continues a reply begun by SendAndReceiveMBUS. It appends packets to answerMessage until it
    /// holds expectedAnswerlength bytes, an ERROR status appears, or the budget from Inp's Timeout
    /// runs out; readMore carries the more-data flag in and out. The poll interval is a hundredth
    /// of that Timeout, so 10 ms for 1000 ms. result is true only when no ERROR ends the loop; on
    /// timeout the partial answer is returned with result false.
    /// </summary>
    public static byte[] ReceiveMoreMBUS(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContext, byte[] answerMessage, uint expectedAnswerlength, bool trace, ref bool readMore, out bool result)
    {
      Lorralor.Assemble.Model.PHOENIX.ComStatusbits status;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext inpContext = (ioContext.Out == null) ? ioContext : ioContext.Out;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext outContext = (ioContext.Inp == null) ? ioContext : ioContext.Inp;

      result = false;

      // tCmdCycle interval
      int interval = outContext.Timeout / 100;

      try
      {
        int cmdTimeout = outContext.Timeout;
        // A first status query sets status so the loop can decide whether to wait or to read.
        status = timeoutComStatus(inpContext, "readComData", ref cmdTimeout, trace);

        if (Trace)
        {
          LogMfc.Debug ("ReceiveMoreMBUS Response Comm: " + status.ToString() + ", GotBytes:" + expectedAnswerlength.ToString() + (readMore ? ", More" : string.Empty));
        }

        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
             && (answerMessage.Length < expectedAnswerlength))
        {
          // wait for more ?
          while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == 0) && (readMore == false) && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == 0))
          {
            if (!waitTimeout(ref cmdTimeout, interval))
            {
              if (Trace)
              {
                LogMfc.TraceBytes(answerMessage, "ReceiveMoreMBUS Response Interval: " + status.ToString() + ", GotBytes:" + expectedAnswerlength.ToString() + (readMore ? ", More" : string.Empty) + ", ReadError: intervall=" + interval.ToString());
              }

              return answerMessage;
            }

            status = timeoutComStatus (inpContext, "readComData", ref cmdTimeout, trace);
          }

          // read next data package
          while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
               && (readMore || ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY)))
          {
            byte[] rec = readComData (inpContext, ref cmdTimeout, trace, out status, "readComData", out readMore);

            if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
            {
              answerMessage = ArrayExt.AddByteArrays (answerMessage, rec);
            }
          }
        }

        // error?
        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (Trace)
          {
            LogMfc.Debug ("ReceiveMoreMBUS Response Error");
          }

          return answerMessage;
        }

        if (Trace)
        {
          LogMfc.TraceBytes(answerMessage, "ReceiveMoreMBUS Comm OK: ClientTimeout=" + (outContext.Timeout - cmdTimeout).ToString());
        }

        result = true;
        return answerMessage;
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("ReceiveMoreMBUS Response Error", exc);
        return null;
      }
    }

    /// <summary>
    /// Sends a telegram and returns only the first reply packet, passing its more-data flag out in
    /// readMore so the caller can continue with ReceiveMoreMBUS. Unlike SendAndReceiveMODBUS, a
    /// timeout in the status loop, the write-busy wait or the answer wait ends that wait and
    /// carries on with the current status; only the busy wait before writing returns null on
    /// timeout.
    /// </summary>
    public static byte[] SendAndReceiveMBUS(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContext, byte[] message, uint messageLen, bool trace, out bool result, out bool readMore)
    {
      Lorralor.Assemble.Model.PHOENIX.ComStatusbits status;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext inpContext = (ioContext.Out == null) ? ioContext : ioContext.Out;
      int interval;
      byte[] ret;
      Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext outContext = (ioContext.Inp == null) ? ioContext : ioContext.Inp;

      result = false;
      readMore = false;

      try
      {
        int writeGlobalTimeout = outContext.Timeout;

        status = timeoutComStatus (inpContext, "writeComStatus", ref writeGlobalTimeout, trace);

        // cmd Status busy?
        int writeCmdrCmdTimeout = inpContext.Timeout;
        // The interval is a tenth of the command Timeout for the busy wait, then a hundredth of
        // the overall Timeout for the status loop and the answer wait.
        interval = inpContext.Timeout / 10;

        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
             && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY))
        {
          // Timeout Cmd reached?
          if (!waitTimeout(ref writeCmdrCmdTimeout, interval))
          {
            if (trace)
            {
              LogMfc.Debug ("SendMBUS cmd Busy: Read Cmd Timeout !");
            }

            return null;
          }

          status = timeoutComStatus (inpContext, "writeComStatus", ref writeCmdrCmdTimeout, trace);
        }

        // tCmdCycle interval
        interval = outContext.Timeout / 100;

        // Current cmd activ? wait for finish
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
          && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY))
        {
          status = writeComStatusCmd (inpContext, "writeComStatus", ref writeCmdrCmdTimeout, trace);

          if (!waitTimeout(ref writeCmdrCmdTimeout, interval))
          {
            break;
          }
        }

        if (trace)
        {
          LogMfc.TraceBytes(message, "SendAndReceiveMBUS Transmitt: ");
        }

        // The command budget restarts before the write, so what the status loop used from it
        // doesn't shorten the write.
        writeCmdrCmdTimeout = inpContext.Timeout;
        interval = inpContext.Timeout / 10;    // tCmdCycle interval
        status = writeComData (inpContext, message, messageLen, "writeComData", ref writeCmdrCmdTimeout, trace);

        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (trace)
          {
            LogMfc.Debug ("SendAndReceiveMBUS write Error!");
          }

          return null;
        }

        // Cmd Write busy?
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
            && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.BUSY))
        {
          // Timeout Cmd reached?
          if (!waitTimeout(ref writeCmdrCmdTimeout, interval))
          {
            break;
          }

          status = timeoutComStatus (inpContext, "writeComData", ref writeCmdrCmdTimeout, trace);
        }

        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (trace)
          {
            LogMfc.Debug ("SendAndReceiveMBUS write Busy Error!");
          }

          return null;
        }

        // wait for answer
        writeGlobalTimeout = outContext.Timeout;
        interval = outContext.Timeout / 100;

        // Waits for READY before the first read. The loop is bounded by writeGlobalTimeout, while
        // the echo wait of each status query draws on writeCmdrCmdTimeout.
        while (((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) != Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
            && ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.READY) == 0))
        {
          if (!waitTimeout(ref writeGlobalTimeout, interval))
          {
            break;
          }

          status = timeoutComStatus(inpContext, "CheckIsAnswerReady", ref writeCmdrCmdTimeout, trace);
        }

        // Only ERROR stops here; a wait that ran out with READY still clear goes on to read.
        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (trace)
          {
            LogMfc.Debug ("SendAndReceiveMBUS Response Timeout");
          }

          return null;
        }

        // Get first Package
        writeGlobalTimeout = outContext.Timeout;
        // readComData returns null with ERROR when the exchange fails or the echoed header
        // differs.
        ret = readComData (inpContext, ref writeGlobalTimeout, trace, out status, "readComData", out readMore);

        if ((status & Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR) == Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR)
        {
          if (trace)
          {
            LogMfc.Debug ("SendAndReceiveMBUS Response error");
          }

          return ret;
        }

        if (trace)
        {
          LogMfc.TraceBytes(ret, "SendAndReceiveMBUS Response OK: ClientTimeout=" + (inpContext.Timeout - writeCmdrCmdTimeout).ToString() + ", ControllerTimeout=" + (outContext.Timeout - writeGlobalTimeout).ToString());
        }

        result = true;
        return ret;
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("SendAndReceiveMBUS Response error", exc);
        return null;
      }
    }

    /// <summary>
    /// Returns true only for a Modbus exception reply: at least 5 bytes with the high bit of the
    /// function code (byte 1) set. Byte 2 then holds the exception code, which is logged under
    /// Trace. Any other reply, and null or short input, gives false.
    /// </summary>
    private static bool isResponseOK(byte[] buf)
    {
      if (buf == null)
      {
        return false; // error: no data or too small
      }

      if (buf.Length < 5)
      {
        return false; // error: no data or too small
      }

      if ((buf[1] & 0x80) == 0x80)  // func code
      {
        if (Trace)
        {
          string errcode;
          switch (buf[2])      // exception code
          {
            case 1:
              errcode = "illegal function request";
              break;
            case 2:
              errcode = "illegal data address";
              break;
            case 3:
              errcode = "illegal data value";
              break;
            case 6:
              errcode = "busy, rejected message";
              break;
            default:
              errcode = "unknow code";
              break;
          }

          LogMfc.Debug ("readComData exception: Code=" + buf[2].ToString() + ", " + errcode);
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Requests one packet from the channel. It clears the output image, sets a read header and a
    /// zero length, exchanges the image, checks that the reply echoes the header, and returns the
    /// data bytes. On failure it returns null with statusFlags left at ERROR.
    /// </summary>
    private static byte[] readComData(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContext, ref int timeout, bool trace, out Lorralor.Assemble.Model.PHOENIX.ComStatusbits statusFlags, string logText, out bool readMore)
    {
      byte[] res = new byte[0];
      statusFlags = Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
      readMore = false;

      ioContext.FillIoBuffer(0);

      // key toggle bit
      if (ioContext.LastRead == 0x30)
      {
        ioContext.IoBuffer[0] = 0x70;
      }
      else
      {
        ioContext.IoBuffer[0] = 0x30;
      }

      // The read header alternates on every request and is kept in LastRead, so the echo
      // exchangeData waits for cannot come from the previous read-type reply still in the input
      // image.
      ioContext.LastRead = ioContext.IoBuffer[0];

      // data len acc. protocoll spec
      ioContext.IoBuffer[1] = 0;

      // send and recv data
      if (!exchangeData(ioContext, logText + ".In", ref timeout, trace))
      {
        return null;
      }

      byte[] ptr = ioContext.Inp.IoBuffer;

      // compare access toggle bit
      if (ptr[0] != ioContext.IoBuffer[0])
      {
        LogMfc.Debug(logText + " received wrong Data, Header=" + ptr[0].ToString() + ", needed " + ioContext.IoBuffer[0].ToString());
        return null;
      }

      // first byte is control flag, second data len, but first is CHR enum so first byte only
      statusFlags = (Lorralor.Assemble.Model.PHOENIX.ComStatusbits)ptr[1];

      // The high bit of byte 2 means more data follows and the remaining bits give the length:
      // 0x85 gives 5 bytes and readMore true. Data starts at byte 3.
      int len = ptr[2];

      if ((len & 0x80) == 0x80)
      {
        len -= 0x80;
        readMore = true;
      }

      // copy data to process image
      if (len > 0)
      {
        res = new byte[len];

        for (int i = 0; i < len; i++)
        {
          res[i] = ptr[i + 3];
        }
      }

      return res;
    }

    /// <summary>
    /// Sleeps one interval, or the rest of the budget when less than an interval remains, then
    /// subtracts interval; it returns false once the budget is 0 or below. Example with timeout 250
    /// and interval 100: it sleeps 100, 100 and then 50, leaving -50, so the fourth call returns
    /// false.
    /// </summary>
    private static bool waitTimeout (ref int timeout, int interval)
    {
      if (timeout > interval)
      {
        Thread.Sleep (interval);
      }
      else if (timeout > 0)
      {
        Thread.Sleep (timeout);
      }
      else
      {
        // Timeout Cmd reached?
        return (false);
      }

      timeout -= interval;
      return true;
    }

    /// <summary>
    /// Take command header structure (byte0=0x10) and send with data (byte2=len, 17bytes max per telegram)
    /// </summary>
    /// <param name="ioContext">A.Plc.Eclr/Main.MBus_Out => nBufferChRdWrComm, rgbBufferChRdWr, haven to be not null</param>
    /// <param name="message">Telegram bytes</param>
    /// <param name="messageLen">length of the telegram, sent in parts of 17bytes or less</param>
    /// <param name="logText">for trace</param>
    ///  <param name="timeout">client timeout</param>
    /// <param name="trace">for debug</param>
    /// <returns>Communication Status</returns>
    private static Lorralor.Assemble.Model.PHOENIX.ComStatusbits writeComData (Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext ioContext, byte[] message, uint messageLen, string logText, ref int timeout, bool trace)
    {
      // Example: a messageLen of 40 goes out as parts of 17, 17 and 6 bytes, each with its own
      // write header and echo wait. A messageLen of 0 sends nothing and returns ERROR. message
      // must hold at least messageLen bytes.
      int i, len;
      Lorralor.Assemble.Model.PHOENIX.ComStatusbits status = Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;

      // Byte 1 is zeroed once for all parts, while byte 2 carries the length of each part.
      ioContext.IoBuffer[1] = 0;
      uint remains = messageLen;
      uint start = 0;

      while (remains > 0)
      {
        // key toggle bit
        if (ioContext.LastWrite == 0x10)
        {
          ioContext.IoBuffer[0] = 0x50;
        }
        else
        {
          ioContext.IoBuffer[0] = 0x10;
        }

        // Write headers alternate through LastWrite in the same way as read headers, so each
        // part's echo can be told apart from the previous part's.
        ioContext.LastWrite = ioContext.IoBuffer[0];

        // calculate data len (max 17)
        len = (int)((remains > 17) ? 17 : remains);
        remains -= (uint)len;
        ioContext.IoBuffer[2] = (byte)(len);

        // copy data to process image
        for (i = 0; i < len; i++)
        {
          ioContext.IoBuffer[i + 3] = message[i + start];
        }

        start += (uint)len;

        // send and recv data
        if (!exchangeData(ioContext, logText + ".Out", ref timeout, trace))
        {
          return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
        }

        // first byte is control flag, second data len, but first is CHR enum so first byte only
        byte[] ptr = ioContext.Inp.IoBuffer; // input buffer
        // A part whose echo header differs stops the send with ERROR; the earlier parts have
        // already gone out.
        if (ptr[0] != ioContext.IoBuffer[0])
        {
          LogMfc.Debug(logText + " received wrong Data, Header=" + ptr[0].ToString() + ", needed " + ioContext.IoBuffer[0].ToString());
          return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
        }

        status = (Lorralor.Assemble.Model.PHOENIX.ComStatusbits)ptr[1];
      }

      return status;
    }

    /// <summary>
    /// write data, wait for device is ready
    /// </summary>
    /// <param name="context">well known ioContext</param>
    /// <param name="logText">For logging</param>
    /// <param name="timeout">wait till message put in device buffer otherwise stop, timeout - interval</param>
    /// <param name="trace">log telegram details</param>
    /// <returns>Is device ready to do something after last operation or return false if error occured</returns>
    private static bool exchangeData(Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context, string logText, ref int timeout, bool trace)
    {
      // Sets the local copy of the input header to 0xff before the write, so the loop below
      // compares against freshly read input and not against the last reply's header.
      context.Inp.IoBuffer[0] = 0xff;
      bool result = WriteIoBuffer(context);

      if (!result)
      {
        LogMfc.Debug(logText + ": result error");
      }

      int okcnt = 0;

      // Polls the input image about every millisecond, taking 1 from the budget on each poll,
      // until its header equals the sent header. It stops with false when the runtime isn't
      // running, a read fails or the budget is spent.
      while (result && (context.IoBuffer[0] != context.Inp.IoBuffer[0]))
      {
        if (waitTimeout(ref timeout, 1))
        {
          okcnt++;
          // Diagnose runs on every poll but only reads once its 60-second interval has passed.
          Diagnose();
          result = IsRunning && ReadIoBuffer(context.Inp);

          if (!result)
          {
            LogMfc.Debug(logText + ": read inp data error");
          }
        }
        else
        {
          result = false;
          LogMfc.Debug(logText + ": Timeout!!!");
        }
      }

      // Under Trace, logs the input image when the echo took more than one poll.
      if (result && Trace && (okcnt > 1) && (context.IoBuffer[0] == context.Inp.IoBuffer[0]))
      {
        LogMfc.TraceBytes(context.Inp.IoBuffer, logText + ": data after " + okcnt.ToString() + " isOK reads");
      }

      return result;
    }

    /// <summary>
    /// Read Communication Command Status, wait for device is ready
    /// </summary>
    /// <param name="context">well known ioContext</param>
    /// <param name="logText">For logging</param>
    /// <param name="timeout">wait till message put in device buffer otherwise stop, timeout - interval</param>
    /// <param name="trace">log telegram details</param>
    /// <returns>Communication Status</returns>
    private static Lorralor.Assemble.Model.PHOENIX.ComStatusbits writeComStatusCmd (Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context, string logText, ref int timeout, bool trace)
    {
      // key toggle bit
      if (context.LastRead == 0x30)
      {
        context.IoBuffer[0] = 0x70;
      }
      else
      {
        context.IoBuffer[0] = 0x30;
      }

      // Shares LastRead with readComData, so a status command and a following read still use
      // different headers; the rest of the output image is not cleared here.
      context.LastRead = context.IoBuffer[0];

      if (!exchangeData(context, logText + ".cmd", ref timeout, trace))
      {
        return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
      }

      // first byte is control flag, second data len, but first is CHR enum so first byte only
      byte[] ptr = context.Inp.IoBuffer;

      if (ptr[0] != context.IoBuffer[0])
      {
        LogMfc.Debug(logText + " received wrong Data, Header=" + ptr[0].ToString() + ", needed " + context.IoBuffer[0].ToString());
        return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
      }

      // Byte 2 is used only to decide whether to trace the reply.
      int len = ptr[2];
      Lorralor.Assemble.Model.PHOENIX.ComStatusbits status = (Lorralor.Assemble.Model.PHOENIX.ComStatusbits)ptr[1];

      if (trace)
      {
        if ((len > 0) || (status != 0))
        {
          LogMfc.TraceBytes(ptr, logText + ": status");
        }
      }

      return status;
    }

    /// <summary>
    /// Queries the channel status with header 0 on a cleared output image and returns byte 1 of the
    /// reply. A failed exchange, or a reply header other than 0, gives ERROR.
    /// </summary>
    private static Lorralor.Assemble.Model.PHOENIX.ComStatusbits timeoutComStatus (Lorralor.Assemble.Model.PHOENIX.ArpPlcIoContext context, string logText, ref int timeout, bool trace)
    {
      context.FillIoBuffer(0);
      context.IoBuffer[0] = 0;

      // send and recv data
      if (!exchangeData(context, logText + ".Timeout", ref timeout, trace))
      {
        if (trace)
        {
          LogMfc.Debug (logText + ":" + " exchangeData error:");
        }
        return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
      }

      // first byte is control flag, second data len, but first is CHR enum so first byte only
      byte[] ptr = context.Inp.IoBuffer;  // input buffer

      if (ptr[0] != 0)
      {
        LogMfc.Debug(logText + " received wrong Data, Header=" + ptr[0].ToString() + ", needed " + context.IoBuffer[0].ToString());
        return Lorralor.Assemble.Model.PHOENIX.ComStatusbits.ERROR;
      }

      return (Lorralor.Assemble.Model.PHOENIX.ComStatusbits)ptr[1];
    }

    /// <summary>
    /// Calls Stop, which also resets and waits for Ready when the stop call succeeds, and runs
    /// Start whatever Stop returned. loadId 301 arms the load step after about 30 seconds if Ready
    /// wasn't seen, and with limit 600 and killWhenFailed, about 60 seconds without reaching
    /// Running hands off to ThreadManager.ExitOrKillProcess.
    /// </summary>
    public static bool Restart()
    {
      Stop();
      LogMfc.Debug("ArpSystemModule.Restart Enter Start");
      return Start(301, 600, true);
    }

    #endregion
  }
}
