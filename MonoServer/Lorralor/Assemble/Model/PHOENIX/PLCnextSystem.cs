/*
 * Bridges the application's module and port model to a PLCnext controller reached through
 * ArpSystemModule. InitializeAndLoad writes a TIC file per module and then initializes or restarts
 * the controller. InitializeModul builds I/O contexts for each port and stores them in two static
 * maps, one for inputs and one for outputs, keyed by module address, port address and connector
 * id. GetPortValue and SetPortValue look contexts up by the same key and either move process data
 * through the controller's I/O buffers or run Modbus or M-Bus request/response exchanges over
 * serial modules. All state is static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Futus;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Communication.Modbus;
using MonoServer.Model.PHOENIX;

namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// Klasse zur Steuerung des PhoenixSystems
    /// </summary>
    public class PLCnextSystem
    {
        /// <summary>
        /// Lock taken by the lifecycle methods and, through Enter2 with a module or port, by the
        /// I/O paths. Every Enter is paired with an Exit in a finally block, so an exception cannot
        /// leave it held.
        /// </summary>
        private static TraceLockObject myLock = new TraceLockObject("PLCnextSystem");
        /// <summary>
        /// Input contexts keyed by CreateKey, or by CreateFullModuleKey for the two whole-module
        /// digital input types. InitializeModul fills it, InitializeAndLoad clears it and
        /// GetPortValue reads it. For serial bus modules the receive context is stored here under
        /// the same key as its send context in the output map.
        /// </summary>
        private static Dictionary<int, ArpPlcIoContext> mpInputDatas = new Dictionary<int, ArpPlcIoContext>();
        /// <summary>
        /// Output contexts under the same key scheme, read by SetPortValue. An analog output
        /// module's entry carries its readback input context in Inp and gets no entry in the input
        /// map.
        /// </summary>
        private static Dictionary<int, ArpPlcIoContext> mpOutputDatas = new Dictionary<int, ArpPlcIoContext>();
        /// <summary>
        /// True until the first InitializeAndLoad that connects to the controller calls Init. Every
        /// later connecting load calls Restart instead.
        /// </summary>
        private static bool mInitialized = true;
        /// <summary>
        /// Zero pointer passed as the null handle to fallback contexts. KeyInputHas and
        /// KeyOutputHas compare GdsBuffer against it.
        /// </summary>
        private static readonly IntPtr NULLIntPtr = new IntPtr(0);
        /// <summary>
        /// Shared scratch buffer that ConnectModbusBase.CreateCommand fills with the outgoing
        /// Modbus command. GetPortValue and SetPortValue fill and send it only between Enter2 and
        /// Exit2 on the lock, because every Modbus port uses this one array. Its 255 bytes are the
        /// most a built command can occupy.
        /// </summary>
        private static byte[] mbySetComPortArray = new byte[255];

        /// <summary>
        /// PLCnextSystem constructor
        /// </summary>
        static PLCnextSystem()
        {
            // A static constructor runs once before the first use of any member. The application
            // name is therefore set before InitializeAndLoad writes TIC files through XmlModule.
            XmlModule.SetApplicationName("FunktrafoE");
        }
        

        /// <summary>
        /// Global trace switch forwarded to ArpSystemModule.Trace. Many log calls in this class are
        /// gated on it, often combined with the port's own Trace flag.
        /// </summary>
        public static bool Trace
        {
            get { return ArpSystemModule.Trace; }
            set { ArpSystemModule.Trace = value; }
        }

        /// <summary>
        /// Initialisierungsroutine, die die entsprechenden Datenstrukturen für die Module auf der Steuerung erzeugt
        /// </summary>
        /// <param name="myModules">alle Module des Systems</param>
        public static void InitializeAndLoad(AnyModulMfc[] myModules)
        {
            // The whole load runs under the lock. Exceptions from TIC creation or from starting
            // the controller are caught and logged below, so callers get no failure signal from
            // this method.
            MonitorExt.Enter(myLock);
            try
            {
                // Turns on debug tracing in the log before the load messages are written.
                LogMfc.Trace2Debug = true;
                LogMfc.Debug("Modul Initialisierung werden erzeugt");
                // Both maps are emptied before the TIC files are rebuilt. Contexts created by
                // earlier InitializeModul calls are discarded and must be built again for the new
                // layout.
                mpInputDatas.Clear();
                mpOutputDatas.Clear();

                try
                {

                    // One TIC file per module. Each file gets the module's bus address, its
                    // 1-based position in the array, its Phoenix type number and the total module
                    // count. The module at index 0 of three is written as position 1 of 3.
                    for (Int32 i = 0; i < myModules.Length; i++)
                    {
                        AnyModulMfc modul = myModules[i];
                        String sPort = modul.PortString(Trace);
                        // Maps the internal module type, cast to ushort, to the Phoenix device
                        // number written into the TIC file.
                        Int32 number = ConstMfc.GetPhoenixNumber((ushort)modul.ModulType);
                        LogMfc.Debug("Info: " + i.ToString() + " Number: " + number.ToString() + " ModulPortCount: " + modul.PortListMfc.Values.Length.ToString() + " CurrentPortString: " + sPort);


                        String strError;
                        // A false return aborts the loop. The InvalidOperationException thrown
                        // here is caught below, so the remaining modules get no TIC file and the
                        // controller is neither initialized nor restarted.
                        if (!XmlModule.CreateTicFiles((int)modul.Address, i + 1, number, myModules.Length, sPort.ToString(), out strError))
                        {
                            throw new InvalidOperationException("XML Fehler für TIC File: " + strError);
                        }
                    }
                    // The controller is contacted only when the global setting allows it.
                    // Otherwise only the TIC files are written.
                    if (GlobalsMfc.ConnectToArpPlc)
                    {
                        // The first connecting load calls Init and clears the flag. Every later
                        // one calls Restart on the controller that is already initialized. Both
                        // results are only logged.
                        if (mInitialized)
                        {
                            LogMfc.Debug("Ausgabe Result.init: " + ArpSystemModule.Init().ToString());
                            mInitialized = false;
                        }
                        else
                        {
                            LogMfc.Debug("Restart:" + ArpSystemModule.Restart().ToString());
                        }
                    }
                    // A return inside the try still runs the outer finally, which releases the
                    // lock.
                    return;

                }
                catch (ApplicationException exc)
                {
                    // Every exception type is caught and logged under its own prefix, and none
                    // reaches the caller. The maps cleared above stay empty.
                    LogMfc.DebugExc("PlcBase Initialisierung: ", exc);
                }
                catch (ArgumentNullException exc)
                {
                    LogMfc.DebugExc("Argument Null in XML/ArpPlcIoContext", exc);
                }
                catch (InvalidOperationException exc)
                {
                    LogMfc.DebugExc("TIC/ArpPlcIoContext", exc);
                }
                catch (Exception exc)
                {
                    LogMfc.DebugExc("allgemein", exc);
                }
            }
            finally
            {
                MonitorExt.Exit(myLock);
            }
        }

        /// <summary>
        /// Gibt zurück, ob das Steuerungsobjekt initialisiert wurde
        /// </summary>
        public bool IsRunning
        {
            // Reads the controller module's state, not anything held by this instance, because
            // every instance shares the same static controller.
            get { return ArpSystemModule.IsRunning; }
        }
        
        /// <summary>
        /// Stoppt das Steuerungsobjekt
        /// </summary>
        public bool Stop()
        {
            // Stop runs under the same lock as loads and starts. The result of
            // ArpSystemModule.Stop is logged and returned unchanged.
            MonitorExt.Enter(myLock);
            try
            {
                LogMfc.Debug("Info: Stopp");
                bool result = ArpSystemModule.Stop();
                if (result)
                {
                    LogMfc.Debug("Info: Stopp OK");
                }
                else
                {
                    LogMfc.Debug("Stopp-Fehler: Keine Ahnung, was das ist, jedenfalls nicht gestoppt.");
                }
                return result;
            }
            finally
            {
                MonitorExt.Exit(myLock);
            }
        }

        
        /// <summary>
        /// Startet das Steuerungsobjekt
        /// </summary>
        public bool Start()
        {
            // Double-checked start. A running controller returns true without taking the lock. The
            // check is repeated under the lock because another thread may have started the
            // controller while this one waited.
            if (ArpSystemModule.IsRunning)
            {
                return true;
            }
            MonitorExt.Enter(myLock);
            try
            {
                if (ArpSystemModule.IsRunning)
                {
                    return true;
                }
                LogMfc.Debug("Start-Debug: " + ArpSystemModule.StateToString());
                // If the start call leaves the controller not running, one Restart is tried and
                // its result is returned instead. Exceptions from either call are logged and
                // reported as false.
                bool result = ArpSystemModule.Start(300, 600, false);

                if (!ArpSystemModule.IsRunning)
                {
                    LogMfc.Debug("Restart:");
                    result = ArpSystemModule.Restart();
                }
                return result;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("Start-Ablauf-Fehler", exc);
                return false;
            }
            finally
            {
                MonitorExt.Exit(myLock);
            }
        }

        /// <summary>
        /// Startet die Steuerung neu
        /// </summary>
        public bool Restart()
        {
            // Same double check as Start, inverted. A running controller returns true at once. If
            // it became running while this thread waited for the lock, control falls through to
            // the final return true.
            if (!ArpSystemModule.IsRunning)
            {
                MonitorExt.Enter(myLock);
                try
                {
                    if (!ArpSystemModule.IsRunning)
                    {
                        LogMfc.Debug("Restart:");
                        return ArpSystemModule.Restart();
                    }
                }
                catch (Exception exc)
                {
                    LogMfc.DebugExc("Restart-Fehler", exc);
                    return false;
                }
                finally
                {
                    MonitorExt.Exit(myLock);
                }
            }
            return true;
        }

        
        /// <summary>
        /// Packs module address, port address and connector id into one int: the module address
        /// from bit 16 up, the port address in bits 8 to 15, the connector id added to the low
        /// bits. Module 3, port 2, connector 1 gives (3 &lt;&lt; 16) + (2 &lt;&lt; 8) + 1 = 197121.
        /// The connector's port must be a BasicPortBaseMfc, or the cast throws.
        /// </summary>
        private static int CreateKey(PortConnector conn)
        {            
            return (((Int32)((BasicPortBaseMfc)conn.Port).Modul.Address) << 16) + (conn.Port.MAddress << 8) + conn.ConID;
        }
        
        /// <summary>
        /// Whole-module key: the module address shifted as in CreateKey plus 255 in the low byte.
        /// Module 3 gives 196608 + 255 = 196863. It serves the two digital input module types whose
        /// ports all share one context.
        /// </summary>
        private static int CreateFullModuleKey(AnyModulMfc modul)
        {            
            return (((Int32)modul.Address) << 16) + 255;            
        }
       
        /// <summary>
        /// Asks the controller for a scaled context that maps the raw range minimum..maximum onto
        /// destLow..destHigh. A null answer is logged as a double context and replaced by a locally
        /// built context holding null pointers. A Bit fallback gets only the destination range, and
        /// other types get the full parameter set.
        /// </summary>
        private static ArpPlcIoContext GetInputIoContext(bool RuntimeReadable, String instancePath, ArpPlcDataTypes dataType, Int32 index, Int32 offset, Double minimum, Double maximum, Double destLow, Double destHigh)
        {
            ArpPlcIoContext result = null;
            result = ArpSystemModule.GetIoContextScaled(RuntimeReadable, instancePath, dataType, index, offset, minimum, maximum, destLow, destHigh );
            if (result == null)
            {
                LogMfc.Debug("Info: " + instancePath + " " + dataType.ToString() + " " + index.ToString() + " --> Doppelkontext: Neuerzeugung erfolgt");
                if (dataType == ArpPlcDataTypes.Bit)
                {
                    result = new ArpPlcIoContext(instancePath, NULLIntPtr, NULLIntPtr, NULLIntPtr, destLow, destHigh);
                }
                else
                {
                    result = new ArpPlcIoContext(instancePath, NULLIntPtr, NULLIntPtr, dataType, index, offset, minimum, maximum, destLow, destHigh);
                }
            }
            return result;
        }
        /// <summary>
        /// Same fallback scheme for unscaled or simply scaled contexts. The controller gets a fixed
        /// 0.0..100.0 range together with the scaled flag, and the Bit fallback likewise uses
        /// 0..100.
        /// </summary>
        private static ArpPlcIoContext GetInputIoContext(bool RuntimeReadable, String instancePath, ArpPlcDataTypes dataType, Int32 index, Int32 offset,  bool scaled)
        {
            ArpPlcIoContext result = null;
            result = ArpSystemModule.GetIoContextSimple(RuntimeReadable, instancePath, dataType, index, offset, 0.0, 100.0, scaled);            
            if (result == null)
            {
                LogMfc.Debug("Info: " + instancePath + " " + dataType.ToString() + " " + index.ToString() + " --> Doppelkontext: Neuerzeugung erfolgt");
                if (dataType == ArpPlcDataTypes.Bit)
                {
                    result = new ArpPlcIoContext(instancePath, NULLIntPtr, NULLIntPtr, NULLIntPtr, 0, 100);
                }
                else
                {
                    result = new ArpPlcIoContext(instancePath, NULLIntPtr, NULLIntPtr, dataType, offset, index, Convert.ToBoolean(scaled ) );
                }
            }
            return result;
        }
        /// <summary>
        /// Builds the I/O contexts for one module and adds them to the maps. Instance paths start
        /// with the module address, so module 7 uses "7/Modul/...". Dictionary.Add throws on a key
        /// already present. There is no catch here, so such an exception reaches the caller after
        /// the finally has released the lock.
        /// </summary>
        public static void InitializeModul(AnyModulMfc modul)
        {
            MonitorExt.Enter2(myLock, modul);
            try
            {
                if (Trace)
                {
                    LogMfc.Debug("InitializeModul " + ((ModulTypes)modul.ModulType).ToString());
                }
                String ModulInstancePath = modul.Address.ToString() + "/Modul/";

                #region ModulSpecials


                // The whole-module digital inputs get one status context under the full-module
                // key, and the method returns without running the per-port loop. GetPortValue
                // builds the same key for these two types and reads every port's bit from that one
                // context.
                switch ((ModulTypes)modul.ModulType)
                {
                    case ModulTypes.PhoenixAXLSEDI161:
                        {
                            String strInstance = ModulInstancePath + "DeviceStatus/Status/";
                            Int32 keyPortDs = CreateFullModuleKey(modul);
                            ArpPlcIoContext instanceDs = GetInputIoContext(true, strInstance, ArpPlcDataTypes.AnyBitString8, 1, 0, 0, 1, 0, 100);                    
                            mpInputDatas.Add(keyPortDs, instanceDs);
                            return;
                        }
                    case ModulTypes.PhoenixAXLFDI32:
                        {
                            String strInstance = ModulInstancePath + "DeviceStatus/Release/";
                            Int32 keyPortDs = CreateFullModuleKey(modul);
                            ArpPlcIoContext instanceDs = GetInputIoContext(true, strInstance, ArpPlcDataTypes.BitString, 1, 0, 0, 1, 0, 100);                    
                            mpInputDatas.Add(keyPortDs, instanceDs);
                            return;
                        }
                    default:
                        break;
                }
                #endregion

                // Each port's key comes from its Current connector. The first port whose key
                // already has a live context in either map ends the whole method with return, so
                // the ports after it are not processed either.
                for (int pi = 0; pi < modul.PortListMfc.Values.Length; pi++)
                {
                    BasicPortBaseMfc port = (BasicPortBaseMfc)modul.PortListMfc.Values[pi];
                    int key = CreateKey(port.Current);
                    if (KeyInputHas(key) || KeyOutputHas(key))
                    {
                        return;
                    }
                    if (Trace || port.Trace)
                    {
                        LogMfc.Debug("Info: Key: " + key.ToString());
                    }
                    switch ((ModulTypes)modul.ModulType)
                    {
                        // AXLSESCA ports get no context. GetPortValue and SetPortValue later find
                        // no key for them.
                        case ModulTypes.PhoenixAXLSESCA:
                            {

                                break;
                            }
                        #region CustomSettings
                        // Combined analog module. Port addresses 1 and 2 are inputs named Input/01
                        // and Input/02. Addresses 3 and 4 are outputs, renumbered by subtracting
                        // 2, so address 4 maps to Output/02. Addresses of 5 and above get nothing.
                        // ConfigType selects the destination range, and unknown types are only
                        // logged.
                        case ModulTypes.PhoenixAXLFAI2AO2:
                            {
                                if (port.MAddress < 3)
                                {
                                    String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                    if (port.ConfigType == 1)
                                    {
                                        // Raw 0..32512 is passed with destination 0..10.837, and
                                        // the log text calls this setting 0..10V. Check8000 is
                                        // enabled on the input contexts; its effect lies inside
                                        // ArpPlcIoContext.
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 32512, 0, 10.837);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                        if (Trace || port.Trace)
                                        {
                                            LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 0 .. 10V");
                                        }
                                    }
                                    else if (port.ConfigType == 3)
                                    {
                                        // ConfigType 3 uses the same raw range with destination
                                        // 4..21.3397, logged as 4..20mA.
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 32512, 4, 21.3397);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                        if (Trace || port.Trace)
                                        {
                                            LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 4..20mA");
                                        }
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }
                                else
                                {
                                    if (port.MAddress < 5)
                                    {
                                        // Outputs are created with RuntimeReadable false and go
                                        // into the output map. ConfigType 2 and 8 use the same
                                        // ranges as input types 1 and 3, but without Check8000.
                                        String mPort = ModulInstancePath + "OutputData/Output/" + (port.MAddress - 2).ToString("00");

                                        if (port.ConfigType == 2)
                                        {
                                            ArpPlcIoContext instance = GetInputIoContext(false, mPort, ArpPlcDataTypes.Int16, 1, 0, 0, 32512, 0, 10.837);
                                            mpOutputDatas.Add(key, instance);
                                            if (Trace || port.Trace)
                                            {
                                                LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 0 .. 10V");
                                            }
                                        }
                                        else if (port.ConfigType == 8)
                                        {
                                            ArpPlcIoContext instance = GetInputIoContext(false, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 32512, 4, 21.3397);
                                            mpOutputDatas.Add(key, instance);
                                            if (Trace || port.Trace)
                                            {
                                                LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 4..20mA");
                                            }
                                        }
                                        else
                                        {
                                            LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                        }
                                    }
                                }
                                break;
                            }
                        #endregion
                        #region SimSettings

                        // Eight-channel analog input. Every port address is used directly as the
                        // channel number in Input/NN, with the same two ConfigType ranges as the
                        // combined module.
                        case ModulTypes.PhoenixAXLFAI8:
                            {
                                String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                if (port.ConfigType == 1)
                                {
                                    ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 32512, 0, 10.837);
                                    instance.Check8000 = true;
                                    mpInputDatas.Add(key, instance);
                                    if (Trace || port.Trace)
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 0 .. 10V");
                                    }
                                }
                                else if (port.ConfigType == 3)
                                {
                                    ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 32512, 4, 21.3397);
                                    instance.Check8000 = true;
                                    mpInputDatas.Add(key, instance);
                                    if (Trace || port.Trace)
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + mPort + " erfolgreich using : 4..20mA");
                                    }
                                }
                                else
                                {
                                    LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                }
                                break;
                            }
                        // Digital in/out modules. Addresses 1..8 become Input/00..07 and addresses
                        // 9..16 become Output/00..07, so address 9 gives Output/00. Addresses
                        // above 16 are ignored. Each channel is a Bit context.
                        case ModulTypes.PhoenixAXLFDI8DO81:
                        case ModulTypes.PhoenixAXLFDI8DO83:
                            {
                                if (port.MAddress < 9)
                                {
                                    String pts = (port.MAddress - 1).ToString("00");
                                    String mPort = ModulInstancePath + "InputData/Input/" + pts;
                                    ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Bit, 0, 1, false);
                                    mpInputDatas.Add(key, instance);
                                }
                                else
                                {
                                    if (port.MAddress < 17)
                                    {
                                        String pts = (port.MAddress - 9).ToString("00");
                                        String mPort = ModulInstancePath + "OutputData/Output/" + pts;
                                        ArpPlcIoContext instance = GetInputIoContext(false, mPort, ArpPlcDataTypes.Bit, 0, 1, false);
                                        mpOutputDatas.Add(key, instance);
                                    }
                                }
                                break;
                            }

                        // RTD inputs on addresses below 9. ConfigType 6 selects raw 0..50000 onto
                        // 0..5000, and every other type uses raw -2000..8500 onto -200..850. All
                        // of them get Check8000.
                        case ModulTypes.PhoenixAXLFRTD81F:
                            {
                                if (port.MAddress < 9)
                                {
                                    String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                    ArpPlcIoContext instance;
                                    if (port.ConfigType == 6)
                                    {
                                        instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, 0, 50000, 0, 5000);
                                    }
                                    else
                                    {
                                        instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, -2000, 8500, -200, 850);
                                    }
                                    instance.Check8000 = true;
                                    mpInputDatas.Add(key, instance);
                                }
                                break;
                            }
                        
                        // Four-channel variant of the same RTD scheme, limited to addresses below
                        // 5.
                        case ModulTypes.PhoenixAXLFRTD41H:
                            {
                                if (port.MAddress < 5)
                                {
                                    String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");

                                    ArpPlcIoContext instance;
                                    if (port.ConfigType == 6)
                                    {
                                        instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, 0, 50000, 0, 5000);
                                    }
                                    else
                                    {
                                        instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, -2000, 8500, -200, 850);
                                    }

                                    instance.Check8000 = true;
                                    mpInputDatas.Add(key, instance);
                                }
                                break;
                            }

                        // Current input. Only ConfigType 3 is supported, with raw 0..17339 passed
                        // against destination 4..21.339. Other types are logged and left without a
                        // context.
                        case ModulTypes.PhoenixAXLSEAI4I420:
                            {
                                if (port.MAddress < 5)
                                {
                                    String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                    if (port.ConfigType == 3)
                                    {
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 17339, 4, 21.339);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }
                                break;
                            }
                        // Voltage input. Only ConfigType 1 is supported, with raw 0..10837 passed
                        // against destination 0..10.837.
                        case ModulTypes.PhoenixAXLSEAI4U010:
                            {
                                if (port.MAddress < 5)
                                {
                                    String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                    if (port.ConfigType == 1)
                                    {
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3, 0, 10837, 0, 10.837);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }
                                break;
                            }
                        // PT100 input. Only ConfigType 56 gets a context, using the same raw and
                        // destination ranges as the RTD modules.
                        case ModulTypes.PhoenixAXLSERTD4PT100:
                            {
                                if (port.MAddress < 5)
                                {
                                    if (port.ConfigType == 56)
                                    {
                                        String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, -2000, 8500, -200, 850);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }
                                break;
                            }
                        // PT1000 input. Same ranges as the PT100 case, but the accepted ConfigType
                        // is 2.
                        case ModulTypes.PhoenixAXLSERTD4PT1000:
                            {
                                if (port.MAddress < 5)
                                {
                                    if (port.ConfigType == 2)
                                    {
                                        String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.UInt16, 1, 1, -2000, 8500, -200, 850);
                                        instance.Check8000 = true;
                                        mpInputDatas.Add(key, instance);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }
                                break;
                            }

                        // Analog output. The output context is stored with an input context for
                        // the same channel in Inp, and SetPortValue reads that input back after
                        // each write. No input map entry is made, so GetPortValue reports these
                        // ports as not available.
                        case ModulTypes.PhoenixAXLSEAO4U010:
                            {
                                if (port.MAddress < 5)
                                {
                                    if (port.ConfigType == 2)
                                    {
                                        String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                        // The readback input uses the same raw and destination
                                        // range as the output context below.
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3,0,10837,0,10.837);
                                        instance.Check8000 = true;

                                        String mPort2 = ModulInstancePath + "OutputData/Output/" + port.MAddress.ToString("00");
                                        ArpPlcIoContext inst2 = GetInputIoContext(false, mPort2, ArpPlcDataTypes.Int16, 1, 3,0,10837,0,10.837);
                                        inst2.Inp = instance;
                                        mpOutputDatas.Add(key, inst2);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }



                                break;
                            }
                        // Current output variant. ConfigType 8 is accepted, using the 4..21.339
                        // range over raw 0..17339 for both the output and its readback input.
                        case ModulTypes.PhoenixAXLSEAO4I420:
                            {
                                if (port.MAddress < 5)
                                {
                                    if (port.ConfigType == 8)
                                    {
                                        String mPort = ModulInstancePath + "InputData/Input/" + port.MAddress.ToString("00");
                                        ArpPlcIoContext instance = GetInputIoContext(true, mPort, ArpPlcDataTypes.Int16, 1, 3,0,17339,4,21.339);
                                        instance.Check8000 = true;

                                        String mPort2 = ModulInstancePath + "OutputData/Output/" + port.MAddress.ToString("00");
                                        ArpPlcIoContext inst2 = GetInputIoContext(false, mPort2, ArpPlcDataTypes.Int16, 1, 3,0,17339,4,21.339);
                                        inst2.Inp = instance;
                                        mpOutputDatas.Add(key, inst2);
                                    }
                                    else
                                    {
                                        LogMfc.Debug("Info: Port-Nr: " + pi.ToString() + " --> " + ModulInstancePath + " CONFIG nicht bekannt: " + port.ConfigType );
                                    }
                                }

                                break;
                            }
                        #endregion
                        #region SimSettings Output
                        // Sixteen digital outputs. Here the channel number is the port address
                        // itself, so address 1 gives Output/01. Addresses above 16 are skipped.
                        case ModulTypes.PhoenixAXLSEDO161:
                            {
                                if (port.MAddress < 17)
                                {
                                    String mPort = ModulInstancePath + "OutputData/Output/" + port.MAddress.ToString("00");
                                    ArpPlcIoContext instance = GetInputIoContext(false, mPort, ArpPlcDataTypes.Bit, 0, 1, false);

                                    mpOutputDatas.Add(key, instance);
                                }
                                break;
                            }
                        // Two relay outputs. Addresses 1 and 2 name Output/01 and Output/02
                        // directly, and higher addresses get nothing.
                        case ModulTypes.PhoenixAXLSEDOR2W230:
                        case ModulTypes.PhoenixAXLSEDOR2W230EA://put into Output
                            {
                                if (port.MAddress < 3)
                                {
                                    String mPort = ModulInstancePath + "OutputData/Output/" + port.MAddress.ToString("00");
                                    ArpPlcIoContext instance = GetInputIoContext(false, mPort, ArpPlcDataTypes.Bit, 0, 1, false);

                                    mpOutputDatas.Add(key, instance);
                                }
                                break;
                            }
                            #endregion
                        #region SimSettings Multi Input
                        // Counter module. A UInt64 input context carries a chain of reset
                        // contexts. Reset is the output bit that is written to request a reset.
                        // Reset.Reset is a readable bit that GetPortValue polls until it is set.
                        // The impulse-port reset handshake in GetPortValue relies on this chain.
                        case ModulTypes.PhoenixAXLSECNT1:
                            {
                                String sPort = ModulInstancePath + "InputData/Input/00";
                                ArpPlcIoContext instance = GetInputIoContext(true, sPort, ArpPlcDataTypes.UInt64, 0, 1, false);
                                String sListReset = ModulInstancePath + "OutputData/Output/00";
                                instance.Reset = GetInputIoContext(false, sListReset, ArpPlcDataTypes.Bit, 0, 1, false);
                                String sDirectReset = ModulInstancePath + "Configuration/Reset/Data";
                                instance.Reset.Reset = GetInputIoContext(true, sDirectReset, ArpPlcDataTypes.Bit, 0, 1, false);
                                mpInputDatas.Add(key, instance);
                                break;
                            }
                        case ModulTypes.PhoenixAXLFMAMBUS:
                            {

                                // Only the M-Bus port of this module gets contexts. Other ports
                                // continue with the next port rather than ending the loop.
                                if (!(port is MBusPortMfc))
                                {
                                    continue;
                                }

                                // The baud rate comes from the module setting as a string, or from
                                // the global default, and Double.Parse throws on a non-numeric
                                // setting. baseLength scales the timeouts relative to 38400. At
                                // 2400 baud it is 16, which gives default timeouts of 28 * 16 =
                                // 448 for the send context and 40 * 16 = 640 for the receive
                                // context.
                                Double baudrate = Double.Parse(modul.Settings.ContainsKey(CustomSettingsType.mPhysikBusrateID) ? ((String)modul.Settings[CustomSettingsType.mPhysikBusrateID]) : (GlobalsMfc.MBUS_BASE_BAUDRATE).ToString());
                                Double baseLength = 38400.0 / baudrate;

                                // One 400-bit process data context per direction.
                                var instanceOut = GetInputIoContext(false, ModulInstancePath + "OutputData/ProcessData/OutputData", ArpPlcDataTypes.AnyBitString400, 0, 20, true);
                                if (modul.Settings.ContainsKey(CustomSettingsType.mPhysikReceiveTimeoutID))
                                {
                                    // An explicit setting overrides the derived default. It goes
                                    // through Convert.ToInt32, so a value that cannot be converted
                                    // throws out of InitializeModul.
                                    instanceOut.Timeout = System.Convert.ToInt32(modul.Settings[CustomSettingsType.mPhysikReceiveTimeoutID]);
                                }
                                else
                                {
                                    instanceOut.Timeout = (int)(28.0*baseLength);
                                }
                                var instanceIn = GetInputIoContext(true, ModulInstancePath + "InputData/ProcessData/InputData", ArpPlcDataTypes.AnyBitString400, 0, 20, true);
                                if (modul.Settings.ContainsKey(CustomSettingsType.mPhysikCollisionDetectionID))
                                {
                                    instanceIn.Timeout = System.Convert.ToInt32(modul.Settings[CustomSettingsType.mPhysikCollisionDetectionID]);
                                }
                                else
                                {
                                    instanceIn.Timeout = (int)(40.0*baseLength);
                                }


                                // The pair is cross-linked and stored under the same key in both
                                // maps, so a lookup in either map reaches the other direction as
                                // well.
                                instanceOut.Inp = instanceIn;
                                instanceIn.Out = instanceOut;

                                mpOutputDatas.Add(key, instanceOut);
                                mpInputDatas.Add(key, instanceIn);
                                LogMfc.Debug("MBus-Timeout-Parameter: Input: " + instanceIn.Timeout + " Output: " + instanceOut.Timeout );
                                break;
                            }
                        case ModulTypes.PhoenixAXLSERS485:
                        case ModulTypes.PhoenixAXLFRSUNI:
                            {

                                // Modbus serial modules reuse the M-Bus timing logic and defaults.
                                // Ports that are not Modbus ports get nothing, and no log entry is
                                // written.
                                if (port is ModbusPortMfc)
                                {
                                    Double baudrate = Double.Parse(modul.Settings.ContainsKey(CustomSettingsType.mPhysikBusrateID) ? ((String)modul.Settings[CustomSettingsType.mPhysikBusrateID]) : (GlobalsMfc.MBUS_BASE_BAUDRATE).ToString());
                                    Double baseLength = 38400.0 / baudrate;

                                    var instanceOut = GetInputIoContext(false, ModulInstancePath + "OutputData/ProcessData/OutputData", ArpPlcDataTypes.AnyBitString400, 0, 20, true);
                                    if (modul.Settings.ContainsKey(CustomSettingsType.mPhysikReceiveTimeoutID))
                                    {
                                        instanceOut.Timeout = System.Convert.ToInt32(modul.Settings[CustomSettingsType.mPhysikReceiveTimeoutID]);
                                    }
                                    else
                                    {
                                        instanceOut.Timeout = (int)(28.0 * baseLength);
                                    }
                                    var instanceIn = GetInputIoContext(true, ModulInstancePath + "InputData/ProcessData/InputData", ArpPlcDataTypes.AnyBitString400, 0, 20, true);
                                    if (modul.Settings.ContainsKey(CustomSettingsType.mPhysikCollisionDetectionID))
                                    {
                                        instanceIn.Timeout = System.Convert.ToInt32(modul.Settings[CustomSettingsType.mPhysikCollisionDetectionID]);
                                    }
                                    else
                                    {
                                        instanceIn.Timeout = (int)(40.0 * baseLength);
                                    }


                                    instanceOut.Inp = instanceIn;
                                    instanceIn.Out = instanceOut;

                                    mpOutputDatas.Add(key, instanceOut);
                                    mpInputDatas.Add(key, instanceIn);
                                    LogMfc.Debug("MBus-Timeout-Parameter: Input: " + instanceIn.Timeout + " Output: " + instanceOut.Timeout );
                                }

                                break;
                            }
                        #endregion
                        default:
                            break;
                    }                 
                }
            }
            finally
            {
                MonitorExt.Exit2(myLock, modul);
            }
        }

        /// <summary>
        /// GetPortValue
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, PortConnector connector)
        {
            // Reads one port or connector. Nothing is attempted unless the controller state is
            // running. A key missing from the input map is only logged and answered with OK, so
            // callers cannot tell it apart from a successful read.
            if (!ArpSystemModule.StateIsRunning)
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "ArpSystemModule-Not Running" });
            }
            int key;
            bool forceTrace = Trace || port.Trace;
            bool isFullModule = false;
            
            // The two whole-module digital input types use the module key, so every port of such a
            // module shares the single status context created in InitializeModul.
            if (port.Modul.ModulType == (byte)ModulTypes.PhoenixAXLSEDI161)
            {
                key = CreateFullModuleKey(port.Modul);
                isFullModule = true;
            }
            else if (port.Modul.ModulType == (byte)ModulTypes.PhoenixAXLFDI32)
            {
                key = CreateFullModuleKey(port.Modul);
                isFullModule = true;
            }
            else
            {
                key = CreateKey(port.Current);
            }            
            if (KeyInputHas(key))
            {
                ArpPlcIoContext instance = mpInputDatas[key];
                if (Trace)
                {
                    LogMfc.Debug("GetPortValue-Read: " + port.Name + " --> key: " + key.ToString() + " ---> MAddress: " + port.MAddress.ToString("00"));
                }
                if (isFullModule)
                {
                    // Nicht jedesmal abrufen: FastDI im Millisekunden-Intervall, sonst im Sekunden-Intervall
                    long interval = port.PortType == PortTypes.FastDI ? 10000L : 10000000L;
                    // Whole-module reads are throttled. GetValueInterval is multiplied by 10,000
                    // ticks (1 ms) for FastDI ports or by 10,000,000 ticks (1 s) otherwise. With
                    // an interval of 5 on a FastDI port, a new read happens only after 50,000
                    // ticks, and calls in between return OK without touching the ports. The
                    // timestamp lives on the shared context, so one read serves every port of the
                    // module.
                    if (instance.LastReadTicks + port.GetValueInterval * interval > DateTime.UtcNow.Ticks)
                    {
                        return ResultInfo.OK;
                    }
                    instance.LastReadTicks = DateTime.UtcNow.Ticks;
                }
                
                
                // Serial bus contexts are handled entirely in this branch, which returns. A com
                // port that is neither Modbus nor M-Bus returns OK with nothing done.
                if (instance.IsComPort)
                {
                    ResultInfo ret = ResultInfo.OK;
                    if (port is ModbusPortMfc)
                    {
                        // The connector must be a ModbusPortConnector, and its config supplies
                        // function code, start register and quantity. A read function of 0 marks
                        // the item as unreadable, and the port becomes CommandNotPossible.
                        ModbusPortConfigItem configItem = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
                        UInt32 length = 0;
                        if (configItem.FunctionRead > 0)
                        {
                            UInt16 quantity = configItem.Quantity;
                            // With multi-configs, one request spans from the first sub-item's
                            // register to the end of the last one. If the first starts at 100 and
                            // the last at 104 with quantity 2, the quantity becomes 104 - 100 + 2
                            // = 6.
                            if (configItem.MultiConfigs.Count > 0)
                            {
                                ModbusPortConfigItem lastItem = configItem.MultiConfigs.Last();
                                quantity = (UInt16)(lastItem.RegisterID - configItem.MultiConfigs.First().RegisterID + lastItem.Quantity);
                            }
                            // The Modbus slave address is the port address truncated to a byte.
                            // The first estimate of the reply size is two bytes per register plus
                            // 5, so quantity 4 gives 13. ExtractSizeFromMbusProtocolLength
                            // replaces this estimate once a command has been built.
                            byte address = (byte)port.MAddress;
                            int resultLength = quantity * 2 + 5;
                            if (Trace)
                            {
                                LogMfc.Debug("GetPortValue-Read: " + port.Name + " --> key: " + key.ToString() + " ModulNr: " + address.ToString("00") + "/Quantity: " + quantity + "/ResultLength: " + resultLength + "/ADR-First: " + configItem.RegisterID);
                            }
                            byte[] resultModbus = null;
                            bool ok = false;
                            MonitorExt.Enter2(myLock, port);
                            try
                            {
                                // The shared command buffer is filled and sent under the lock. A
                                // zero command length skips the exchange and leaves resultModbus
                                // null and ok false, which the check below treats as a faulty
                                // reply.
                                ConnectModbusBase.CreateCommand(1, address, configItem.RegisterID, (byte)configItem.FunctionRead, quantity, mbySetComPortArray, out length);
                                if (length > 0)
                                {
                                    // Overwrites the reply-size estimate with the size derived
                                    // from the function code and quantity in the built command.
                                    resultLength = ExtractSizeFromMbusProtocolLength(mbySetComPortArray, (int)length);
                                    resultModbus = ArpSystemModule.SendAndReceiveMODBUS(instance, mbySetComPortArray, length, resultLength, out ok);
                                }
                            }
                            finally
                            {
                                MonitorExt.Exit2(myLock, port);
                            }
                            // A reply counts only if the exchange succeeded and its first two
                            // bytes echo the slave address and the read function code. It must
                            // also be at least the expected length and pass EnsureLength,
                            // otherwise it is logged as too short. Every failure sets the port's
                            // Current to 0 and success sets it to 100, so Current carries the link
                            // status while the decoded values go to the connectors.
                            if (ok && resultModbus != null && resultModbus[0] == address && resultModbus[1] == (byte)configItem.FunctionRead)
                            {
                                if (resultModbus.Length >= resultLength && ArrayExt.EnsureLength(ref resultModbus, resultLength))
                                {
                                    try
                                    {
                                        if (configItem.MultiConfigs.Count > 0)
                                        {
                                            // Multi-value decoding returns one value per
                                            // sub-config, in order. Each value is routed to the
                                            // connector assigned to its sub-item, and items
                                            // without one are skipped. A null calibration is
                                            // passed, so SetValue applies only the divisor and the
                                            // range handling.
                                            DoubleN[] multiValue = ConnectModbusBase.DecodeMultiValue(resultModbus, resultLength, 1, (byte)port.MAddress, configItem, quantity);
                                            for (UInt16 mi = 0; mi < multiValue.Length; mi++)
                                            {

                                                ModbusPortConfigItem miItem = configItem.MultiConfigs[mi];
                                                PortConnector miConnector = miItem.AssignedConnector;
                                                if (miConnector != null)
                                                {
                                                    DoubleN miVal = multiValue[mi];
                                                    SetValue(miVal, miItem, miConnector, port, (DoubleN)null);
                                                    if (Trace)
                                                    {
                                                        LogMfc.TraceBytes(resultModbus, "ResultModbus[" + mi + "]: " + miVal.ToString());
                                                    }
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // Single-value case: the decoded value goes to the
                                            // connector the caller passed in.
                                            DoubleN result = ConnectModbusBase.DecodeValue(resultModbus, resultLength, 1, (byte)port.MAddress, configItem, Trace);
                                            SetValue(result, configItem, connector, port, (DoubleN)null);
                                            if (Trace)
                                            {
                                                LogMfc.TraceBytes(resultModbus, "ResultModbus: " + result.ToString());
                                            }
                                        }
                                        port.Current.Value = 100;
                                    }
                                    catch (Exception exc)
                                    {
                                        port.Current.Value = 0;
                                        ret = new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "DecodeModbus-Fehler: " + exc.Message + " Register: " + configItem.RegisterID + " ModulNr: " + port.Modul.Address }, true);
                                    }
                                }
                                else
                                {
                                    if (Trace)
                                    {
                                        LogMfc.TraceBytes(resultModbus, "ResultModbus ZU KURZ");
                                    }
                                    port.Current.Value = 0;
                                    ret = new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "ResultModbus: Zurückgegebenes Array falsch: " + configItem.RegisterID + " ModulNr: " + port.Modul.Address }, true);
                                }
                            }
                            else
                            {
                                if (Trace)
                                {
                                    LogMfc.TraceBytes(resultModbus, "ResultModbus FEHLERHAFT");
                                }
                                port.Current.Value = 0;
                                ret = new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "ResultModbus: Zurückgegebenes Array falsch: " + configItem.RegisterID + " ModulNr: " + port.Modul.Address }, true);
                            }
                        }
                        else
                        {
                            port.Current.Value = NullReasons.CommandNotPossible;
                            ret = new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "ResultModbus: ADR: " + configItem.RegisterID + " ModulNr: " + port.Modul.Address }, true);
                        }
                    }
                    else if (port is MBusPortMfc)
                    {
                        // M-Bus. Each configured C field other than NONE triggers one meter
                        // request. Values are matched to MultiInputs by position, so
                        // MeterValues[0] goes to MultiInputs[0], and extra values or null inputs
                        // are skipped. Each CalcPortValue result becomes the running result, so
                        // out-of-range messages accumulate in it.
                        MBusPortMfc xMbus = (MBusPortMfc)port;
                        CFields[] cFields = xMbus.Config.GetCFields();
                        Boolean hasValue = false;

                        for (int tg = 0; tg < cFields.Length; tg++)
                        {
                            if (cFields[tg] != CFields.NONE)
                            {
                                CFields cField = cFields[tg];
                                if (port.Trace)
                                {
                                    LogMfc.Debug("GetPortValue-MBus: " + port.Name + " --> key: " + key.ToString() + " ---> " + cField.ToString());
                                }
                                MBusMeterData md = MBusGetMeterData(instance, xMbus, cField);
                                if (md != null && md.MeterValues != null && md.MeterValues.Length != 0)
                                {
                                    hasValue = true;
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("MBusGetMeterData: " + md.MeterValues.Length + " Datensätze empfangen");
                                    }
                                    for (int t = 0; t < xMbus.MultiInputs.Length; t++)
                                    {
                                        if (xMbus.MultiInputs[t] != null && t < md.MeterValues.Length)
                                        {
                                            ret = CalcPortValue(xMbus.MultiInputs[t], md.MeterValues[t], ret, port.ReadBeforeWrite);
                                        }
                                    }
                                }
                                else
                                {
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("MBusGetMeterData: Keine Daten empfangen");
                                    }
                                }
                            }
                        }
                        // Current is set to 100 only when at least one request returned data and
                        // the accumulated result still allows continuing; otherwise it is set to
                        // 0. ReadBeforeWrite is passed as the debug flag of CalcPortValue.
                        if (ret.CanContinue && hasValue)
                        {
                            CalcPortValue(port.Current, 100, ret, port.ReadBeforeWrite);
                        }
                        else
                        {
                            CalcPortValue(port.Current, 0, ret, port.ReadBeforeWrite);
                        }


                    }
                    return ret;
                }            

                #region normaler Eingang
                // Plain process data. The lock is held for the whole read and for any reset
                // writes. Diagnose runs before each read, and the read happens only while the
                // controller is running. A failed read returns PortGetValueFailed.
                MonitorExt.Enter2(myLock, port);
                try
                {
                    ArpSystemModule.Diagnose();
                    if (ArpSystemModule.IsRunning && ArpSystemModule.ReadIoBuffer(instance))
                    {
                        int err = 0;
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(instance.IoBuffer, "PLCReadResult");
                            if (instance.Low != null)
                            {
                                LogMfc.TraceBytes(instance.Low.IoBuffer, "PLCReadResultLow");
                            }
                        }                    
                        // Impulse ports pass the counter value through getValueModulo before
                        // storing it in the connector.
                        if (port is ImpulsPortMfc)
                        {
                            Double value = instance.GetAsDouble(out err);
                            if (err == 0)
                            {
                                ImpulsPortMfc imPort = (ImpulsPortMfc)port;
                                Double scaleToUhren = imPort.getValueModulo(ResultInfo.OK, value);
                                connector.Value = scaleToUhren;
                                // A reset is requested by setting the port's Reset connector to
                                // its maximum. The reset output is written with ScaleToMax. The
                                // completion bit is then polled up to 10 times with 5 ms sleeps,
                                // about 50 ms in all, while reads succeed and the bit is still
                                // clear. Resetted is set whether or not the bit appeared, and a
                                // timeout is only logged. The output is then written back to
                                // ScaleToMin.
                                if (imPort.Reset.Value == imPort.Reset.Max && instance.Reset != null) //resetten
                                {
                                    instance.Reset.SetAsDouble(instance.Reset.ScaleToMax);
                                    if (!ArpSystemModule.WriteIoBuffer(instance.Reset))
                                    {
                                        LogMfc.Debug("Writen not possible - Impuls");
                                    }
                                    else if (instance.Reset.Reset != null)
                                    {
                                        Int32 no = 0;
                                        while (no < 10 && ArpSystemModule.ReadIoBuffer(instance.Reset.Reset) && !instance.Reset.Reset.IoBit)
                                        {
                                            no++;
                                            Thread.Sleep(5);
                                        }
                                        imPort.Resetted = true;
                                        if (no >= 10)
                                        {
                                            LogMfc.Debug("Reset-Zeit zu früh abgebrochen, keine Messungen mehr");
                                        }
                                        else if (Trace || imPort.Trace)
                                        {
                                            LogMfc.Debug("Reset-Zeit erfolgreich eingehalten, probier " + no.ToString() + " mal");
                                        }
                                        instance.Reset.SetAsDouble(instance.Reset.ScaleToMin);
                                        if (!ArpSystemModule.WriteIoBuffer(instance.Reset))
                                        {
                                            LogMfc.Debug("Letzter Schreibversuch.");
                                        }
                                    }
                                }
                            }
                        }
                        else if (isFullModule)
                        {
                            // Whole-module inputs. Each enabled port (FreigabeEuI) reads its bit
                            // at index MAddress - 1, so port address 1 reads bit 0. A port's
                            // Current is written only when it has no value yet or its bit has
                            // changed.
                            AnyModulMfc modul = port.Modul;
                            for (int i = 0; i < modul.PortListMfc.Values.Length; i++)
                            {
                                BasicPortBaseMfc iPort = (BasicPortBaseMfc)modul.PortListMfc.Values[i];
                                if (iPort != null && iPort.FreigabeEuI)
                                {
                                    int instanceBit = iPort.MAddress - 1;
                                    Double value = instance.GetAsBoolean(instanceBit);
                                    if (iPort.Current.Value.HasValue == false || value != iPort.Current.Value.Value)
                                    {
                                        if (forceTrace)
                                        {
                                            LogMfc.Debug("FastDPortBit: " + instanceBit + " --> " + value + " --> Modu: " + modul.Address + "  --> Port: " + iPort.Name);
                                        }
                                        iPort.Current.Value = value;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Analog path. A non-zero err skips the value handling here and is
                            // mapped to a null reason further down.
                            DoubleN ioBufferValue = (DoubleN)instance.GetAsDouble(out err);
                            if (err == 0)
                            {
                                // Custom temperature ports convert the raw value through their
                                // scale list, which needs at least two points. With fewer points
                                // the value becomes DeviceNotConfigured.
                                TemperaturePortCustomMfc futPort = port as TemperaturePortCustomMfc;
                                if (futPort != null && ioBufferValue.HasValue)
                                {
                                    if (futPort.ScaleList.Count > 1) {
                                        DoubleN newMe = futPort.ScaleList.ConvertLine(ioBufferValue.Value, port.Current.DecimalPlaces);
                                        if (port.Trace)
                                        {
                                            LogMfc.Debug("ConvertLine-Zeitzeichenempfänger: " + newMe.Value + " ändert " + ioBufferValue.ToString());
                                        }
                                        ioBufferValue = newMe;
                                    }
                                    else
                                    {
                                        ioBufferValue = (DoubleN)NullReasons.DeviceNotConfigured;
                                    }
                                }
                                if (ioBufferValue.HasValue)
                                {
                                    // The port's calibration is added after any conversion. A
                                    // result outside the connector's Min..Max becomes
                                    // ValuerOutOfRange instead of the value. With Min 0, Max 100,
                                    // a reading of 99.5 and a calibration of 1, the sum 100.5 is
                                    // rejected.
                                    DoubleN kalibrieung = port.GetKalibri();
                                    if (kalibrieung != (DoubleN)null && kalibrieung.HasValue)
                                    {
                                        ioBufferValue += kalibrieung.Value;
                                    }

                                    if (ioBufferValue.Value < connector.Min || ioBufferValue.Value > connector.Max)
                                    {
                                        connector.Value = (DoubleN)NullReasons.ValuerOutOfRange;
                                    }
                                    else
                                    {
                                        connector.Value = ioBufferValue;
                                    }
                                }
                            }
                        }
                        // err codes from GetAsDouble map to null reasons: 1 and 128 to
                        // ValuerOutOfRange, 2 to ModulTimeout, 32 and 64 to NotWriteable, 4 to
                        // DeviceDefect, 16 to MonitoringTimeout, and anything else to UnknowError.
                        // Only exact values match, so a combined value such as 3 falls into the
                        // last case.
                        if (err > 0)
                        {
                            if (err == 1 || err == 128)
                            {
                                connector.Value = NullReasons.ValuerOutOfRange;
                            }
                            else if (err == 2)
                            {
                                connector.Value = NullReasons.ModulTimeout;
                            }
                            else if (err == 32 || err == 64)
                            {
                                connector.Value = NullReasons.NotWriteable;
                            }
                            else if (err == 4)
                            {
                                connector.Value = NullReasons.DeviceDefect;
                            }
                            else if (err == 16)
                            {
                                connector.Value = NullReasons.MonitoringTimeout;
                            }
                            else
                            {
                                connector.Value = NullReasons.UnknowError;
                            }
                            if (forceTrace)
                            {
                                LogMfc.Debug("Port: " + port.Name + " --> key: " + key.ToString() + "--> IOBufferValue: " + connector.Value.ToString() + " --> ERR: " + err.ToString("X"));
                            }
                        }
                        else
                        {
                            if (forceTrace)
                            {
                                if (connector.Value.HasValue)
                                {
                                    LogMfc.Debug("Port: " + port.Name + " --> key: " + key.ToString() + "]: " + connector.Value.Value);
                                }
                                else
                                {
                                    LogMfc.Debug("Port: " + port.Name + " --> key: " + key.ToString() + "--> IOBufferValue: " + connector.Value.ToString());
                                }
                            }
                        }

                        // A successful read returns OK even when the connector now holds a null
                        // reason, because the error is carried in the connector value.
                        return ResultInfo.OK;
                    }
                    else
                    {
                        ResultInfo r = new ResultInfo(SystemMessageId.PortGetValueFailed, new String[] { "PLCnext Error" });
                        return r;
                    }
                }
                finally
                {
                    MonitorExt.Exit2(myLock, port);
                }
                #endregion
            }
            else
            {
                // A missing key is logged on every call, regardless of trace, and OK is returned
                // below.
                LogMfc.Debug("Port: " + port.Name + " --> key: " + key.ToString() + " nicht verfügbar");
            }
            return ResultInfo.OK;

        }

        /// <summary>
        /// A key counts as present only when its context exists and has a non-zero GdsBuffer. A
        /// stored context without that buffer is treated like a missing one.
        /// </summary>
        private static bool KeyInputHas(int key)
        {
            return mpInputDatas.ContainsKey(key) && mpInputDatas[key] != null && mpInputDatas[key].GdsBuffer != NULLIntPtr;
        }

        /// <summary>
        /// Same test against the output map. InitializeModul checks both maps before it adds a
        /// port's contexts.
        /// </summary>
        private static bool KeyOutputHas(int key)
        {
            return mpOutputDatas.ContainsKey(key) && mpOutputDatas[key] != null && mpOutputDatas[key].GdsBuffer != NULLIntPtr;
        }

        /// <summary>
        /// Computes the expected reply length from the command just built: byte 1 is the function
        /// code, and bytes 4 and 5 hold the quantity, high byte first. Bit reads (1, 2) expect 3 +
        /// 2 + ceil(n/8) bytes, so 10 coils give 7. Register reads (3, 4) expect 3 + 2 + 2n, so 10
        /// registers give 25. Writes 5, 6 and 16 expect 8. Any other function falls back to the
        /// given size.
        /// </summary>
        private static int ExtractSizeFromMbusProtocolLength(byte[] resultModbus, int size)
        {
            int result = 3;
            switch (resultModbus[1])
            {
                case 1:
                case 2:
                    Int32 numberBit = resultModbus[5] + resultModbus[4] * 256;
                    result += 2 + (numberBit + 7) / 8;
                    break;
                case 3:
                case 4:
                    Int32 numberReg = resultModbus[5] + resultModbus[4] * 256;
                    result += 2 + numberReg * 2;
                    break;
                case 5:
                case 6:
                case 16:
                    result += 5;
                    break;
                default:
                    result = size;
                    break;
            }
            return result;
        }





        /// <summary>
        /// Reads meter data for one C field. For CFMU it first sends an application reset, falling
        /// back to a short frame with control 0x40 when that gets no reply. Unless a long message
        /// has already arrived, it requests data with 0x7b, then keeps requesting with alternating
        /// 0x5b and 0x7b while the device flags more records. A missing reply returns the empty
        /// result. Other C fields are sent as a single request, and parsed data fills address, id,
        /// medium and the configured values.
        /// </summary>
        private static MBusMeterData MBusGetMeterData(ArpPlcIoContext instance, MBusPortMfc port, CFields cID)
        {
            MBusMeterData result = new MBusMeterData();
            Boolean debug = port.Trace;
            VariableDataResponse DataLongFrame = null;
            UInt16 address = port.MAddress;

            if (cID == CFields.CFMU)
            {
                if (debug)
                {
                    LogMfc.Debug("MBus Request-CFMU_SND_NK: MAdresse: " + address.ToString());
                }
                // Let's test with MBus-Module CF50
                LPDU response = MBusSendApplicationReset(instance, address, 0, debug);
                if (response == null)
                {
                    LogMfc.Debug("MBus Request-CFMU_SND_NK: MAdresse: " + address.ToString() + " --> Keine Antwort auf Normales NK");
                    if (debug)
                    {
                        LogMfc.Debug("MBus Request-FCB: MAdresse: " + address.ToString());
                    }

                    // The 0x40 short frame is the second try. A reply other than a single
                    // character is only logged, and response keeps whatever was returned.
                    response = MBusSendLPDUMessage(instance, address, 0x40, debug);
                    if (response == null || response.GetMsgType() != LPDU.MSG_TYPE.SIMPLE_CHAR)
                    {
                        LogMfc.Debug("MBus Request-FCB: MAdresse: " + address.ToString() + " --> Keine Antwort auf Normales NK");
                    }
                }
                // Any reply other than a long message, whether none or a single character, takes
                // the request route. A long-message reply to the reset is parsed directly as
                // variable data.
                if (response == null || response.GetMsgType() != LPDU.MSG_TYPE.LONG_MSG)
                {
                    Int32 fcb = 0x5b; // toggles between 0x7b and 0x5b
                    if (debug)
                    {
                        LogMfc.Debug("MBus Request-FCB-Frame: MAdresse: " + address.ToString());
                    }
                    // Now after a simple-character-message we try the long message request. but with fcb flag in the control filed
                    DataLongFrame = MBusSendRequestMessage(instance, address, 0x7b, debug);
                    if (DataLongFrame == null)
                    {
                        LogMfc.Debug("MBus Request-ACD: MAdresse: " + address.ToString() + " --> Keine Antwort mit NK-FCB");
                        // Returning here yields an MBusMeterData with MeterValues unset, which
                        // GetPortValue treats as no data.
                        return result;
                    }
                    //we Try to comlete the frame, and collect all the data of the device in modern ones they can have more than one "paket" of data
                    // after a long-message. We can detect the "more data"-bit (0x10) and we will find the 0x5b-bit in the Control-Field

                    Int32 count = 20;
                    // Follow-up requests stop when the device no longer sets the more-records
                    // flag, or after 20 rounds. Each answer is appended to the first frame, and a
                    // missing answer abandons everything collected so far.
                    while (DataLongFrame.ReadMoreDataRecords && count > 0)
                    {
                        count--;
                        if (debug)
                        {
                            LogMfc.Debug("MBus Request-FCB-Frame: MAdresse: " + address.ToString() + " --> Devie has more Datapackages");
                        }
                        VariableDataResponse DataMoreRecords = MBusSendRequestMessage(instance, address, fcb, debug);
                        if (DataMoreRecords == null)
                        {
                            LogMfc.Debug("MBus Request-ACD: MAdresse: " + address.ToString() + " --> DataMoreRecords");
                            return result;
                        }
                        DataLongFrame.Append(DataMoreRecords);
                        // Toggle FCB for next Request
                        if (fcb == 0x5b)
                        {
                            fcb = 0x7b;
                        }
                        else
                        {
                            fcb = 0x5b;
                        }
                    }
                }
                else
                {
                    // Let's try wirh MBus-Module CF200
                    try
                    {
                        if (debug)
                        {
                            LogMfc.Debug("MBus Request-SingleCFField-MyMBUSParse-CF200: MAdresse: " + address.ToString() + " --> Modul CF200");
                        }
                        // If Parse throws, the exception is logged and the DataLongFrame already
                        // constructed is still processed below.
                        DataLongFrame = new VariableDataResponse((byte)address);
                        DataLongFrame.Parse(response.GetAPDU());
                        if (debug)
                        {
                            LogMfc.Debug("MBus Request-SingleCFField-Output: " + DataLongFrame.ToString());
                        }
                    }
                    catch (Exception exc)
                    {
                        LogMfc.DebugExc("MBus Request-SingleCFField-MyMBUSParse-CF200: MAdresse: " + address.ToString() + " --> Modul CF200", exc);
                    }

                }

            }
            else
            {
                // Other CTL-Field-Requests, do it faster
                if (debug)
                {
                    LogMfc.Debug("MBus Request-SingleCFField (faster): MAdresse: " + address.ToString() + " CFILED " + cID.ToString());
                }
                // Non-CFMU fields go straight to one request, using the field value itself as the
                // control byte.
                DataLongFrame = MBusSendRequestMessage(instance, address, (byte)cID, debug);
            }

            // Blocks are parsed first. The header fields are then copied as strings, and the
            // values are extracted by the port's configured field ids.
            if (DataLongFrame != null)
            {
                if (debug)
                {
                    LogMfc.Debug("MBus DatenParseInMyMail");
                }
                MBusMeterDataParse(DataLongFrame, debug);
                if (debug)
                {
                    LogMfc.Debug("MBusDataLongFrame.ToString(): " + DataLongFrame.ToString());
                }
                result.MeterAdress = DataLongFrame.Address.ToString();
                result.MeterID = DataLongFrame.GetMeterIDString();
                result.MeterMedium = DataLongFrame.DeviceType.ToString();

                if (debug)
                {
                    LogMfc.Debug("Debug: Start-Fill-Results:");
                }
                result.MeterValues = MBusGetCValues(port.Config, debug, DataLongFrame);
            }

            return result;
        }

        // Sends an application reset (SND_UD, CI 0x50) with an optional data byte
        private static LPDU MBusSendApplicationReset(ArpPlcIoContext instance, Int32 address, byte? data, bool forceTrace)
        {
            // Any exception while building or sending is logged with its stack trace and becomes a
            // null reply, which MBusGetMeterData treats like no answer.
            try
            {
                if (data.HasValue)
                {
                    // With a data byte, the frame carries one byte after CI; without one, it holds
                    // just C, A and CI.
                    return MBusSendLongFrame(instance, address, 0x53, 0x50, 1, new byte[] { data.Value }, forceTrace);
                }
                return MBusSendLongFrame(instance, address, 0x53, 0x50, 0, null, forceTrace);
            }
            catch (Exception exc)
            {
                LogMfc.Debug("MBusSendApplicationReset-Fehler: " + exc.Message + " --> " + exc.StackTrace);
            }
            return null;
        }

        // Setup a MBus long frame (0x68 L L 0x68 C A CI data CS 0x16) and send it
        private static LPDU MBusSendLongFrame(ArpPlcIoContext instance, Int32 address, Int32 control, Int32 ci, Int32 length, byte[] data, bool forceTrace)
        {
            // The frame is data length + 9 bytes: four header bytes, C, A, CI, the data, the
            // checksum and the stop byte. Both L bytes hold data length + 3, counting C, A, CI and
            // the data. The checksum is the low byte of the sum from C through the last data byte:
            // control 0x53, address 5, CI 0x50 and one data byte 0 give 0xA8. A null data array is
            // fine with length 0, because the copy loop then does not run.
            byte[] outMessage = new byte[length + 9];
            outMessage[0] = 0x68;
            outMessage[1] = (byte)(length + 3);
            outMessage[2] = (byte)(length + 3);
            outMessage[3] = 0x68;
            outMessage[4] = (byte)control;
            outMessage[5] = (byte)address;
            outMessage[6] = (byte)ci;
            for (Int32 d = 0; d < length; d++)
            {
                outMessage[7 + d] = data[d];
            }
            Int32 checksum = 0;
            for (Int32 c = 4; c < length + 7; c++)
            {
                checksum += outMessage[c];
            }
            outMessage[length + 7] = (byte)checksum;
            outMessage[length + 8] = 0x16;

            // Up to two send attempts. The first reply that parses into an LPDU is returned, and
            // null is returned after both attempts fail.
            for (Int32 i = 0; i < 2; i++)
            {
                String Info = "MBusSendLongFrame: " + (i + 1) + " --> Adr: " + address + " ";
                if (forceTrace)
                {
                    LogMfc.Debug(Info + "Function: " + control.ToString("X") + " CI: " + ci.ToString("X") + " Length: " + length.ToString());
                }
                bool ok;
                bool ok3;
                byte[] inMessage = ArpSystemModule.SendAndReceiveMBUS(instance, outMessage, (uint)outMessage.Length, forceTrace, out ok, out ok3);
                // The ok and ok3 flags from the exchange decide in MBusAnswerParse whether more
                // bytes may be fetched.
                LPDU result = MBusAnswerParse(instance, inMessage, forceTrace, ok, ok3, Info);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private static LPDU MBusSendLPDUMessage(ArpPlcIoContext instance, Int32 address, Int32 function, bool forceTrace)
        {
            for (Int32 i = 0; i < 2; i++)
            {
                String Info = "MBusSendLPDUMessage: " + (i + 1) + " --> Adr: " + address + " ";
                if (forceTrace)
                {
                    LogMfc.Debug(Info + "Function: " + function.ToString("X"));
                }
                // Short frame: start byte, C, A, their byte-truncated sum as checksum, and stop
                // byte. Function 0x7b to address 1 gives checksum 0x7c, while 0x7b + 0xA0 = 0x11B
                // is cut to 0x1B. The frame is rebuilt on each attempt.
                byte[] outMessage = new byte[] { 0x10, (byte)function, (byte)address, (byte)(function + address), 0x16 };
                bool ok;
                bool ok3;
                byte[] inMessage = ArpSystemModule.SendAndReceiveMBUS(instance, outMessage, (uint)outMessage.Length, forceTrace, out ok, out ok3);
                LPDU result = MBusAnswerParse(instance, inMessage, forceTrace, ok, ok3, Info);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Finds the first start byte and validates the frame that begins there. A long frame is
        /// checked step by step, fetching more bytes as needed: L must be at least 3, the repeated
        /// L must match, the fourth byte must be 0x68, and the total length is L + 6, so L = 4
        /// gives 10 bytes. A short frame is 5 bytes and a single character 0xE5 is 1. Other start
        /// bytes give length 0 and no LPDU.
        /// </summary>
        private static LPDU MBusAnswerParse(ArpPlcIoContext instance, byte[] inMessage, bool forceTrace, bool ok, bool ok3, String Info)
        {
            LPDU result = null;
            Int32 startPos = MBusSearchLPDUStart(inMessage);
            if (forceTrace)
            {
                LogMfc.TraceBytes(inMessage, Info + " - Answer " + MessageToString(ok, ok3, startPos));
            }
            // The loop ends when the receive reports failure, when ok3 turns false, or when a
            // start byte appears.
            while (ok && ok3 && startPos < 0)
            {
                inMessage = ArpSystemModule.ReceiveMoreMBUS(instance, new byte[] { }, 1, forceTrace, ref ok3, out ok);
                startPos = MBusSearchLPDUStart(inMessage);
                if (forceTrace)
                {
                    LogMfc.TraceBytes(inMessage, Info + " - More Answer " + MessageToString(ok, ok3, startPos));
                }
            }
            // Parsing proceeds only with a successful transfer and a found start byte. A missing
            // start or a failed transfer is logged, and null is returned.
            if (ok && startPos >= 0)
            {
                Int32 len = 0;
                byte ch = inMessage[startPos];
                switch (ch)
                {
                    case 0x68:
                        // read length from 0x68 header
                        if (forceTrace)
                        {
                            LogMfc.Debug(Info + " -- found 0x68");
                        }
                        // Each header byte is fetched before it is read. If the receive fails, the
                        // switch is left with len still 0, so no LPDU is built.
                        EnsureByteArray(instance, forceTrace, ref inMessage, ref ok, ref ok3, startPos + 1);
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + " step-1: expanded to: " + MessageToString(ok, ok3, startPos));
                        }
                        if (!ok)
                        {
                            break;
                        }
                        // A length below 3 cannot hold C, A and CI, so parsing ends with null.
                        byte length = inMessage[startPos + 1];
                        if (length < 3)
                        {
                            LogMfc.Debug(Info + "--> length too small: " + length.ToString("X"));
                            return result;
                        }
                        EnsureByteArray(instance, forceTrace, ref inMessage, ref ok, ref ok3, startPos + 2);
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + " step-2 expanded to: " + MessageToString(ok, ok3, startPos));
                        }
                        if (!ok)
                        {
                            break;
                        }
                        byte copyOfLength = inMessage[startPos + 2];
                        if (copyOfLength != length)
                        {
                            LogMfc.Debug(Info + "--> copy Of length different: " + length.ToString("X") + " != " + copyOfLength.ToString("X"));
                            return result;
                        }
                        EnsureByteArray(instance, forceTrace, ref inMessage, ref ok, ref ok3, startPos + 3);
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + " step-3 expanded to: " + MessageToString(ok, ok3, startPos));
                        }
                        if (!ok)
                        {
                            break;
                        }
                        byte shouldBe0x68 = inMessage[startPos + 3];
                        if (shouldBe0x68 != 0x68)
                        {
                            LogMfc.Debug(Info + "--> returned value different: " + shouldBe0x68.ToString("X"));
                            return result;
                        }
                        // The total long-frame length is L plus the four header bytes, the
                        // checksum and the stop byte. The buffer is extended so that its last
                        // index, startPos + len - 1, exists.
                        len = (length & 0xff) + 6;
                        EnsureByteArray(instance, forceTrace, ref inMessage, ref ok, ref ok3, startPos + len - 1);
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + " step-len expanded to: " + MessageToString(ok, ok3, startPos));
                        }
                        break;

                    case 0x10:
                        if (forceTrace)
                        {
                            LogMfc.Debug(Info + " -- found 0x10");
                        }
                        /*
                        0x10
                        C Field
                        A Field
                        Checksum(C + A)
                        0x16
                        */
                        len = 5;
                        // Short frames always span five bytes from the start byte.
                        EnsureByteArray(instance, forceTrace, ref inMessage, ref ok, ref ok3, startPos + len - 1);
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + " - System-Wide-Request " + MessageToString(ok, ok3, startPos));
                        }
                        break;

                    default:
                        // A single character has no checksum or stop byte, so a length of 1
                        // suffices.
                        if (ch == 0xe5)
                        {
                            /*
                                C Field SINGLE_CHARACTER
                                hex 0E5 for SINGLE CHARACTER Frame
                                No Ckecksum or Stop Character
                            */
                            len = 1;
                            if (forceTrace)
                            {
                                LogMfc.Debug(Info + " -- found SimpleCharacterMessage");
                            }
                        }
                        else
                        {
                            LogMfc.Debug(Info + " UnknownHeader: " + inMessage[startPos].ToString("X"));
                        }
                        break;
                }
                if (ok && startPos >= 0 && len > 0)
                {
                    try
                    {
                        if (forceTrace)
                        {
                            LogMfc.TraceBytes(inMessage, Info + "--> " + MessageToString(ok, ok3, startPos));
                        }
                        // Exactly len bytes from the start position form the LPDU; bytes outside
                        // that span are not part of it.
                        result = new LPDU(ArrayExt.CopyFromByteArray(inMessage, startPos, len));
                        String sResult = result.Parse();
                        // An empty parse message means success. A non-empty one is logged as a
                        // parse error, yet the LPDU is returned either way.
                        if (sResult == "")
                        {
                            if (forceTrace)
                            {
                                LogMfc.Debug(Info + " Parse " + sResult);
                            }
                        }
                        else
                        {
                            LogMfc.Debug(Info + " ParseError: " + sResult);
                        }
                    }
                    catch (Exception exc)
                    {
                        LogMfc.DebugExc(Info + " ParseError", exc);
                    }
                }
                else if (forceTrace)
                {
                    LogMfc.TraceBytes(inMessage, Info + " --> " + MessageToString(ok, ok3, startPos));
                }
            }
            else if (startPos < 0)
            {
                LogMfc.Debug(Info + " --> startPos: -1");
            }
            if (!ok)
            {
                LogMfc.Debug(Info + " --> Not OK");
            }
            return result;
        }
        /// <summary>
        /// Formats the transfer flags for logs. Callers pass the start position as the number.
        /// </summary>
        private static string MessageToString(bool ok, bool ok3, Int32 len)
        {
            return (ok ? "(OK)" : "(Fail)") + ((ok3) ? "(Found)" : "(NotFound)") + " len=" + len.ToString();
        }
        /// <summary>
        /// Requests more bytes only when position lies beyond the buffer, passing position + 1 as
        /// the length. ok and ok3 are updated by the receive, and callers check ok before indexing
        /// further.
        /// </summary>
        private static void EnsureByteArray(ArpPlcIoContext instance, bool forceTrace, ref byte[] inMessage, ref bool ok, ref bool ok3, Int32 position)
        {
            if (position >= inMessage.Length)
            {
                inMessage = ArpSystemModule.ReceiveMoreMBUS(instance, inMessage, (uint)position + 1, forceTrace, ref ok3, out ok);
            }
        }
        /// <summary>
        /// Returns the index of the first byte listed in LPDU.STARTZEICHEN, or -1 for a null buffer
        /// or one without a start byte. Bytes before that index are ignored by MBusAnswerParse.
        /// </summary>
        private static Int32 MBusSearchLPDUStart(Byte[] LPDU_ST)
        {
            if (LPDU_ST == null)
            {
                return -1;
            }
            for (Int32 i = 0; i < LPDU_ST.Length; i++)
            {
                if (LPDU.STARTZEICHEN.Contains(LPDU_ST[i]))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Parses every data block in place. A non-empty parse message is logged and sent as a
        /// trace message. An exception in one block is logged and does not stop the remaining
        /// blocks.
        /// </summary>
        private static void MBusMeterDataParse(VariableDataResponse theData, Boolean forceTrace)
        {
            if (forceTrace)
            {
                LogMfc.Debug("MBusMeterDataParse");
            }
            Int32 b;

            VariableDataBlock[] db = theData.GetVariableDataBlocks();
            if (forceTrace)
            {
                LogMfc.Debug("Debug: db.Length: " + db.Length + " Anzahl Datenblöcke empfangen --> durchgehen");
            }
            for (b = 0; b < db.Length; b++)
            {
                try
                {
                    String StrParse = db[b].Parse(forceTrace);
                    if (StrParse != string.Empty)
                    {
                        LogMfc.Debug("Debug: " + b + " StrParse: " + StrParse);
                        MsgMfc.SendTraceMessage(null, StrParse);
                    }
                    else if (forceTrace)
                    {
                        if (forceTrace)
                        {
                            LogMfc.Debug("Debug: " + b + " Block empfangen und geparst");
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogMfc.DebugExc("Debug: " + b + " Debug-Error:", exc);
                    MsgMfc.SendTraceMessage(null, "Exception: " + exc.Message);
                }
            }
        }
        // ********************************************************** MBusGetValues
        // In:	connectorConfig		Konfiguration mit den Feld-IDs

        // Out:	Values[]		Values from telegram in EZC-Values


        private static double[] MBusGetCValues(MBusPortConfig connectorConfig, Boolean debug, VariableDataResponse theData)
        {
            // Collects one field id per entry of the config's Array, taken from Items at the same
            // index, and looks them up in the parsed frame.
            Int32[] Ids = new Int32[connectorConfig.Array.Length];
            for (Int32 i = 0; i < connectorConfig.Array.Length; i++)
            {
                Ids[i] = connectorConfig.Items[i].Id;
            }
            return MBusGetValues(theData, Ids, debug);
        }
        // Funktion zum herausfiltern der einzelnen werte (Aus dem Temperatur-Feld kommt Temperatur-Wert raus!	)
        // In:	Ids					Field identifier / Nummer des Eintrags im Datenfeld > 0 (1..x)
        //						IDs are identfying the requested datafield in the longframe
        //

        // Out:	Values[]	Values from telegram in EZC-Values, -1 if not available
        private static double[] MBusGetValues(VariableDataResponse theData, Int32[] Ids, Boolean debug)
        {
            double[] values = new double[Ids.Length];

            VariableDataBlock[] db = theData.GetVariableDataBlocks();

            for (Int32 i = 0; i < Ids.Length; i++)
            {
                Int32 id = Ids[i] - 1; // sonst gibt's aus 1 ein 0 => MinderWert
                if (db.Length > id)
                {
                    try
                    {
                        values[i] = Convert.ToDouble(db[id].OutputData);
                        if (debug)
                        {
                            LogMfc.Debug(values[i].ToString());
                        }
                    }
                    catch
                    {
                        values[i] = -1;
                        if (debug)
                        {
                            LogMfc.Debug(values[i].ToString());
                        }
                    }
                }
                else
                {
                    values[i] = -1;
                    if (debug)
                    {
                        LogMfc.Debug(values[i].ToString());
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Sends one short-frame request with the given control byte and parses a long-message
        /// reply as variable data. The loop body runs at most once, because count reaches 1 after
        /// the first pass. With no reply, or a reply that is not a long message, null is returned.
        /// If parsing throws, the exception is logged and the partly filled object is returned.
        /// </summary>
        private static VariableDataResponse MBusSendRequestMessage(ArpPlcIoContext instance, Int32 adr, Int32 cmd, bool debug)
        {
            bool resultBool = false;
            Int32 count = 0;
            VariableDataResponse data = null;
            while (!resultBool && count < 1)
            {
                count++;
                if (debug)
                {
                    LogMfc.Debug("MBus Request-Message: serial number = " + adr + " c_field = " + cmd.ToString());
                }
                LPDU serverResponse = MBusSendLPDUMessage(instance, adr, cmd, debug);
                if (serverResponse == null)
                {
                    LogMfc.Debug("MBus Request-Message: counter: " + count + " --> Keine Antwort von: " + adr);
                }
                else if (serverResponse.GetMsgType() == LPDU.MSG_TYPE.LONG_MSG)
                {
                    try
                    {
                        if (debug)
                        {
                            LogMfc.Debug("MBus Request-MyMBUSParse-CF-XXX: MAdresse: " + adr + " --> Modul CF200");
                        }
                        data = new VariableDataResponse((byte)adr);
                        data.Parse(serverResponse.GetAPDU());
                    }
                    catch (Exception exc)
                    {
                        LogMfc.DebugExc("MBus Request-MyMBUSParse-CF-XXX: MAdresse: " + adr + " --> Modul CF200", exc);
                    }
                }
                if (data != null)
                {
                    if (debug)
                    {
                        LogMfc.Debug("MBus Request-Message: counter: " + count + " --> Adresse: " + adr + " --> Daten empfangen");
                    }
                    resultBool = true;
                    return data;
                }
                LogMfc.Debug("MBus Request-Message: counter: " + count + " --> Adresse: " + adr + " --> Keine Antwort mit NK-FCB");
            }
            return data;
        }

        /// <summary>
        /// When the running result says stop, the connector gets CommandNotPossible and the result
        /// passes through unchanged. Otherwise the value is divided by Scale when scaling is
        /// allowed and Scale is not 1, so 2500 with Scale 10 gives 250. An out-of-range value sets
        /// ValuerOutOfRange and adds a ValueOutOfRange message to the returned result.
        /// </summary>
        private static ResultInfo CalcPortValue(PortConnector connector, double val, ResultInfo result, Boolean debug)
        {
            // Der Wert ist erfolgreich empfangen worden. Nun wird er für den EczConnector aufbereitet.
            if (result.MustStop)
            {
                // Pin wird auf Fehler gesetzt.
                connector.SetValueFromPin(NullReasons.CommandNotPossible, debug);
                return result;
            }
            else
            {
                if (connector.CanScale && connector.Scale != 1)
                {
                    val = val / connector.Scale;
                }
                if (val < connector.Min || val > connector.Max)
                {
                    connector.SetValueFromPin(NullReasons.ValuerOutOfRange, debug);
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ValueOutOfRange, new String[] { val.ToString(), connector.Port.GetModulInfo() }, true));
                }
                else
                {
                    connector.SetValueFromPin(val, debug);
                }
                return result;
            }

        }

        /// <summary>
        /// Divides the raw value by the config divisor and adds an optional calibration. Values
        /// outside Min..Max but within the port's tolerance are clamped to the nearest bound, and
        /// values beyond it become ValuerOutOfRange. With Min 0, Max 100, an upper tolerance of 5
        /// and divisor 10, raw 1030 gives 103 and is stored as 100, while raw 1060 gives 106 and is
        /// rejected. A value without HasValue is passed through unchanged.
        /// </summary>
        private static void SetValue(DoubleN result, ModbusPortConfigItem configItem, PortConnector connector, BasicPortBaseMfc port, DoubleN kalibrieung)
        {
            if (result.HasValue)
            {
                Double val = result.Value / configItem.Divisor;


                if (port.Trace)
                {
                    LogMfc.Debug(String.Format("Info: ModulAdr: {0} OblerioInputAdr: {1} FC-Read: {2} Result(raw): {3} --> from {4} to {5} --> Is: {6}", port.Modul.Address, configItem.RegisterIDOblerioInput, configItem.FunctionRead, result, connector.Min, connector.Max, val));
                }
                if (kalibrieung != (DoubleN)null && kalibrieung.HasValue)
                {
                    val += kalibrieung.Value;
                }
                if (val > connector.Max || val < connector.Min)
                {
                    if (val < connector.Min - connector.Port.OutOfRangeToleranceDown || val > connector.Max + connector.Port.OutOfRangeToleranceUp)
                    {
                        connector.SetValueFromPin(NullReasons.ValuerOutOfRange, port.ReadBeforeWrite);
                    }
                    else if (val < connector.Min)
                    {
                        connector.SetValueFromPin(connector.Min, port.ReadBeforeWrite, true);
                    }
                    else if (val > connector.Max)
                    {
                        connector.SetValueFromPin(connector.Max, port.ReadBeforeWrite, true);
                    }
                }
                else
                {
                    connector.SetValueFromPin(val, port.ReadBeforeWrite, true);
                }
            }
            else
            {
                connector.SetValueFromPin(result, port.ReadBeforeWrite, true);
            }
        }

        /// <summary>
        /// Reads into the port's own Current connector.
        /// </summary>
        public static ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
            
        }

        /// <summary>
        /// SetPortValue
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, PortConnector connector)
        {
            // Writes one connector value. The key always comes from port.Current, not from the
            // connector passed in. A missing key, a Modbus item without a write function or
            // without a value, and a plain output without a value all end in OK without writing.
            if (!ArpSystemModule.StateIsRunning)
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new String[] { "ArpSystemModule-Not Running" });
            }
            int key = CreateKey(port.Current);
            if (KeyOutputHas(key))
            {
                ArpPlcIoContext instance = mpOutputDatas[key];
                if (instance.IsComPort)
                {
                    if (port is ModbusPortMfc)
                    {
                        ModbusPortConfigItem configItem = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
                        if (configItem.FunctionWrite > 0 && connector.Value.HasValue)
                        {
                            // The value is multiplied by the divisor before encoding, the inverse
                            // of the division in SetValue: 12.5 with divisor 10 is sent as 125.
                            Double mybe = connector.Value.Value * configItem.Divisor;
                            byte address = (byte)port.MAddress;
                            MonitorExt.Enter2(myLock, port);
                            try
                            {
                                // A write reply must be exactly 7 bytes and echo the slave address
                                // and the write function code. Anything else, including a skipped
                                // send, is logged as faulty and sets Current to 0.
                                int resultLength = 7;
                                byte[] resultModbus = null;
                                UInt32 length;
                                ConnectModbusBase.CreateCommand(1, address, configItem, mybe, port.Trace, mbySetComPortArray, out length);

                                if (length > 0)
                                {
                                    bool ok;
                                    resultModbus = ArpSystemModule.SendAndReceiveMODBUS(instance, mbySetComPortArray, length, resultLength, out ok);
                                }

                                if (resultModbus != null && resultModbus.Length == resultLength && resultModbus[0] == address && resultModbus[1] == (byte)configItem.FunctionWrite)
                                {
                                    port.Current.Value = 100;
                                    return ResultInfo.OK;
                                }
                                else
                                {
                                    LogMfc.TraceBytes(resultModbus, "ResultModbus FEHLERHAFT");
                                    port.Current.Value = 0;
                                    return new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "Zurückgegebenes Array falsch: " + configItem.RegisterID + " ModulNr: " + port.Modul.Address }, true);
                                }
                            }
                            finally
                            {
                                MonitorExt.Exit2(myLock, port);
                            }
                        }
                    }
                    else
                    {
                        // Serial contexts other than Modbus cannot be written through this path,
                        // so the port is marked NotWriteable.
                        port.Current.Value = NullReasons.NotWriteable;
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new String[] { "ResultModbus: ModulNr: " + port.Modul.Address }, true);
                    }
                }
                else
                {
                    if (connector.Value.HasValue)
                    {
                        // The value is placed in the context's buffer before the lock is taken,
                        // and the write happens under the lock. Diagnose runs first, and the write
                        // only happens while the controller is running.
                        instance.SetAsDouble(connector.Value.Value);
                        MonitorExt.Enter2(myLock, port);
                        try
                        {
                            ArpSystemModule.Diagnose();
                            if ((ArpSystemModule.IsRunning && ArpSystemModule.WriteIoBuffer(instance)))
                            {
                                // Outputs created with a readback context, as for the analog
                                // output modules, read that input after a successful write. A
                                // failed readback is reported as PortGetValueFailed even though
                                // the write itself succeeded.
                                if (instance.Inp != null)
                                {
                                    if (ArpSystemModule.ReadIoBuffer(instance.Inp))
                                    {
                                        if (Trace || port.Trace)
                                        {
                                            LogMfc.TraceBytes(instance.Inp.IoBuffer, "OutputValue");
                                        }
                                        int error;
                                        instance.Inp.GetAsDouble(out error);
                                    }
                                    else
                                    {
                                        return new ResultInfo(SystemMessageId.PortGetValueFailed, new String[] { "PLCnext Error" });
                                    }
                                }
                                return ResultInfo.OK;

                            }
                            else
                            {
                                return new ResultInfo(SystemMessageId.PortSetValueFailed, new String[] { "PLCnext Error" });
                            }
                        }
                        finally
                        {
                            MonitorExt.Exit2(myLock, port);
                        }
                    }
                    else if (Trace || port.Trace)
                    {
                        LogMfc.Debug("SetPortValue Port: " + port.Name + " --> key: " + key.ToString() + " --> kein Wert");
                    }
                }
            }
            else if (Trace || port.Trace)
            {
                LogMfc.Debug("SetPortValue Port: " + port.Name + " --> key: " + key.ToString() + " nicht verfügbar");
            }
            return ResultInfo.OK;

        }

        /// <summary>
        /// Writes the value of the port's own Current connector.
        /// </summary>
        public static ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }        
    }

}
