using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication
{
  /// <summary>
  /// *** Lorralor Middleware Framework Globals-Class***
  /// Globale Fehlerzustände und Variablen stellt diese Klasse zur Verfügung.
  /// Die Variablen beziehen sich auf den Zeitpunkt TCP/IP-Verbindungsaufbau und werden danach nicht
  /// mehr überprüft. Objekte die diese Variablen übernehmen teilen dann im Fehlerfall diesen 
  /// mit.
  /// </summary>
  public static class GlobalsMfc
  {
    /// <summary>
    /// Baud rate of an M-Bus line without a configured rate.
    /// </summary>
    public const int MBUS_BASE_BAUDRATE = 2400;

    /// <summary>
    /// Interrupts are supported on controller communication interfaces.
    /// </summary>
    private static bool boolControllerHasInterruptSupport;
    /// <summary>
    /// Interrupts are supported on controller communication interfaces.
    /// </summary>
    public static bool ControllerHasInterruptSupport { get { return boolControllerHasInterruptSupport; } private set { boolControllerHasInterruptSupport = value; } }

    /// <summary>
    /// This applies for all TLS communications executed within the software i.e. with IoT Core servers
    /// </summary>
    public static bool ControllerHasTLSSupport
    {
      get
      {
        // The first check runs without the lock, so once a result is cached later reads never
        // lock.
        if (boolControllerHasTLSSupport == null)
        {
          MonitorExt.Enter(TLSSupportLockObject);
          try
          {
            // Checked again under the lock because another thread may have finished the check
            // while this one waited. Returning inside try still runs the finally and releases the
            // lock.
            if (boolControllerHasTLSSupport != null) return boolControllerHasTLSSupport.Value;
            CheckControllerHasTLSSupport();
          }
          finally
          {
            MonitorExt.Exit(TLSSupportLockObject);
          }
        }

        // CheckControllerHasTLSSupport assigns a value on every path that returns normally, so
        // Value is set here.
        return boolControllerHasTLSSupport.Value;
      }
    }

    /// <summary>
    /// Enforce rechecking the availability of TLS on the controller
    /// </summary>
    public static void RecheckTLSCommunication()
    {
      // Takes the same lock as the getter, so a recheck never overlaps a first-time check. The new
      // result replaces the cached one.
      MonitorExt.Enter(TLSSupportLockObject);
      try
      {
        CheckControllerHasTLSSupport();
      }
      finally
      {
        MonitorExt.Exit(TLSSupportLockObject);
      }
    }

    private static readonly TraceLockObject TLSSupportLockObject = new TraceLockObject("TLSSupportLockObject");
    private static bool? boolControllerHasTLSSupport = null;

    /// <summary>
    /// Prüft die verfügbarkeit von TLS im Controller bei dem der Evaluierungstest in Symon ausgeführt wird
    /// </summary>
    private static void CheckControllerHasTLSSupport()
    {
      string osVersion;
      // The OS version comes through reflection from the type and method named in OsVersionHelper.
      // If either is missing, a text starting with "OSVersionInfo" is used instead.
      Type osVersionInfoType = Type.GetType(OsVersionHelper.OsVersionInfoType);
      if (osVersionInfoType == null)
      {
        osVersion = "OSVersionInfo-Type not found";
      }
      else
      {
        var osVersionInfoMethod = osVersionInfoType.GetMethod(OsVersionHelper.OsVersionInfoMethod, BindingFlags.Static | BindingFlags.NonPublic);
        if (osVersionInfoMethod == null)
        {
          osVersion = "OSVersionInfo-Method not found";
        }
        else
        {
          osVersion = osVersionInfoMethod.Invoke(null, null) as string;
        }
      }
      // The part before the first dot is the major version. For example "5.1" stops here with false and "6.1"
      // or "10.0" goes on to the live test. The fallback texts begin with 'O', which sorts above '6', so
      // they also go on to the live test.
      if (int.TryParse(osVersion.Split('.')[0], out int major) ? major < 6 : osVersion[0] < '6') // only check for major OS version indication
      {
        LogMfc.Debug("ControllerHasTLSSupport: false - OSVersionInfo: " + osVersion);
        boolControllerHasTLSSupport = false;
        return;
      }

      LogMfc.Debug("May have TLS support - OSVersionInfo: " + osVersion);
      // The live test connects by TCP to port 443 and performs a TLS client handshake. This blocks
      // the caller, and any other thread waiting on the lock, for the connect and handshake time.
      using (TcpClient client = new TcpClient())
      {
        try
        {
          client.Connect(SYMON_SERVER_HOSTNAME, 443);
          // With false, disposing the SslStream also closes the underlying network stream.
          using (SslStream stream = new SslStream(client.GetStream(), false))
          {
            stream.AuthenticateAsClient(SYMON_SERVER_HOSTNAME);
            LogMfc.Debug("ControllerHasTLSSupport: true");
            boolControllerHasTLSSupport = true;
          }
        }
        catch (Exception tlsException)
        {
          // Any failure is cached as false, including DNS, connect and certificate errors. Only
          // RecheckTLSCommunication changes the cached value after that.
          boolControllerHasTLSSupport = false;
          LogMfc.Debug(LogMfc.GetExceptionInfo("ControllerHasTLSSupport", tlsException));
        }
      }
    }

    public static string SYMON_SERVER_HOSTNAME = "monitor.vendor.example";

    /// <summary>
    /// Prüft die Verfügbarkeit von IPV6 auf dem Controller bei dem dieses Programm läuft
    /// </summary>
    /// <param name="hostName">Die Zieladresse zu dem geprüft wird ob man eine IPV6 Verbindung aufbauen kann</param>
    /// <returns>Ob IPV6 verfügbar ist</returns>
    public static bool CanUseIPV6(string hostName)
    {
      // Returns true when at least one resolved address is IPv6 and a local IPv6 socket can be
      // created. A resolution failure is logged and returns false.
      var canUse = false;
      try
      {
        foreach (var ipAddress in System.Net.Dns.GetHostAddresses(hostName))
        {
          if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
          {
            try
            {
              // The socket is only created and then disposed. No data is sent and hostName is not
              // contacted, so this shows only that the local stack accepts IPv6 sockets. The loop
              // keeps going after a success.
              using (var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)) // TCP! UDP for testing only
              {
                LogMfc.Debug("CanUseIPV6(" + hostName + "): true");
                canUse = true;
              }
            }
            catch (Exception exception)
            {
              LogMfc.Debug("CanUseIPV6(" + hostName + "): false -- " + exception.Message);
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMfc.Debug("HostName \"" + hostName + "\" could not be resolved to an IP-Address -- " + ex.Message);
      }

      return canUse;
    }


    /// <summary>
    /// Message-Schema Klasse für die Verbindung zu Symon
    /// </summary>
    public static SchemaMfc Schema { get; set; }

    /// <summary>
    /// Wenn gesetzt wird die Konfigurationsdatei der Anwendung nicht gelöscht
    /// </summary>
    public static bool KeepConfig { get; set; }

    /// <summary>
    /// Enthält den MessageConnector
    /// </summary>
    public static MessageConnector MessageConnector = new MessageConnector();

    /// <summary>
    /// Das Objekt welches Threadübergreifend lockt
    /// </summary>
    public static TraceLockObject LockObject = new TraceLockObject("LockObject");
    #region Informationen über den Controller bei dem das Programm läuft

    /// <summary>
    /// Informationen über den Controller bei dem das Programm läuft
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static LANRERO.Infrastructure.Controller RunningController { get; private set; }

    /// <summary>
    /// Informationen über den Controller bei dem das Programm läuft
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static string ControllerVersion { get; private set; }

    /// <summary>
    /// Informationen über den Controller bei dem das Programm läuft
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static string ControllerName { get; private set; }

    /// <summary>
    /// Das Netzwerkinterfaces weches für Kommunikation genutzt werden soll
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static string NetworkInterfaceName { get; private set; }

    /// <summary>
    /// Läuft der Mono-Server unter Windows
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static bool WindowsController { get; private set; }

    /// <summary>
    /// Unterstützt die Hardware eine Realtimeclock
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static bool HasMOD_RTC { get; private set; }

    /// <summary>
    /// Unterstützt die Hardware das Setzen der Zeit durch das Middleware-Framework
    /// (wenn noch nicht belegt in der Bedingung unten)
    /// </summary>
    public static bool CanSetTime { get; private set; }

    /// <summary>
    /// The controller provides a connection to an ARP PLC
    /// </summary>
    public static bool ConnectToArpPlc { get; private set; }

    /// <summary>
    /// Is this a Phoenix controller?
    /// </summary>
    public static bool PhoenixController { get; private set; }

    /// <summary>
    /// Is this an Olimex A20 controller?
    /// </summary>
    public static bool OlimexA20Controller { get; private set; }

    /// <summary>
    /// Is this a OBLERIO controller?
    /// </summary>
    public static bool OblerioController { get; private set; }
    #endregion

    /// <summary>
    /// Setzt die benötigten globalen Variablen
    /// </summary>
    /// <param name="controllerName">Gerätename des Controllers</param>
    /// <param name="version">Mono Version des Controllers</param>
    public static void SetController(string controllerName, string version)
    {
      // Every flag below is recomputed from RunningController, so calling this again overwrites
      // all of them. Until the first call they keep their default false or null.
      ControllerName = controllerName;

      RunningController = LANRERO.Infrastructure.Common.GetController(controllerName);
      ControllerVersion = controllerName + " - " + version;

      ControllerHasInterruptSupport = RunningController == LANRERO.Infrastructure.Controller.OlimexA13150Lobi;

      // Only these two models get eth0. Every other model, including the Windows ones, gets wlan0.
      if (RunningController == LANRERO.Infrastructure.Controller.OblerioController750830 || RunningController == LANRERO.Infrastructure.Controller.Raspberry)
      {
        NetworkInterfaceName = "eth0";
      }
      else
      {
        NetworkInterfaceName = "wlan0";
      }

      // Both RTC models are also in OlimexA20Controller, but neither is in CanSetTime.
      HasMOD_RTC = RunningController == LANRERO.Infrastructure.Controller.OlimexA20Quad ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20WlanP1;

      WindowsController = RunningController == LANRERO.Infrastructure.Controller.WindowsController ||
        RunningController == LANRERO.Infrastructure.Controller.Win32 ||
        RunningController == LANRERO.Infrastructure.Controller.Notebook ||
        RunningController == LANRERO.Infrastructure.Controller.MyIndustryPC;

      OlimexA20Controller = RunningController == LANRERO.Infrastructure.Controller.OlimexA20_Espresso ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20WlanP1 ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20Quad ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20_HDMI;

      CanSetTime = RunningController == LANRERO.Infrastructure.Controller.AaeonDr120 ||
        RunningController == LANRERO.Infrastructure.Controller.Atlas ||
        RunningController == LANRERO.Infrastructure.Controller.Beslan ||
        RunningController == LANRERO.Infrastructure.Controller.INTAelectronicsEbox ||
        RunningController == LANRERO.Infrastructure.Controller.MadesTablet ||
        RunningController == LANRERO.Infrastructure.Controller.Fastwel ||
        RunningController == LANRERO.Infrastructure.Controller.Enersens ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA13150 ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA13150Lobi ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20_Espresso ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA20_HDMI ||
        RunningController == LANRERO.Infrastructure.Controller.OlimexA17080 ||
        RunningController == LANRERO.Infrastructure.Controller.IndraLogicXA21 ||
        RunningController == LANRERO.Infrastructure.Controller.IndraLogicXA35;

      // Both ARP PLC models are also counted as PhoenixController.
      ConnectToArpPlc = RunningController == LANRERO.Infrastructure.Controller.AasyControllerMx || RunningController == LANRERO.Infrastructure.Controller.AasyControllerXii;

      PhoenixController = RunningController == LANRERO.Infrastructure.Controller.AasyControllerMx ||
        RunningController == LANRERO.Infrastructure.Controller.AasyControllerXii ||
        RunningController == LANRERO.Infrastructure.Controller.AasyControllerXVii ||
        RunningController == LANRERO.Infrastructure.Controller.AtlasDeltaV;

      OblerioController = RunningController == LANRERO.Infrastructure.Controller.OblerioController750 ||
                       RunningController == LANRERO.Infrastructure.Controller.OblerioController750830;
    }

    /// <summary>
    /// Manual sync-close of SerialPort. Can either close or close and dispose a SerialPort.
    /// </summary>
    /// <param name="_serialPort">a SerialPort</param>
    /// <param name="dispose">Optional. False by default.</param>
    public static void SafeClose(this SerialPort _serialPort, bool dispose = false)
    {
      // The name is read first so both log messages can still name the port. A null port throws
      // here, outside both try blocks.
      var portName = _serialPort.PortName;

      try
      {
        // Close and Dispose sit in separate try blocks, so a failed Close still lets Dispose run.
        // Errors are logged and never rethrown.
        if (_serialPort.IsOpen)
        {
          _serialPort.Close();
          Thread.Sleep(5); // close port with timeout 5ms
        }
      }
      catch (Exception ex)
      {
        LogMfc.DebugExc("SerialPort could not be closed: " + portName, ex);
      }

      try
      {
        if (dispose)
        {
          _serialPort.Dispose();
          Thread.Sleep(5); // dispose port with timeout 5ms
        }
      }
      catch (Exception ex)
      {
        LogMfc.DebugExc("SerialPort could not be disposed: " + portName, ex);
      }
    }


    /// <summary>
    /// Reboot and check controller
    /// </summary>
    private static bool rebootController = false;

    /// <summary>
    /// Reboot and check controller
    /// </summary>
    public static bool RebootController { get => rebootController; set => rebootController = value; }
    /// <summary>
    /// Can reboot and check controller
    /// </summary>
    private static bool canStopAndReboot = true;

    /// <summary>
    /// Can reboot and check controller?
    /// </summary>
    public static bool CanStopAndReboot { get => canStopAndReboot; set => canStopAndReboot = value; }
  }
}
