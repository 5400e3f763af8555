/*
 * Base for OCPP message processors. It links one processor to one charge point in both directions
 * and turns JSON arrays queued on that charge point into strings ready to send. It also offers a
 * static factory that loads a WebSocket client listener type from a library in the application
 * directory. The loaded type is cached in a static field under a static lock, so the library
 * search runs once per process until it succeeds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.MessageBase;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/* Depend on Nuget => PM> Install-Package Newtonsoft.Json */

namespace Velvodor.OCPP16
{
    public abstract class OCPP_ProcessorBase : IDisposable
    {
        protected const char HttpPathDelimiter = '/';
        protected readonly char[] HttpPathDelimiters = new char[] { HttpPathDelimiter };
        public const string HttpProtOcpp16 = "ocpp1.6";

        protected string _clientSocketKey;
        protected string _serverSocketKey;
        protected string _uri;

        protected CancellationToken _token;

        private IOCPP_ChargingPoint _chargingPoint;

        /// <summary>
        /// Do not call directly from outside the library
        /// </summary>
        /// <param name="chargePoint"></param>
        private void SetChargePoint(IOCPP_ChargingPoint chargePoint)
        {
            _chargingPoint = chargePoint;
        }

        protected bool _traceClient;
        protected bool _traceServer;

        /// <summary>
        /// The charge point must be non-null, because its Processor is set to this instance right
        /// away; a null argument throws NullReferenceException.
        /// </summary>
        public OCPP_ProcessorBase(IOCPP_ChargingPoint chargePoint)
        {
            SetChargePoint(chargePoint);
            ChargePoint.Processor = this;
        }

        public IOCPP_ChargingPoint ChargePoint
        {
            get
            {
                return _chargingPoint;
            }
            set
            {
                SetChargePoint(value);
                // Also points the new charge point back at this processor; the previous charge
                // point keeps its reference to this processor.
                value.Processor = this;
            }
        }

        /// <summary>
        /// Write-only; stored in _token for use by derived classes.
        /// </summary>
        public CancellationToken Token
        {
            set
            {
                _token = value;
            }
        }


        static Type _oCPP_WssClient_Type = null;
        static object lock_oCPP_WssClient_Type = new object();

        protected string GenerateWebSocketKey2(string clientKey)
        {
            // Computes the WebSocket handshake accept value: the client key with a fixed GUID
            // appended, encoded as UTF-8, hashed with SHA-1 and Base64-encoded; the 20-byte hash
            // always yields 28 characters.
            return Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(clientKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        }



        /// <summary>
        /// Only for client-side charge points: takes one message from ServerQueue and returns it as
        /// JSON text; returns null when the charge point is not a client, the queue is empty or
        /// serialization gives null.
        /// </summary>
        internal string DequeueClientMessage()
        {
            IOCPP_ChargingPointClient aClient = ChargePoint as IOCPP_ChargingPointClient;
            if (aClient != null)
            {
                JArray aInput;
                if (aClient.ServerQueue.TryDequeue(out aInput))
                {
                    string aText = JSON2String(aInput, "From External [Server=>Charge]");
                    if (aText != null)
                    {
                        if(ChargePoint.Trace)
                        {
                            LogOCPP.Debug(ChargePoint.ChargePointID + " = performing message HandleDequeue()");
                        }
                        return aText;
                    }
                }
            }
            return null;
               
        }

        /// <summary>
        /// Mirror of DequeueClientMessage for server-side charge points, reading ClientQueue
        /// instead.
        /// </summary>
        internal string DequeueServerMessage()
        {
            IOCPP_ChargingPointServer aServer = ChargePoint as IOCPP_ChargingPointServer;
            if (aServer != null)
            {
                JArray aInput;
                if (aServer.ClientQueue.TryDequeue(out aInput))
                {
                    string aText = JSON2String(aInput, "From External [Charge=>Server]");
                    if (aText != null)
                    {
                        if (ChargePoint.Trace)
                        {
                            LogOCPP.Debug(ChargePoint.ChargePointID + " = performing message DequeueServerMessage()");
                        }
                        return aText;
                    }
                }
            }
            return null;
        }


        public virtual void Dispose()
        {
            // Only drops this side of the link; the charge point's Processor still points to this
            // instance.
            SetChargePoint(null);
        }

        /// <summary>
        /// Uses default Json.NET settings; a null prefix suppresses the trace line, as do a null
        /// charge point or disabled tracing.
        /// </summary>
        public string JSON2String(JArray array, string prefix)
        {
            string aOutput = JsonConvert.SerializeObject(array);
            if (ChargePoint != null && ChargePoint.Trace && prefix != null)
            {
                LogOCPP.Debug(ChargePoint.ChargePointID + " = " + prefix + " " + aOutput);
            }
            return aOutput;
        }
        public static IOCPP_Listener GetOCPP_WssClient_FromAssembly(OCPP_Manager manager, OCPP_ConnectorBase connector, CreateNewChargePointDelegate createNewChargePointDelegate = null)
        {
            System.Threading.Monitor.Enter(lock_oCPP_WssClient_Type);
            try
            {
                // The search runs only while the cached type is null; if both libraries fail, the
                // TypeLoadException propagates out and the next call searches again.
                if (_oCPP_WssClient_Type == null)
                {
                    string aAssemblyPath;
                    Assembly aEntryAssembley = Assembly.GetEntryAssembly();
                    if (aEntryAssembley == null)
                    {
                        // aspnet fallback
                        aAssemblyPath = AppDomain.CurrentDomain.BaseDirectory;
                    }
                    else
                    {
                        aAssemblyPath = System.IO.Path.GetDirectoryName(aEntryAssembley.Location);
                    }

                    if (!TryLoadConnectorType(Constants.Dll_Connector_NET, Constants.Dll_Connector_NET_CLASS, aAssemblyPath))
                    {
                        // if not successful try on seconf option
                        if (!TryLoadConnectorType(Constants.Dll_Connector_OWIN, Constants.Dll_Connector_OWIN_CLASS, aAssemblyPath))
                            throw new TypeLoadException(@"Unknown Type of Connector");
                    }
                }
                try
                {
                    // The connector is cast to OCPP_ConnectorClient, so passing a server connector
                    // throws InvalidCastException here, which is caught and yields null, as does a
                    // missing matching constructor.
                    IOCPP_Listener aAssembliWssClient = Activator.CreateInstance(_oCPP_WssClient_Type, manager, (OCPP_ConnectorClient)connector, createNewChargePointDelegate) as IOCPP_Listener;
                    if (aAssembliWssClient != null)
                        return aAssembliWssClient;
                    LogOCPP.Debug("Get OCPP_ProcessorWssClient -> fail to Create Instance of " + _oCPP_WssClient_Type.FullName + " - try .net");
                }
                catch (Exception ex)
                {
                    LogOCPP.DebugExc("Fail to create instance of " + _oCPP_WssClient_Type.FullName, ex);
                }
                return null;
            }
            finally
            {
                System.Threading.Monitor.Exit(lock_oCPP_WssClient_Type);
            }
        }

        /// <summary>
        /// Loads the named library from path and looks up the class, storing the result in the
        /// static cache; returns true only when the type is found. The initial aTrace value appears
        /// only in the log if Path.Combine throws.
        /// </summary>
        private static bool TryLoadConnectorType(string filename, string classname, string path)
        {
            string aTrace = "Velvodor.OCPP16.OCPP_Processor_OWIN.dll";
            try
            {
                aTrace = System.IO.Path.Combine(path, filename);
                LogOCPP.Debug("Get OCPP_ProcessorWssClient try " + aTrace);
                _oCPP_WssClient_Type = Assembly.LoadFrom(aTrace).GetType(classname);
                if (_oCPP_WssClient_Type == null)
                {
                    LogOCPP.Debug("Get OCPP_ProcessorWssClient -> fail to GetType " + classname + " from " + aTrace);
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Get OCPP_ProcessorWssClient -> fail to LoadAssemblyAndCreateInstance " + classname + " from " + aTrace, ex);
            }
            return false;
        }
    }
}
