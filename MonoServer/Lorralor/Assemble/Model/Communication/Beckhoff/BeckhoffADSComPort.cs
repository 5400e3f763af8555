/*
 * Moves process-image data between port objects and an ADS device. A background thread started by
 * Connect reads the whole input area into _inbytes and writes the whole of _outbytes back. Port
 * reads and writes only decode from or encode into those two buffers, using offsets from
 * _indexManager. The order of calls matters: Connect creates the client and starts the loop, and
 * Initialize/CreateIndexes sizes the buffers. Until the buffers are sized the loop only idles. The
 * loop and ReadValue share _status, so port reads return a null reason instead of buffer data
 * until a read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.BECKHOFF;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Futus;

namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
  /// <summary>
  /// Implements IComPortMfc without sending per-port commands. Every port value travels through the
  /// buffers that LoopProc exchanges with the device.
  /// </summary>
  public class BeckhoffADSComPort : IComPortMfc
  {
    /// <summary>
    /// Maps each port to an index group, byte offset and pin offset in the process image, and
    /// supplies the buffer sizes. It is filled by CreateIndexes and read by every port read and
    /// write.
    /// </summary>
    private IndexManager _indexManager = new IndexManager();
    /// <summary>
    /// Created in Connect and used by the reader thread, Disconnect and Dispose. StartReader is
    /// only called after this is assigned, because LoopProc reads IsConnected on it without a null
    /// check.
    /// </summary>
    private BeckhoffAdsManager _adsClient;

    /// <summary>
    /// Global trace switch. When true, every indexed read and write is logged, in addition to ports
    /// whose own Trace is set.
    /// </summary>
    private bool _trace;
    /// <summary>
    /// Set in Connect to "ID:port" and appended to error messages.
    /// </summary>
    protected string _comPortName = string.Empty;
    protected bool _comPortFound;
    protected int _baudRate = 9600;

    /// <summary>
    /// Holds the connection settings, and the LockObject that Connect holds while it opens the
    /// client.
    /// </summary>
    private CommunicationInterface _CommunicationInterface;
    /// <summary>
    /// Tick value after which the loop may write outputs again. The loop pushes it _minTimeStep ms
    /// ahead on each write. Port writes set it to "now", so the next pass writes at once. Example:
    /// a port write at T sets it to T, the pass at about T+10 ms writes and sets T+800 ms, and
    /// unchanged outputs are then re-sent about every 800 ms.
    /// </summary>
    private  long _TimeStampOfLastRW;
    /// <summary>
    /// Sleep in milliseconds between loop passes while reads and writes succeed.
    /// </summary>
    private int _InLoopdelay = 10;
    /// <summary>
    /// Minimum gap in milliseconds between two loop writes of the output buffer.
    /// </summary>
    private int _minTimeStep = 800;
    /// <summary>
    /// The reader thread. LoopProc sets it to null as it exits, and StopReader polls for that.
    /// </summary>
    private System.Threading.Thread _loop = null;
    /// <summary>
    /// Zero-length until CreateIndexes runs. An empty buffer makes the loop skip reading or writing
    /// it.
    /// </summary>
    private byte[] _inbytes = new byte[0];
    private byte[] _outbytes = new byte[0];
    /// <summary>
    /// Connection state shared with ReadValue. Anything other than HasValue is returned to callers
    /// in place of buffer data.
    /// </summary>
    private NullReasons _status = NullReasons.Initial;
    /// <summary>
    /// Run flag for LoopProc. StopReader clears it to ask the loop to finish its current pass.
    /// </summary>
    private bool _loopisrunning = false;
    private string _ID;
    /// <summary>
    /// Port number from the connection settings. It is Int32.MinValue when the setting is absent.
    /// </summary>
    private int _port;
    private string _detailname;


    #region PublicMethods

    /// <summary>
    /// Konstruktor
    /// </summary>
    public BeckhoffADSComPort()
    {
      _comPortFound = false;
      _comPortName = string.Empty;
    }


    /// <summary>
    /// Index-Verwaltung des Prozessabbilds
    /// </summary>
    public IndexManager IndexManager
    {
      get { return _indexManager; }
    }



    /// <summary>
    /// set/get debug trace
    /// </summary>
    public bool Trace
    {
      get { return _trace; }
      set { _trace = value; }
    }


    /// <summary>
    /// SetInterface
    /// </summary>
    public CommunicationInterface ConnectInfo
    {
      get { return _CommunicationInterface; }
      set { _CommunicationInterface = value; }
    }

    /// <summary>
    /// Ein ResultInfo aus Rückgabewerten erzeugen
    /// </summary>
    /// <param name="address">Suffix</param>
    /// <param name="reply">Reply-Wert, der überprüft wird</param>
    /// <param name="timeout">Timeuot übergeben</param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(ulong address, int timeout, out int reply)
    {
      reply = 0;
      return null;
    }

    /// <summary>
    /// Firmware GetFirmwareVersion14
    /// </summary>
    /// <param name="address">Suffix</param>
    /// <param name="reply">Reply-Wert, der überprüft wird</param>
    /// <param name="fullVersion">Full-Version der Firmware kommt zurück.</param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(ulong address, out string reply, out string fullVersion)
    {
      reply = string.Empty;
      fullVersion = string.Empty;
      return null;
    }

    /// <summary>
    /// Doppelte Implementierung für Trennung nach größe des Stackspeichers
    /// </summary>
    /// <param name="address"></param>
    /// <param name="reply"></param>
    /// <param name="fullVersion"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(ulong address, out string reply, out string fullVersion, int timeout)
    {
      reply = string.Empty;
      fullVersion = string.Empty;
      return null;
    }

    /// <summary>
    /// Doppelte Implementierung für Trennung nach größe des Stackspeichers
    /// </summary>
    /// <param name="address"></param>
    /// <param name="reply"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(out ulong address, out int reply, int timeout)
    {
      reply = 0;
      address = 0;
      return null;
    }

    private void StartReader()
    {
      // Starts at most one loop per flag state. If the flag is already set, the call does nothing.
      if (!_loopisrunning)
      {
        // A previous loop may still be finishing after its flag was cleared. StopReader waits for
        // or interrupts it before a new thread is created.
        StopReader();
        // Set before Start, so the new thread's while condition is already true on its first
        // check.
        _loopisrunning = true;
        System.Threading.Thread _t = new System.Threading.Thread(LoopProc);
        _t.Name = "ADSLoopProc";
        _t.Start();
        _loop = _t;
      }
    }

    private void StopReader()
    {
      // Polls up to 100 times at 100 ms, so it waits at most about 10 s for LoopProc to clear
      // _loop on its own.
      int i = 0;
      // Clearing the flag lets the loop leave after its current pass and its sleep, which can take
      // up to 500 ms.
      _loopisrunning = false;
      while (_loop != null && i < 100)
      {
        System.Threading.Thread.Sleep(100);
        i++;
      }
      // Still registered after the wait, so the thread is interrupted. Interrupt wakes a thread
      // blocked in Sleep with a ThreadInterruptedException.
      if (_loop != null)
      {
        try
        {
          _loop.Interrupt();
          // Joins only a live thread that is not sleeping or waiting. Any exception from Interrupt
          // or Join is swallowed.
          if (_loop.IsAlive && _loop.ThreadState != System.Threading.ThreadState.WaitSleepJoin)
          {
            _loop.Join();
          }
        }
        catch (Exception)
        {
        }
        // Cleared in every case, so a later StartReader does not wait on this thread again.
        _loop = null;
      }
    }


    private void LoopProc()
    {
      // Each pass reads inputs, then may write outputs, then sleeps. Errors are counted, not
      // thrown, so the thread keeps running until the flag is cleared.
      LogMfc.Debug("loop starting, freq = ever " + _InLoopdelay.ToString() + "[ms]");
      {
        // counterR and counterW count consecutive failed reads and writes. counterR also blocks
        // writing while reads fail.
        int counterR = 0;
        int counterW = 0;
        while (_loopisrunning)
        {
          // Reads only when connected and a process image exists, i.e. _inbytes has been sized by
          // CreateIndexes.
          if (_adsClient.IsConnected && _inbytes.Length > 0)
          {
            try
            {
              //read all inputs from controller group wide
              _adsClient.Read(_indexManager.InputIndexGroup, (uint)IndexManager.IndexStartInput, _inbytes);
              // The first good read switches _status to HasValue, and from then on ReadValue
              // decodes _inbytes instead of returning the status.
              if (_status != NullReasons.HasValue)
              {
                _status = NullReasons.HasValue;
              }
              // The first success after failures logs the count and resets it, which also
              // re-enables writes below.
              if (counterR > 0)
              {
                LogMfc.Debug("loop Read ok after " + counterR.ToString() + " runs");
                counterR = 0;
              }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
              LogMfc.Debug("loop Stopped");
              // An interrupt during Read ends the loop after this pass.
              _loopisrunning = false;
            }
            catch (Exception ex)
            {
              // Logs only every 100th failure: counts 0, 100, 200 and so on. The first failure is
              // logged because the count is still 0 when tested.
              if (counterR % 100 == 0)
              {
                LogMfc.Debug("loop Read failed:" + counterR.ToString() + ":" + ex.Message);
              }
              // Capped so the counter cannot overflow during a long outage.
              if (counterR < Int32.MaxValue)
              {
                counterR++;
              }
              if (_status != NullReasons.CommunicationError)
              {
                // Only the 11th consecutive failure marks CommunicationError. Until then ReadValue
                // keeps serving the last buffer contents with HasValue.
                if (counterR > 10)
                {
                  _status = NullReasons.CommunicationError;
                  LogMfc.Debug("loop Read failed;" + counterR.ToString() + " times; ");
                }
              }
            }
          }
          else if (!_adsClient.IsConnected && _status == NullReasons.HasValue)
          {
            _status = NullReasons.CommunicationError;
          }

          // Writes need a connection, no pending read failures and a non-empty output buffer.
          if (_adsClient.IsConnected && counterR == 0 && _outbytes.Length > 0)
          {
            try
            {
              // Zwangswiederholung nach 800ms prüfen
              if (_TimeStampOfLastRW < DateTime.UtcNow.Ticks)
              {
                // The next allowed write time is moved before the write, so a failing write is
                // also retried no sooner than 800 ms later, unless a port write resets the stamp.
                _TimeStampOfLastRW = DateTime.UtcNow.AddMilliseconds(_minTimeStep).Ticks;
                //write all outputs from controller group wide
                _adsClient.Write(_indexManager.OutputIndexGroup, (uint)IndexManager.IndexStartOutput, _outbytes);
              if (counterW > 0)
              {
                LogMfc.Debug("loop Write ok after " + counterW.ToString() + " runs");
                counterW = 0;
              }
              }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
              LogMfc.Debug("loop Stopped");
              _loopisrunning = false;
            }
            catch (Exception ex)
            {
              // Write failures are logged like read failures: every 100th time, with a capped
              // counter.
              if (counterW % 100 == 0)
              {
                LogMfc.Debug("loop Write failed:" + counterW.ToString() + ":" + ex.Message);
              }
              if (counterW < Int32.MaxValue)
              {
                counterW++;
              }
            }
          }
          // Backs off to 500 ms while any read or write is failing, or while no process image
          // exists. Otherwise it polls every _InLoopdelay ms.
          if (counterR > 0 || counterW > 0 || (_inbytes.Length == 0 && _outbytes.Length == 0))
          {
            System.Threading.Thread.Sleep(500);
          }
          else
          {
            System.Threading.Thread.Sleep(_InLoopdelay);
          }
        }
        // Clearing _loop tells a waiting StopReader that the thread has ended.
        _loop = null;
        // Reset to Initial so port reads return a null reason until a new loop reads successfully.
        _status = NullReasons.Initial;
        LogMfc.Debug("loop Ended");
      }
    }

    #endregion PublicMethods

    #region IComPort-Member

    public ResultInfo Connect()
    {
      // Reconnects with the settings stored by the last Connect or set through ConnectInfo.
      return Connect(ConnectInfo);
    }

    /// <summary>
    /// Verbindung mit COM-Port herstellen
    /// </summary>
    /// <param name="netIdAndPort">Zu öffnender COM-Port</param>
    /// <returns></returns>
    public ResultInfo Connect(CommunicationInterface netIdAndPort)
    {
      ResultInfo _result = null;
      // The settings are stored and read before the try block, so an exception here goes to the
      // caller instead of into a ResultInfo.
      _CommunicationInterface = netIdAndPort;
      _ID = netIdAndPort.GetStringSetting(InterfaceSettingIndex.ID);
      // Int32.MinValue is the fallback when no port setting exists.
      _port = netIdAndPort.GetIntSetting(InterfaceSettingIndex.Port, Int32.MinValue);
      _detailname = netIdAndPort.DetailName;

      // The Exit in finally releases the interface lock even when opening the client throws.
      MonitorExt.Enter(_CommunicationInterface.LockObject);
      try
      {
        // An already connected client is kept, and the call returns OK without restarting
        // anything.
        if (_adsClient == null || !_adsClient.IsConnected)
        {
          LogMfc.Debug("Open COM-Port: " + _detailname + ":" + _ID + ":" + _port.ToString());

          _adsClient = BeckhoffAdsRouter.Connect(_detailname, _ID.ToString(), _port);
          _comPortFound = true;
          // Stored for later error messages in ReConnect, Disconnect and the port commands.
          _comPortName = _ID.ToString() + ":" + _port.ToString();

          // Starts the polling thread only after _adsClient has been assigned.
          StartReader();
        }

        _result = ResultInfo.OK;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Open COM-Port failed: " + _ID + ":" + ex.Message);
        _result = ResultInfo.Add(_result, new ResultInfo(ex,
          "0*Open COM-Port failed: " + _ID + ":" + ex.Message
        ));
        // On failure the LED is set to red, and Disconnect stops any running loop and closes the
        // client if it is connected.
        LED.SetState(LEDState.Red);
        Disconnect();
      }
      finally
      {
        MonitorExt.Exit(_CommunicationInterface.LockObject);
      }
      return _result;
    }

    // Statusinfo
    public bool IsConnected
    {
      get
      {
        return ((_adsClient != null) && _adsClient.IsConnected);
      }
    }

    /// <summary>
    /// Connection ggf neu hestellen
    /// </summary>
    /// <returns></returns>
    public ResultInfo ReConnect()
    {
      ResultInfo result = null;
      try
      {
        // Connect is only called again when the client is missing or not connected. Otherwise the
        // result is OK.
        if (!IsConnected)
        {
          LogMfc.Debug("Reconnect:" + _CommunicationInterface.DetailName);
          return Connect(ConnectInfo);
        }
        else
        {
          result = ResultInfo.OK;
        }
      }
      catch (Exception ex)
      {
        // This catches exceptions that Connect throws outside its own try, such as those from
        // reading the settings.
        result = ResultInfo.Add(result, new ResultInfo(ex, "1*Reconnect failed" + _comPortName));
      }
      return result;
    }



    /// <summary>
    /// Verbindung mit COM-Port schließen
    /// </summary>
    /// <returns></returns>
    public ResultInfo Disconnect()
    {
      ResultInfo _result = ResultInfo.OK;
      try
      {
        // The loop is stopped first, so the thread is no longer using the client when it is
        // closed.
        StopReader();
        // The client object is kept, so IsConnected turns false and a later Connect creates a new
        // one.
        if (_adsClient != null && _adsClient.IsConnected)
        {
          LogMfc.Debug("Close Connection:" + _adsClient.ClientAmsNetID);
          _adsClient.Disconnect();
        }
      }
      catch (Exception ex)
      {
        _result = ResultInfo.Add(_result, new ResultInfo(ex,
          "1*Close Connection failed" + _comPortName
        ));
      }
      return _result;
    }

    /// <summary>
    /// IDisposable-Schnittstelle
    /// </summary>
    public void Dispose()
    {
      try
      {
        // Same order as Disconnect: stop the thread, then dispose the client. Failures are only
        // logged.
        StopReader();
        if (_adsClient != null)
        {
          _adsClient.Dispose();
        }
      }
      catch (Exception ex)
      {
        LogMfc.Debug("CloseConnection failed" + _comPortName + ":" + ex.Message);
      }
    }
    #endregion

    #region IComPort

    /// <summary>
    /// Port und alle Module initialisieren
    /// </summary>
    /// <param name="schema"></param>
    /// <returns></returns>
    public ResultInfo Initialize(SchemaMfc schema)
    {
      string net = _CommunicationInterface.GetStringSetting(InterfaceSettingIndex.ID);
      // This value is only used in the log messages below.
      int port = _CommunicationInterface.GetIntSetting(InterfaceSettingIndex.Custom3, Int32.MinValue);
      ResultInfo result;
      try
      {
        // Failures from CreateIndexes are only logged. The buffers then keep their previous size,
        // which is empty on first use, and the loop idles.
        try
        {
          // Das Prozessabbild bilden...
          CreateIndexes(_CommunicationInterface);
        }
        catch (Exception ex)
        {
          LogMfc.Debug("CreateIndexes failed" + net + ":" + port.ToString() + ":" + ex.Message);
        }
        result = ResultInfo.OK;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Initialize failed" + net + ":" + port.ToString() + ":" + ex.Message);
        // Both paths report OK, so callers cannot see an initialization failure in the result.
        result = ResultInfo.OK;
      }
      return result;
    }

    /// <summary>
    /// Prozessindexe erstellen, geht bis X-Ebebe in Connection
    /// </summary>
    /// <param name="interf"></param>
    public void CreateIndexes(CommunicationInterface interf)
    {
      // Collects the modules of the schema whose connection ID matches this interface and skips
      // null entries. GenerateIndexes then lays out the process image from this list.
      List<Modules.AnyModulMfc> _modulelist = new List<Modules.AnyModulMfc>();

      foreach (Modules.AnyModulMfc _mod in interf.Schema.ModulesMfc.Values)
      {
        if (_mod != null && _mod.ConnectionObject.ID == interf.ID)
        {
          _modulelist.Add(_mod);
        }
      }

      // The index groups come from Custom1 and Custom2. A missing setting gives Int32.MinValue,
      // which the default unchecked cast turns into 2147483648.
      _indexManager.InputIndexGroup = (uint)interf.GetIntSetting(InterfaceSettingIndex.Custom1, Int32.MinValue);
      _indexManager.OutputIndexGroup = (uint)interf.GetIntSetting(InterfaceSettingIndex.Custom2, Int32.MinValue);
      // The BK-mode flag is stored before GenerateIndexes, so it is in effect when the indexes are
      // computed.
      _indexManager.IsBusKoppler = interf.GetBoolSetting(InterfaceSettingIndex.ReadOnlyInfo1);
      if (_indexManager.IsBusKoppler)
      {
        LogMfc.Debug("Verwende BK-Mode");
      }
      else
      {
        LogMfc.Debug("Verwende nicht BK-Mode");
      }

      _indexManager.GenerateIndexes(_modulelist);


      // New, zeroed buffers replace the old ones. Outputs therefore stay zero until ports write
      // into them, and the loop uses the new sizes on its next pass.
      _inbytes = new byte[_indexManager.IndexSizeInput];
      _outbytes = new byte[_indexManager.IndexSizeOutput];
    }


    /// <summary>
    /// Modul-Adresse ändern.
    /// 0 ist für die Inbetriebnahme des Ports vorgesehen!
    /// </summary>
    /// <param name="iOldAddress">alte Adresse</param>
    /// <param name="iNewAddress">neue Adresse</param>
    /// <returns></returns>
    public ResultInfo ChangeAddress(UInt64 iOldAddress, UInt64 iNewAddress)
    {
      // Accepts the request and reports OK without touching the device or the buffers.
      return ResultInfo.OK;
    }

    /// <summary>
    /// ressetten!
    /// </summary>
    /// <param name="iAddress">alte Adresse</param>
    /// <returns></returns>
    public ResultInfo ResetModul(UInt64 iAddress)
    {
      return ResultInfo.OK;
    }

    /// <summary>
    /// initialisieren
    /// </summary>
    /// <param name="modul"></param>
    /// <returns></returns>
    public ResultInfo InitializeModul(AnyModulMfc modul)
    {
      return ResultInfo.OK;
    }

    /// <summary>
    /// Modul wieder freigeben
    /// </summary>
    /// <param name="modul"></param>
    /// <returns></returns>
    public ResultInfo UnInitializeModul(AnyModulMfc modul)
    {
      return ResultInfo.OK;
    }

    /// <summary>
    /// Init-Vorgang
    /// </summary>
    /// <param name="oConnectInfo"></param>
    /// <returns></returns>
    public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
    {
      ResultInfo resultInfo = ResultInfo.OK;
      try
      {
        // With settings this behaves exactly like Connect. Without settings it returns a
        // CantConnect error that is marked as blocking.
        if (oConnectInfo != null)
        {
          resultInfo = Connect(oConnectInfo);
        }
        else
        {
          resultInfo = new ResultInfo(SystemMessageId.CantConnect, new string[] { "Kein ConnectInfo" }, true);
        }
      }
      catch (Exception ex)
      {
        resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex,
          "CanConnect adsClient.Connect failed. " + oConnectInfo.DetailName));
      }
      return resultInfo;
    }


    /// <summary>
    /// Direkten Modulabruf von Port. ohne Overhead --> Reset-Sucher
    /// </summary>
    /// <param name="timeout">gewünschter Timeout</param>
    /// <returns></returns>
    public ResultInfo GetModulType(int timeout, ulong iModulAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
    {
      ResultInfo _result = null;
      iFutusType = 0;
      strFirmware = string.Empty;
      strFullFirmware = string.Empty;
      try
      {
        // The type query comes first. The firmware query only runs when that result allows
        // continuing, and both results are merged.
        _result = DoInternalCommand(iModulAddress, timeout, out iFutusType);

        if (_result.CanContinue)
        {
          _result = ResultInfo.Add(_result, DoInternalCommand(iModulAddress, out strFirmware, out strFullFirmware, timeout));
        }
      }
      catch (Exception ex)
      {
        // Any exception is added to the result with the port name.
        _result = ResultInfo.Add(_result, new ResultInfo(ex,
          "8*GetModulType adsClient.Connect failed. " + _comPortName));
      }
      return _result;
    }

    /// <summary>
    /// OutOffProcessImage - ByteArray - Module Nummer, Type 
    /// </summary>
    /// <returns></returns>
    public string[] GetAllModules()
    {
      // Slots not reached stay null. Slots after a two-slot module type are set to the empty
      // string.
      string[] _lReturner = new string[256];
      int i;
      byte[] _byteTyp;
      try
      {
        Boolean _skipNext;
        // 512 bytes are exactly 256 two-byte entries, matching the size of the returned array.
        byte[] _readBytes = new byte[512];
        _adsClient.Read(0, 589824, _readBytes);
        MemoryStream _ms = new MemoryStream(_readBytes);
        using (BinaryReader _binReader = new BinaryReader(_ms))
        {
          _skipNext = false;
          for (i = 0; i < 256; i++)
          {
            _byteTyp = new byte[2];
            _binReader.Read(_byteTyp, 0, _byteTyp.Length);
            // A 0x0000 entry ends the list. Example: the bytes 01 88, then 00 00, give "Futus
            // Relay8" in slot 0, and slot 1 stays null.
            if ((_byteTyp[1] == 0) && (_byteTyp[0] == 0))
            {
              break;
            }
            string _type = GetModulTypeThink(_byteTyp);
            if (_skipNext)
            {
              _skipNext = false;
              _lReturner[i] = string.Empty;
            }
            else
            {
              // A type that occupies two entries makes the next entry blank instead of decoded, so
              // each module is listed once.
              _skipNext = isTwofolded(_type);
              _lReturner[i] = _type;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Exceptions are only logged, and the entries filled so far are returned.
        LogMfc.Debug("GetAllModules:" + ex.Message);
      }

      return _lReturner;
    }

    private bool isTwofolded(string strType)
    {
      // Names whose module takes two consecutive entries in the module list read by GetAllModules.
      if (strType == "Futus Uro" || strType == "Futus Bid" || strType == "Futus Relay8" || strType == "Futus Relay16" || strType == "Futus Ai2")
      {
        return true;
      }
      return false;
    }

    private String GetModulTypeThink(byte[] readBytes)
    {
      string _returner = String.Empty;
      // If bit 7 of the second byte is set, the low 7 bits of that byte are a channel count, and
      // bits of the first byte select the kind. Example: 02 84 has the analog bit set and count 4,
      // giving "Futus Analog4OUT".
      if (Bits.IsBitSet(readBytes[1], 7))
      {
        // Das ist ein Futus der alten Generation
        byte _outPutModules = Bits.SetBit(readBytes[1], 7, false);
        // Bit 0 of the first byte means digital relay outputs. Only counts 8 and 16 are named, and
        // any other count returns an empty string.
        if (Bits.IsBitSet(readBytes[0], 0))
        {
          //  Bit 8 out == digital
          if (_outPutModules == 8)
          {
            _returner = "Futus Relay8";
          }
          else if (_outPutModules == 16)
          {
            _returner = "Futus Relay16";
          }
        }
        else if (Bits.IsBitSet(readBytes[0], 1))
        {
          //  Bit 9 intern == analog
          if (_outPutModules == 2)
          {
            _returner = "Futus Analog2/4OUT";
          }
          else if (_outPutModules == 4)
          {
            _returner = "Futus Analog4OUT";
          }
          else if (_outPutModules == 8)
          {
            _returner = "Futus Analog8OUT";
          }
          else if (_outPutModules == 16)
          {
            _returner = "Futus Analog16OUT";
          }

        }
        else if (_outPutModules == 2)
        {
          _returner = "Futus Analog2/4IN";

        }
        else if (_outPutModules == 4)
        {
          _returner = "Futus Analog4IN";
        }
      }
      else
      {
        // In the other encoding both bytes form a type code in the machine's byte order, which is
        // low byte first on little-endian hosts.
        UInt16 _out = System.BitConverter.ToUInt16(readBytes, 0);
        switch (_out)
        {
          case 1501: // Modultyp: 1501: Imp+tUro
          case 1512: // Modultyp: 1512: UroTest
          case 2722: // Modultyp: 2722: Pt100_4_p3_Hw02
          case 2751: // Modultyp: 2751: UI4-0-20mA-sa
          case 2761: // Modultyp: 2761: UI4-0-10V-sa
          case 2791:
          case 3021: // Modultyp: 3021: Temp2xPt10002Wire-fp
          case 3022: // Modultyp: 3022: Temp2xNi10002Wire-fp
          case 3051: // Modultyp: 3051: Mix-3/4Wire_2Ch_Pt
          case 3052: // Modultyp: 3052: Mix-3/4Wire-2Ch_Ni
          case 3054:
          case 3061: // Modultyp: 3061: Mix-3/4Wire4Ch_PT1000
          case 3062: // Modultyp: 3062: Mix-3/4Wire4Ch_Ni1000
          case 3064:
          case 3201: // Modultyp: 3201: Phase-2ch
          case 3202: // Modultyp: 3202: Phase-2ch_Hw04
          case 3204: // Modultyp: 3204: Phase2ch_Hw04_AC-only
          case 3208:
          case 3311: // Modultyp: 3311: Bid_Ind_0_10V_2Ch
          case 3312: // Modultyp: 3312: Bid_Ind_2Ch 0-10V-externe Versorgung 9-36V
          case 3314:
          case 3454: // Modultyp: 3454: TempThermCoupleTypeK-fp
          case 3458:
          case 3464: // Modultyp: 3464: TempThermCoupleTypeN-P-fp
          case 3468:
          case 4001: // Modultyp: 4001: RelaisAusgang2TYP5A
          case 4002: // Modultyp: 4002: RelaisAusgang4TYP5A
          case 4004: // Modultyp: 4004: RelaisModul8TYP5A
          case 4021: // Modultyp: 4021: RelaisAusgang8TYP1A
          case 4022: // Modultyp: 4022: RelaisAusgang16TYP1A
          case 4404: // Modultyp: 4404: 0-10V4out
          case 4408:
          case 4424: // Modultyp: 4424: 0-20mA4out
          case 4428:
            // Listed codes return "Futus " followed by the code. Example: 4004 gives "Futus 4004".
            _returner = "Futus " + _out.ToString();
            break;
          case 2614: // Modultyp: 2614: PIC-2614
          case 2642: // Modultyp: 2642: PIC-2640 Ch02
          case 2652: // Modultyp: 2652: PIC-2640 Ch04
          case 4602: // Modultyp: 4602: Skellar
            _returner = "PIC " + _out.ToString();
            break;
          case 9000:
            // This code and unknown codes return an empty string and are only logged.
            LogMfc.Debug("Kein FUTUS" + _out.ToString() + " (reserviert)");
            break;

          default:
            // Zero is not logged. GetAllModules already stops at an all-zero entry before calling
            // this method.
            if (_out > 0)
            {
              LogMfc.Debug("Kein FUTUS" + _out.ToString() + " (unbekannt)");
            }
            break;
        }
      }

      return _returner;
    }

    public ResultInfo GetFirstModulType(int timeout, out ulong address, out int iFutusType, out String strFirmware, out string strFullFirmware)
    {
      address = 0;
      iFutusType = 0;
      strFirmware = string.Empty;
      strFullFirmware = string.Empty;
      ResultInfo _result = null;
      try
      {
        // The first query returns the address, which the firmware query then uses. The firmware
        // query only runs when the first result allows continuing.
        _result = DoInternalCommand(out address, out iFutusType, timeout);
        if (_result.CanContinue)
        {
          _result = ResultInfo.Add(_result, DoInternalCommand(address, out strFirmware, out strFullFirmware, timeout));
        }
      }
      catch (TimeoutException)
      {
        // A timeout becomes a ComPortTimeout message carrying the timeout value, not a generic
        // exception result.
        _result = ResultInfo.Add(_result, new ResultInfo(SystemMessageId.ComPortTimeout, new string[] { timeout.ToString() + ":", " Adress" }));
      }
      catch (Exception ex)
      {
        _result = ResultInfo.Add(_result, new ResultInfo(ex,
          "11*GetFirstModulType"));
      }

      return _result;
    }


    public ResultInfo SetPortConfig(BasicPortBaseMfc port)
    {
      return ResultInfo.OK;
    }

    public ResultInfo GetPortConfig(BasicPortBaseMfc port)
    {
      return ResultInfo.OK;
    }

    public ResultInfo SetPortMode(KombiPortBaseMfc port)
    {
      try
      {
        // Reports OK without changing anything.
        return ResultInfo.OK;
      }
      catch (Exception ex)
      {
        return new ResultInfo(ex, "12*SetPortMode ex:");
      }
    }


    public ResultInfo GetPortMode(KombiPortBaseMfc port)
    {
      try
      {
        return ResultInfo.OK;
      }
      catch (Exception ex)
      {
        return new ResultInfo(ex, "13*GetPortMode ex:");
      }
    }


    /// <summary>
    /// Porttrennung
    /// Interne Klasse B
    /// Port-Status anhand des Member in der Porttabelle senden an Modul
    /// </summary>
    /// <param name="port">Port mit Adresse der auszulesenden Portstati</param>
    public ResultInfo SetPortValue(BasicPortBaseMfc port)
    {
      // Uses the port's current connector as the scaling range.
      return SetPortValue(port, port.Current);
    }

    /// <summary>
    /// Port setzen und von diesem überschreiben lassen
    /// </summary>
    /// <param name="port"></param>
    /// <param name="connector"></param>
    /// <returns></returns>
    public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
    {
      try
      {
        // A port without a module gets a blocking ComPortMissing result before any buffer is
        // touched.
        if (port.Modul == null)
        {
          return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Modul fehlt" }, true);
        }
        ResultInfo _result = ResultInfo.OK;

        //Besonderheiten für FUTUS-Module:
        //ReadBeforeWrite: Bits werden gelesen, anhand Port-Status-String gesetzt
        //               und wieder geschrieben, analog wird gelesen und geschrieben.

        //zuerst aktuellen Status lesen
        if (port.ReadBeforeWrite)
        {
          // The read refreshes the port's stored values. A failed read is reported through MsgMfc,
          // but the write still goes ahead.
          _result = GetPortValue(port); //das setzt auch den Status der Ports im Speicher, wenn Lesen möglich ist
          if (!_result.CanContinue)
          {
            MsgMfc.SendResult(port, _result);
          }
        }

        // A port without a value is driven to its minimum, i.e. off or the bottom of its range.
        DoubleN _useValue = port.Current.Value;
        if (!_useValue.HasValue)
        {
          _useValue = port.Current.Min;
        }

        //von Aktuellem Ist-Wert, Zielwert aus Port-Eigenschaft holen
        //Wenn in Port die IsChanged == true, dann eigentliche Änderung veranlassen

        if (_useValue == port.Current.PinValue)
        {
          return ResultInfo.OK;
        }
        else
        {
          if (port.Modul.Options.HasFlag(ModulSettings.IsDigital) && port.Modul.Options.HasFlag(ModulSettings.UseOutputProcessImage))
          {
            // Only the exact minimum switches a digital output off. Example: with Min 0, any other
            // value such as 30 switches it on.
            if (_useValue == port.Current.Min)
            {
              _result = DoInternalCommand(port, false);
            }
            else
            {
              //  In diesem Fall ON:
              _result = DoInternalCommand(port, true);
            }
          }
          else if (port.Modul.Options.HasFlag(ModulSettings.IsPhase) && port.Modul.Options.HasFlag(ModulSettings.UseOutputProcessImage))
          {
            // Scales the value from the connector range onto 0..32767. Example: on a 0..100
            // connector, 50 gives about 16383, and the short cast drops the fraction.
            double _cvt = 32767 / (connector.Max - connector.Min);
            short _shortvalue = (short)((_useValue.Value - connector.Min) * _cvt);
            _result = DoInternalCommand(port, _shortvalue);
          }
          else if (port.Modul.Options.HasFlag(ModulSettings.IsAnalog) && port.Modul.Options.HasFlag(ModulSettings.UseOutputProcessImage))
          {
            double _cvt = 32767 / (connector.Max - connector.Min);
            short _shortvalue = (short)((_useValue.Value - connector.Min) * _cvt);
            _result = DoInternalCommand(port, _shortvalue);
          }
          else
          {
            // Modules that are neither digital, phase nor analog outputs in the output image are
            // rejected with InvalidPortType.
            return new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
          }
        }
        // PinValue is updated only after the buffer was changed successfully, so a failed write is
        // tried again on the next call.
        if (_result.CanContinue)
        {
          //Port: Das Senden an Modul ist in der Weißt - Implementierung erfolgt...
          port.Current.PinValue = _useValue;
        }
        if (port.Trace)
        {
          port.SendCurrentPortValueMessage(_useValue.ToString());
        }
        return _result;
      }
      catch (Exception ex)
      {
        return new ResultInfo(ex, "14*SetPortValue ex:");
      }
    }

    /// <summary>
    /// /// Porttrennung
    /// Interne Klasse B
    /// Port-Status anhand des Member in der Porttabelle holen von Modul
    /// Setzt die Werte im Connector, da aber eh nur bool/intern pin contral lesbar, auch auf pin
    /// ach pin sollte erhalten werden...
    /// </summary>
    /// <param name="port">Port mit Adresse der auszulesenden Portstati</param>
    /// <returns></returns>
    public ResultInfo GetPortValue(BasicPortBaseMfc port)
    {
      // Uses the port's current connector as the scaling range.
      return GetPortValue(port, port.Current);
    }

    /// <summary>
    /// GetPortValue
    /// </summary>
    /// <param name="port"></param>
    /// <param name="connector"></param>
    /// <returns></returns>
    public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
    {
      if (port.Modul == null)
      {
        return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Modul fehlt" }, true);
      }
      DoubleN _value;
      ResultInfo _result = ResultInfo.OK;
      try
      {
        // Each branch needs both the module kind and the input-image flag. Modules without a
        // matching pair fall to InvalidPortType.
        if (port.Modul.Options.HasFlag(ModulSettings.IsRTD) && port.Modul.Options.HasFlag(ModulSettings.UseInputProcessImage))
        {
          switch (port.ConfigType) // was ptype
          {
            case (byte)TemperaturePortType.Pt100_4: // pt100
            case (byte)TemperaturePortType.Pt1000_3:
            case (byte)TemperaturePortType.Pt1000_4:
            case (byte)TemperaturePortType.Ni1000_3:
              // RTD values are signed 16-bit. Module type 3208 is scaled by 1/100 and all others
              // by 1/10. Example: a raw 215 gives 21.5.
              _value = DoInternalCommand(port,
                PortConnectorValueTypes.Integer, 2);
              if (_value.HasValue)
              {
                if (port.Modul.ModulType == 3208)
                {
                  _value /= 100;
                }
                else
                {
                  _value /= 10;
                }
                // A scaled reading of 150 or more is treated as a missing sensor instead of a
                // temperature.
                if (_value.Value >= 150)
                {
                  _value = NullReasons.NoInputSensor;
                }
              }
              if (port.PortType == PortTypes.Temperature)
              {
                // The calibration offset of the matching port class is added in SetPortValues.
                // Other port types get no stored value in this case.
                _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (port as TemperaturePortMfc).Kalibri.Value);
              }
              else if (port.PortType == PortTypes.TemperatureCustom)
              {
                _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (port as TemperaturePortCustomMfc).Kalibri.Value);
              }
              else if (port.PortType == PortTypes.Mixing)
              {
                _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (port as MixingPortMfc).Kalibri.Value);
              }
              break;
            case (byte)TemperaturePortType.None: //aus
              // The InvalidPortType result is only raised when the connector changes into
              // ConfigError, so repeated polls do not report it again.
              if (port.Current.NullReason != NullReasons.ConfigError)
              {
                _result = new ResultInfo(SystemMessageId.InvalidPortType, TemperaturePortType.None.ToString());
              }
              port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
              break;
            default:
              if (port.Current.NullReason != NullReasons.ConfigError)
              {
                _result = new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString());
              }
              port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
              break;
          }
        }
        else if (port.Modul.Options.HasFlag(ModulSettings.IsDigital) && port.Modul.Options.HasFlag(ModulSettings.UseInputProcessImage))
        {
          _value = DoInternalCommand(port,
              PortConnectorValueTypes.Boolean, 1);
          // ReadValue returns 100 for a set bit and 0 for a clear one, and these become the
          // connector's Max and Min.
          if (_value == 100)
          {
            port.Current.SetValueFromPin(port.Current.Max, port.ReadBeforeWrite);
          }
          else if (_value == 0)
          {
            port.Current.SetValueFromPin(port.Current.Min, port.ReadBeforeWrite);
          }
          else
          {
            // Any other result, for example a status code, marks the value OutOfRange. The message
            // is only added on the change into that state.
            if (port.Current.NullReason != NullReasons.OutOfRange)
            {
              _result = ResultInfo.Add(_result, new ResultInfo(SystemMessageId.ValueOutOfRange,
                new string[] { _value.ToString(), port.GetModulInfo() }, true));
            }
            port.Current.SetValueFromPin(NullReasons.OutOfRange, port.ReadBeforeWrite);
          }
        }
        else if (port.Modul.Options.HasFlag(ModulSettings.IsAnalog) && port.Modul.Options.HasFlag(ModulSettings.UseInputProcessImage))
        {
          switch (port.ConfigType)
          {
            // eine Pseueo-Art um zu unterscheiden, welchen Port man gelesen hat> nur Strom zwischen 0 und 20mA wird skaliert
            case (byte)AnalogPortType.Ai0_20mA_4Channels:
              _value = DoInternalCommand(port,
                PortConnectorValueTypes.Integer, 2);
              if (_value.HasValue)
              {
                // This reverses the output scaling: raw / (32767 / range) + Min. Example: a raw
                // 16383 on a 0..100 connector gives about 50.
                double _cvt = 32767 / (connector.Max - connector.Min);
                _value = _value / _cvt + connector.Min;
              }
              // Analog and impulse values are stored without calibration, and a null DummyClass
              // stands for no offset.
              _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (DummyClass)null);
              break;
            //  Futus Analog4OUT nur 2 bytes, beachte Offset der Nullstellenverschiebung
            case (byte)AnalogPortType.Out0_20mA:
              _value = DoInternalCommand(port,
                PortConnectorValueTypes.Integer, 2);
              if (_value.HasValue)
              {
                double _cvt = 32767 / (connector.Max - connector.Min);
                _value = _value / _cvt + connector.Min;
              }
              _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (DummyClass)null);
              break;
            case (byte)AnalogPortType.None: //aus
              if (port.Current.NullReason != NullReasons.ConfigError)
              {
                _result = new ResultInfo(SystemMessageId.InvalidPortType, AnalogPortType.None.ToString());
              }
              port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
              break;
            default:
              if (port.Current.NullReason != NullReasons.ConfigError)
              {
                _result = new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString());
              }
              port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
              break;
          }
        }
        else if (port.Modul.Options.HasFlag(ModulSettings.IsImpuls) && port.Modul.Options.HasFlag(ModulSettings.UseInputProcessImage))
        {
          // Module type 1501 supplies a 4-byte counter. All other impulse modules supply 2 bytes.
          if (port.Modul.ModulType == 1501)
          {
            _value = DoInternalCommand(port,
              PortConnectorValueTypes.Integer, 4);
          }
          else
          {
            _value = DoInternalCommand(port,
              PortConnectorValueTypes.Integer, 2);
          }
          _result = SetPortValues(port.Current, _value, _result, port.ReadBeforeWrite, (DummyClass)null);
        }
        else if (port.Modul.Options.HasFlag(ModulSettings.IsDigital) && port.Modul.Options.HasFlag(ModulSettings.UseOutputProcessImage))
        {
          // Ausgänge werden nicht aus dem Ausgangsprozessabbild gelesen
        }
        else
        {
          _result = new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
        }
      }
      catch (Exception ex)
      {
        _result = ResultInfo.Add(_result, new ResultInfo(ex, "15*GetPortValue ex"));
        LogMfc.Debug(ex.Message);
      }
      // The trace shows the stored connector value, which may be a null reason instead of a
      // number.
      if (port.Trace)
      {
        port.SendCurrentPortValueMessage(port.Current.Value.ToString());
      }
      return _result;
    }


    private ResultInfo SetPortValues(PortConnector connector, DoubleN value, ResultInfo resulter, bool readbefore, DoubleN addvalue)
    {
      // A stopping result from earlier steps overrides the reading and marks CommunicationError.
      if (resulter.MustStop)
      {
        connector.SetValueFromPin(NullReasons.CommunicationError, readbefore);
        return resulter;
      }

      // A value without HasValue is stored as it is, so a null reason from ReadValue reaches the
      // connector unchanged.
      if (!value.HasValue)
      {
        connector.SetValueFromPin(value, readbefore);
        return resulter;
      }

      // These two readings mean that no sensor is present, and -273 means that no input result
      // exists. The error message is only added when the connector enters that state.
      if (value == -272 || value == 8500)
      {
        if (connector.NullReason != NullReasons.NoInputSensor)
        {
          resulter = ResultInfo.Add(resulter, new ResultInfo(SystemMessageId.SensorNotConnected, true));
        }
        connector.SetValueFromPin(NullReasons.NoInputSensor, readbefore);
      }
      else if (value == -273)
      {
        if (connector.NullReason != NullReasons.NoInputResult)
        {
          resulter = ResultInfo.Add(resulter, new ResultInfo(SystemMessageId.InputNotConnected, true));
        }
        connector.SetValueFromPin(NullReasons.NoInputResult, readbefore);
      }
      else
      {
        TemperaturePortCustomMfc p = connector.Port as TemperaturePortCustomMfc;
        if (p != null && value.HasValue)
        {
          // Custom temperature ports convert through their scale list, which needs at least two
          // points. A shorter list gives ModulSpecialProblem.
          if (p.ScaleList.Count > 1)
          {
            var val = p.ScaleList.ConvertLine((double)value.Value, connector.Port.Current.DecimalPlaces);
            if (connector.Port.Trace)
            {
              MsgMfc.SendTraceMessage(this, "Input Connector (custom):" + val.Value.ToString() + ":" + value.ToString() + ":");
            }
            value = val;
          }
          else
          {
            value = NullReasons.ModulSpecialProblem;
          }
        }

        // The calibration offset is added after scaling and before the range check. Example: 21.5
        // with an offset of -0.5 is stored as 21.0.
        if (addvalue != (DummyClass)null && addvalue.HasValue)
        {
          value += addvalue.Value;
        }
        // Values outside the connector's Min..Max are stored as OutOfRange, and a ValueOutOfRange
        // message is added to the result.
        if (value < connector.Min || value > connector.Max)
        {
          connector.SetValueFromPin(NullReasons.OutOfRange, readbefore);
          resulter = ResultInfo.Add(resulter, new ResultInfo(SystemMessageId.ValueOutOfRange,
            new string[] { value.ToString(), connector.Port.GetModulInfo() }, true));
        }
        else
        {
          connector.SetValueFromPin(value, readbefore);
        }
      }
      return resulter;
    }

    private ResultInfo SetPortValues(PortConnector connector, double value, ResultInfo resulter, bool readbefore)
    {
      if (resulter.MustStop)
      {
        connector.SetValueFromPin(NullReasons.CommunicationError, readbefore);
        return resulter;
      }

      // In this overload -1 means that no output result exists. Everything else is range-checked
      // like the DoubleN overload.
      if (value == -1)
      {
        if (connector.NullReason != NullReasons.NoOutputResult)
        {
          resulter = ResultInfo.Add(resulter, new ResultInfo(SystemMessageId.OutputNotConnected, true));
        }
        connector.SetValueFromPin(NullReasons.NoOutputResult, readbefore);
      }
      else if (value < connector.Min || value > connector.Max)
      {
        connector.SetValueFromPin(NullReasons.OutOfRange, readbefore);
        resulter = ResultInfo.Add(resulter, new ResultInfo(SystemMessageId.ValueOutOfRange,
          new string[] { value.ToString(), connector.Port.GetModulInfo() }, true));
      }
      else
      {
        connector.SetValueFromPin(value, readbefore);
      }
      return resulter;
    }


    private DoubleN DoInternalCommand(BasicPortBaseMfc port, PortConnectorValueTypes type, int bytelen)
    {
      // Reads use the index lookup with true, writes use it with false.
      PortIndex _index = _indexManager.GetIndex(port, true);
      if (port.Trace || _trace)
      {
        LogMfc.Debug("Read at Index " + _index.IndexGroup.ToString() + ":" + _index.IndexOffset.ToString() + "," + type.ToString());
      }
      // Decodes from the buffer at the port's byte offset. The bit position comes from the port's
      // module address.
      DoubleN _readValue = ReadValue(_index.IndexGroup, _index.IndexOffset, type, port.MAddress, bytelen);
      if (port.Trace || _trace)
      {
        LogMfc.Debug("Read " + _readValue.ToString());
      }
      return _readValue;
    }

    public DoubleN ReadValue(UInt32 indexGroup, int indexOffset, PortConnectorValueTypes valueType, ushort madress, int dataLen)
    {
      try
      {
        // Until the loop has read successfully, the shared status is returned as the value, so
        // callers get a null reason instead of stale or zero bytes.
        if (_status != NullReasons.HasValue)
        {
          return (DoubleN)_status;
        }

        if (valueType == PortConnectorValueTypes.Boolean)
        {
          Boolean _value;
          // Addresses 1..8 select bits 0..7 of the byte at indexOffset, and 9..16 select bits 0..7
          // of the next byte. Example: address 11 reads bit 2 of byte indexOffset+1.
          if (madress > 8)
          {
            _value = Bits.GetBool(_inbytes[indexOffset + 1], madress - 9);
          }
          else
          {
            _value = Bits.GetBool(_inbytes[indexOffset], madress - 1);
          }

          if (_value)
          {
            return 100;
          }
          else
          {
            return 0;
          }
        }



        // Four bytes are read as Int32 and anything else as Int16, both in the machine's byte
        // order.
        if (dataLen == 4)
        {
          return System.BitConverter.ToInt32(_inbytes, indexOffset);
        }
        else
        {
          return System.BitConverter.ToInt16(_inbytes, indexOffset);
        }
      }
      catch (Exception ex)
      {
        LogMfc.Debug("ReadValue " + ex.Message + ":" + ex.Data?.ToString() + ":" + ex.Source + ":" + ex.StackTrace);
      }
      return NullReasons.CommunicationError;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="port"></param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(BasicPortBaseMfc port, bool value)
    {
      PortIndex _index = _indexManager.GetIndex(port, false);
      // A port without an output index is rejected with ComPortCommandError before the buffer is
      // touched.
      if (_index == null)
      {
        LogMfc.Debug("Can't find Index for " + port.Name + ":" + port.MAddress.ToString());
        return new ResultInfo(SystemMessageId.ComPortCommandError);
      }
      if (port.Trace || _trace)
      {
        LogMfc.Debug("Write at Index " + _index.IndexGroup.ToString() + ":" + _index.IndexOffset.ToString() + ":" + _index.PinOffset.ToString());
      }
      ResultInfo _result = WriteValue(_index.IndexGroup, _index.IndexOffset, _index.PinOffset, value, port);
      // Setting the stamp to now makes the loop send the buffer on its next pass instead of
      // waiting out the 800 ms interval.
      _TimeStampOfLastRW = DateTime.UtcNow.Ticks;
      return _result;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="port"></param>
    /// <returns></returns>
    private ResultInfo DoInternalCommand(BasicPortBaseMfc port, short value)
    {
      PortIndex _index = _indexManager.GetIndex(port, false);
      if (_index == null)
      {
        LogMfc.Debug("Can't find Index for " + port.Name + ":" + port.MAddress.ToString());
        return new ResultInfo(SystemMessageId.ComPortCommandError);
      }
      if (port.Trace || _trace)
      {
        LogMfc.Debug("Write at Index " + _index.IndexGroup.ToString() + ":" + _index.IndexOffset.ToString());
      }
      // Writes the two bytes of the value at the port's offset, in the machine's byte order. The
      // loop sends them later.
      System.BitConverter.GetBytes(value).CopyTo(_outbytes, _index.IndexOffset);
      _TimeStampOfLastRW = DateTime.UtcNow.Ticks;
      return ResultInfo.OK;
    }

    public ResultInfo WriteValue(UInt32 indexGroup, int indexOffset, int pinOffset, bool value, BasicPortBaseMfc port)
    {
      // Rebuilds the whole output byte from scratch. Pins 1..8 map to bits 0..7 of byte
      // indexOffset, and pins 9..16 map to bits 0..7 of byte indexOffset+1.
      ResultInfo _result = ResultInfo.OK;
      try
      {
        byte _bitHolder = 0;
        // Für den Fall, dass sich mehrere Boolesche Ausgangsports ein Byte teilen, sichern wir 
        // vorher die anderen Ausgänge im Zwischenbyte, weil im Controller beim WRITE das ganze Byte mit einem Wert
        // überschrieben wird und man also alle Ports des Bytes gleichzeitig setzen muss.
        if (pinOffset > 8)
        {
          foreach (BasicPortBaseMfc _p in port.Modul.PortListMfc.Values)
          {
            if (_p != null && _p != port)
            {
              PortIndex _idx = _indexManager.GetIndex(_p, false);
              if (_idx.PinOffset > 8)
              {
                // Every other port of the module with a pin in the same half contributes a set bit
                // when its current value is above zero.
                _bitHolder = Bits.SetBit(_bitHolder, _idx.PinOffset - 9, _p.Current.Value.HasValueGT0);
              }
            }
          }
          _outbytes[indexOffset + 1] = Bits.SetBit(_bitHolder, pinOffset - 9, value);
        }
        else
        {
          foreach (BasicPortBaseMfc _p in port.Modul.PortListMfc.Values)
          {
            if (_p != null && _p != port)
            {
              PortIndex _idx = _indexManager.GetIndex(_p, false);
              if (_idx.PinOffset < 9)
              {
                _bitHolder = Bits.SetBit(_bitHolder, _idx.PinOffset - 1, _p.Current.Value.HasValueGT0);
              }
            }
          }
          // Example: pin 3 switched on, with other ports at pin 1 (value 100) and pin 2 (value 0),
          // gives bits 0 and 2 set, so the byte is 5.
          _outbytes[indexOffset] = Bits.SetBit(_bitHolder, pinOffset - 1, value);
        }

        if (port.Trace)
        {
          LogMfc.Debug(" Set Byte to " + _outbytes[indexOffset].ToString());
        }
        return _result;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("WriteBoolToByte" + ex.Message + ":" + ex.Data?.ToString() + ":" + ex.Source + ":" + ex.StackTrace);
        // A failed index lookup or an offset error ends here and is reported as
        // ComPortCommandError.
        _result = new ResultInfo(SystemMessageId.ComPortCommandError);
      }
      return _result;
    }

    #endregion

  }




}
