/*
 * Provides the connector layer between application connectors and OCPP charge points.
 * OCPP_ConnectorClient and OCPP_ConnectorServer differ in the ListenerKey they report, and
 * OCPP_Manager uses that key to decide which connectors share a listener. The server side also
 * caches accepted authorizations and runs a repeating timer that purges expired entries before
 * calling the subclass's StatusCheck. OCPP_Manager keeps registries of listeners, charge points
 * and enabled connectors, and every method that changes them holds lockManager through Monitor.
 * Because Monitor is reentrant, the nested calls to GetNotAssignedChargePoint, GetListener and
 * DisableConnector run on the same thread without blocking. Enabling a connector binds it to a
 * listener and assigns it to a registered charge point with the same ServerHostPathID; Register
 * makes the same match from the other side when a charge point connects.
 */
using Velvodor.OCPP16.MessageBase;
using Velvodor.OCPP16.Enums;
using System;
using System.Timers;
using System.Text;
using System.Security.Authentication;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// Client-side connector; Username, Password and Compress are stored as given, with no
    /// validation here.
    /// </summary>
    public abstract class OCPP_ConnectorClient : OCPP_ConnectorBase
    {
        string _username;
        string _password;
        private bool _compress;

        protected OCPP_ConnectorClient() : base()
        {
        }


        /// <summary>
        /// Uses ServerHostPathID, whereas server connectors use ServerHostPath;
        /// OCPP_Manager.GetListener caches listeners by this key, so the choice decides which
        /// connectors end up sharing one listener instance.
        /// </summary>
        public override string ListenerKey
        {
            get
            {
                return ServerHostPathID;
            }
        }

        public string Username { get => _username; set => _username = value; }
        public string Password { get => _password; set => _password = value; }
        public bool Compress { get => _compress; set => _compress = value; }
    }

    public abstract class OCPP_ConnectorServer : OCPP_ConnectorBase
    {
        public const string LocalHostName = "localhost";
        public const string OCPPPath = "/OCPP/";


        /// <summary>
        /// Drives _timer_Elapsed; only the ClientIsConnectedBase getter starts or stops it, so
        /// status checks and authorization purges run only while something reads that property and
        /// finds the client connected.
        /// </summary>
        protected Timer _timer = new Timer();

        public OCPP_ConnectorServer() : base()
        {
            // 600 seconds becomes an Interval of 600000 ms through the _statusCheckInterval
            // setter; AutoReset makes it fire repeatedly until stopped.
            _statusCheckInterval = 600;// every 10 minutes
            _timer.Elapsed += _timer_Elapsed;
            _timer.AutoReset = true;
        }

        /// <summary>
        /// Seconds view of the timer's millisecond Interval; reading truncates, e.g. an Interval of
        /// 1500 ms reads back as 1. Setting 0 or a negative value makes Timer.Interval throw
        /// ArgumentException.
        /// </summary>
        protected int _statusCheckInterval { get { return (int)(_timer.Interval / 1000); } set { _timer.Interval = value * 1000; } }

        public event EventHandler ConnectorStatusChanged;

        /// <summary>
        /// The subclass decides the authorization; callers go through AuthorizeChargePointToken,
        /// which caches the result when it is accepted.
        /// </summary>
        protected abstract IdTagInfo DoAuthorizeIdToken(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction);
        /// <summary>
        /// Do not call directly from outside the library
        /// </summary>
        /// <param name="chargePoint"></param>
        /// <param name="token"></param>
        /// <param name="startTransaction"></param>
        /// <returns></returns>
        internal IdTagInfo AuthorizeChargePointToken(IOCPP_ChargingPoint chargePoint, IdToken token, bool startTransaction)
        {
            IdTagInfo aInfo = DoAuthorizeIdToken(chargePoint, token, startTransaction);
            // Only Accepted results are cached by StoreAuthorization; a null result from the
            // subclass would throw there because its Status is read.
            StoreAuthorization(token, aInfo);
            return aInfo;
        }

        protected abstract void DoProcessMeterValues(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues);
        /// <summary>
        /// Do not call directly from outside the library
        /// </summary>
        /// <param name="chargePoint"></param>
        /// <param name="meterValues"></param>
        internal void HandleMeterValues(IOCPP_ChargingPoint chargePoint, IEnumerable<MeterValue> meterValues)
        {
            // Pure pass-through to the subclass; no caching or filtering happens at this level.
            DoProcessMeterValues(chargePoint, meterValues);
        }

        protected abstract void StatusCheck();
        /// <summary>
        /// Runs on a thread-pool thread each interval: it first drops cached authorizations that
        /// expire within the next second, then calls StatusCheck outside the lock.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Entries expiring before now plus one second are removed, e.g. at time T an entry
            // expiring at T + 0.5 s goes; entries with no Expiry stay until they are replaced or
            // Dispose clears them.
            DateTime aMinAuthEndDate = (DateTime.UtcNow.AddSeconds(1));
            lock (_iDTagInfos)
            {
                // ToArray snapshots the matching keys, so removing them does not modify the
                // dictionary while it is being enumerated.
                foreach (IdToken aKey in IdTagInfos.Where(a => a.Value.Expiry != null && a.Value.Expiry < aMinAuthEndDate).Select(a => a.Key).ToArray())
                {
                    IdTagInfos.Remove(aKey);
                }
            }
            StatusCheck();
        }

        /// <summary>
        /// Ocpp connector has to send or get that status.
        /// if this value was changed in this function it will be recognized from the connector 
        /// and handled like this value is changed from ocpp connector
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                // Each read calls RefreshEnabled, so the value is recomputed on every access and
                // not cached here.
                return RefreshEnabled();
            }
            set
            {
                SetEnabled(value);
                // The change event fires after SetEnabled on every assignment, even when the value
                // did not change.
                OnConnectorStatusChanged();
            }
        }

        public virtual void OnConnectorStatusChanged()
        {
            // Raised with null EventArgs, so handlers must not rely on the second argument.
            ConnectorStatusChanged?.Invoke(this, null);
        }

        public virtual void SendReset2Client(bool hard)
        {
            // Charging is switched off first whether or not a charging point is attached; the
            // reset is sent only when GetEnabledChargingPoint is non-null and ChargingPoint
            // implements IOCPP_ChargingPointServer, otherwise nothing more happens.
            ChargingOnOff = false;
            if(GetEnabledChargingPoint() != null)
            {
                IOCPP_ChargingPointServer aChargingPoint = ChargingPoint as IOCPP_ChargingPointServer;
                if(aChargingPoint != null)
                {
                    aChargingPoint.SendResetToClient(hard);
                }
            }
        }

        public virtual void GetConfiguration()
        {
            // Same guard as SendReset2Client; without a server-type charging point the request is
            // skipped without any signal to the caller.
            if (GetEnabledChargingPoint() != null)
            {
                IOCPP_ChargingPointServer aChargingPoint = ChargingPoint as IOCPP_ChargingPointServer;
                if (aChargingPoint != null)
                {
                    aChargingPoint.SendGetConfigurationToClient();
                }
            }
        }

        public override string ListenerKey
        {
            get
            {
                // Server connectors key listeners by ServerHostPath, so all server connectors on
                // the same host path share one listener in OCPP_Manager.
                return ServerHostPath;
            }
        }

        public bool ClientIsConnectedBase
        {
            // Reading this property has side effects: it starts the status timer when the client
            // is connected and stops it otherwise, which also governs when cached authorizations
            // are purged.
            get
            {
                bool aIsOnline = false;
                if(GetEnabledChargingPoint() != null)
                {
                    IOCPP_ChargingPointServer aChargingPoint = ChargingPoint as IOCPP_ChargingPointServer;
                    if(aChargingPoint != null)
                    {
                        // Online only when the server-type charging point reports Connected; any
                        // other state, or no such charging point, counts as offline.
                        aIsOnline = aChargingPoint.ClientState == ConnectionStates.Connected;
                    }
                }
                if (aIsOnline)
                {
                    if (!_timer.Enabled)
                    {
                        _timer.Start();
                        if (TraceChargingPoint)
                        {
                            LogOCPP.Debug(ChargePointID + " = Connection is Up -> Staus Check Timer started witch Interval " + _statusCheckInterval.ToString());
                        }
                    }
                }
                else
                {
                    if (_timer.Enabled)
                    {
                        _timer.Stop();
                        if (TraceChargingPoint)
                        {
                            LogOCPP.Debug(ChargePointID + " = Connection closed -> Staus Check Timer stopped ");
                        }
                    }
                }
                return aIsOnline;
            }
        }

        protected string WaitingChargePointIDBase
        {
            get
            {
                // Reading adopts the manager's waiting charge point ID as this connector's own
                // when none is set yet; it still returns the waiting ID, which may be empty, not
                // the connector's ID.
                if(string.IsNullOrEmpty(_chargePointID) && !String.IsNullOrEmpty(OcppManager.GetWaitingChargePointID()))
                {
                    ChargePointID = OcppManager.GetWaitingChargePointID();
                }
                return OcppManager.GetWaitingChargePointID();
            }
        }

        /// <summary>
        /// Cache of accepted authorizations keyed by IdToken; StoreAuthorization and the timer
        /// purge both lock on this dictionary itself.
        /// </summary>
        private Dictionary<IdToken, IdTagInfo> _iDTagInfos = new Dictionary<IdToken, IdTagInfo>();

        /// <summary>
        /// Do not call directly from outside the library
        /// </summary>
        /// <param name="token"></param>
        /// <param name="aInfo"></param>
        internal void StoreAuthorization(IdToken token, IdTagInfo aInfo)
        {
            // Any non-Accepted status leaves the cache unchanged, including an earlier accepted
            // entry for the same token.
            if (aInfo.Status != AuthorizationStatus.Accepted)
                return;
            else
            {
                lock (_iDTagInfos)
                {
                    // A repeated accepted authorization overwrites the earlier entry, so its newer
                    // Expiry is the one the purge checks.
                    if (_iDTagInfos.ContainsKey(token))
                    {
                        _iDTagInfos[token] = aInfo;
                    }
                    else
                    {
                        _iDTagInfos.Add(token, aInfo);
                    }
                }
            }
        }

        /// <summary>
        /// The live dictionary is returned, not a copy; the timer removes entries from it on a pool
        /// thread while holding a lock on the dictionary.
        /// </summary>
        public Dictionary<IdToken, IdTagInfo> IdTagInfos
        {
            get
            {
                return _iDTagInfos;
            }
        }

        public override void Dispose()
        {
            // Detaching and disposing the timer first stops further purges and status checks
            // before the base cleanup and the cache clear.
            _timer.Elapsed -= _timer_Elapsed;
            _timer.Dispose();
            base.Dispose();
            IdTagInfos.Clear();
        }
    }

    /// <summary>
    /// Holds listeners by ListenerKey, charge points by ServerHostPathID and the list of enabled
    /// connectors; both factories come in through the constructor.
    /// </summary>
    public class OCPP_Manager
    {

        private CreateNewChargePointDelegate _createNewChargePointDelegate;
        private CreateNewListenerDelegate _createListenerDelegate;

        public bool AllowUnknownChargePointIDs = true;
        private Dictionary<string, IOCPP_Listener> _ocppListeners = new Dictionary<string, IOCPP_Listener>();
        private Dictionary<string, IOCPP_ChargingPoint> _ocppChargingPoints = new Dictionary<string, IOCPP_ChargingPoint>();
        public List<OCPP_ConnectorBase> OCPP_Connectors = new List<OCPP_ConnectorBase>();
        /// <summary>
        /// ID of one registered charge point that has no assigned connector, or empty; recomputed
        /// by GetNotAssignedChargePoint and read by server connectors through
        /// GetWaitingChargePointID.
        /// </summary>
        private string _waitingChargePointID = string.Empty;

        /// <summary>
        /// Guards all registries through Monitor; being reentrant, it lets locked methods call each
        /// other on the same thread.
        /// </summary>
        object lockManager = new object();

        public OCPP_Manager(CreateNewChargePointDelegate createNewChargePointDelegate, CreateNewListenerDelegate createNewListenerDelegate)
        {
            _createNewChargePointDelegate = createNewChargePointDelegate;
            _createListenerDelegate = createNewListenerDelegate;
        }

        /// <summary>
        /// Do not call directly from outside the library
        /// </summary>
        /// <returns></returns>
        internal string GetWaitingChargePointID()
        {
            return _waitingChargePointID;
        }


        public IOCPP_ChargingPoint CreateNewChargePoint(string serverHostPath, string chargePointID)
        {
            // Only invokes the factory; the result is not tracked by this manager until it is
            // passed to Register.
            return _createNewChargePointDelegate(this, serverHostPath, chargePointID);
        }

        /// <summary>
        /// Attaches every enabled connector whose ServerHostPathID matches to the new charge point,
        /// then stores it, replacing any earlier charge point under that key.
        /// </summary>
        public void Register(IOCPP_ChargingPoint activeChargingPoint)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                StringBuilder sb = new StringBuilder("connectors [");
                foreach (var aConnector in OCPP_Connectors)
                {
                    if(aConnector.ServerHostPathID == activeChargingPoint.ServerHostPathID)
                    {
                        sb.Append(aConnector.ConnectorID);
                        sb.Append(' ');
                        activeChargingPoint.AssignConnector(aConnector);
                    }
                }
                sb.Append("]");
                // Reconnect under the same ServerHostPathID: settings are cloned from the old
                // instance before it is disposed, so they carry over to the new connection.
                if (_ocppChargingPoints.ContainsKey(activeChargingPoint.ServerHostPathID))
                {
                    sb.Append("_New");
                    IOCPP_ChargingPoint aOld = _ocppChargingPoints[activeChargingPoint.ServerHostPathID];
                    activeChargingPoint.CloneSettings(aOld);
                    aOld.Dispose();
                    _ocppChargingPoints[activeChargingPoint.ServerHostPathID] = activeChargingPoint;
                }
                else
                {
                    sb.Append("_Connected");
                    _ocppChargingPoints.Add(activeChargingPoint.ServerHostPathID, activeChargingPoint);
                }

                if(activeChargingPoint.IsNotAssigned)
                {
                    sb.Append("unassinged [");
                    _waitingChargePointID = activeChargingPoint.ChargePointID;
                }
                // Recomputes the waiting ID from all charge points, so it can replace the value
                // just set with another unassigned charge point found earlier in the dictionary.
                GetNotAssignedChargePoint();
                LogOCPP.Debug("--> Individual ChargePointID: " + activeChargingPoint.ChargePointID + " at " + activeChargingPoint.ServerHostPathID + " " + sb.ToString());
            }
            catch(Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers get no failure signal.
                LogOCPP.DebugExc("--> Individual ChargePointID: " + activeChargingPoint.ChargePointID + " at " + activeChargingPoint.ServerHostPathID, ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        /// <summary>
        /// Picks the first charge point in dictionary enumeration order with IsNotAssigned set, or
        /// empties the waiting ID when there is none; e.g. points A (assigned) and B (unassigned)
        /// yield B's ID.
        /// </summary>
        private void GetNotAssignedChargePoint()
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                bool isEmpty = true;
                foreach (IOCPP_ChargingPoint chargePoint in _ocppChargingPoints.Values)
                {
                    if (chargePoint.IsNotAssigned)
                    {
                        LogOCPP.Debug("--> Remaining unassinged charge points [" + chargePoint.ServerHostPathID);
                        _waitingChargePointID = chargePoint.ChargePointID;
                        isEmpty = false;
                        break;
                    }
                }
                if (isEmpty)
                {
                    _waitingChargePointID = string.Empty;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        /// <summary>
        /// Removes the charge point and the listener cached under the charge point's ListenerKey;
        /// the waiting ID is recomputed only when the removed point was the waiting one.
        /// </summary>
        public void Remove(IOCPP_ChargingPoint activeChargingPoint)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                if (_ocppChargingPoints.ContainsKey(activeChargingPoint.ServerHostPathID))
                {
                    _ocppChargingPoints.Remove(activeChargingPoint.ServerHostPathID);
                }
                if (_ocppListeners.ContainsKey(activeChargingPoint.ListenerKey))
                {
                    _ocppListeners.Remove(activeChargingPoint.ListenerKey);
                }
                if (_waitingChargePointID == activeChargingPoint.ChargePointID)
                {
                    GetNotAssignedChargePoint();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        /// <summary>
        /// Returns the cached listener for the connector's ListenerKey or creates one through the
        /// factory, passing null as its third argument, and caches it, so connectors with equal
        /// keys share one instance.
        /// </summary>
        private IOCPP_Listener GetListener(OCPP_ConnectorBase ocpp_Connector)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                string aKey = ocpp_Connector.ListenerKey;
                if (_ocppListeners.ContainsKey(aKey))
                    return _ocppListeners[aKey];
                else
                {
                    IOCPP_Listener aNew = _createListenerDelegate(this, ocpp_Connector, null);
                    _ocppListeners.Add(aKey, aNew);
                    return aNew;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }
        /// <summary>
        /// Rebinds a connector's listener after its settings change. The old listener is stopped
        /// and dropped from the cache only when no connectors are enabled at all, otherwise it
        /// keeps running for the others. The connector is bound and started again only if
        /// RefreshEnabled returns true.
        /// </summary>
        public void ChangeProcessor(OCPP_ConnectorBase ocpp_Connector)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                if (ocpp_Connector.BoundListener() != null)
                {
                    if (OCPP_Connectors.Count < 1)
                    {
                        ocpp_Connector.BoundListener().StopListener();
                        string aKey = ocpp_Connector.ListenerKey;
                        if (_ocppListeners.ContainsKey(aKey))
                            _ocppListeners.Remove(aKey);
                    }
                    ocpp_Connector.BindListener(null);
                }

                if (ocpp_Connector.RefreshEnabled())
                {
                    ocpp_Connector.BindListener(GetListener(ocpp_Connector));
                    ocpp_Connector.EnabledListenerKey = ocpp_Connector.ListenerKey;
                    ocpp_Connector.BoundListener().StartListener();
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Error ocpp connector", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        public void ChangeConnectorID(OCPP_ConnectorBase ocpp_Connector)
        {
            // Only re-evaluates the enabled state; takes no lock and changes no registry.
            ocpp_Connector.RefreshEnabled();
        }
        /// <summary>
        /// Moves a connector after its charge point changed: detaches it from its current charging
        /// point, attaches it to the registered charge point with a matching ServerHostPathID when
        /// its ID is non-empty, then refreshes state and the waiting ID.
        /// </summary>
        public void ChangeChargePoint(OCPP_ConnectorBase ocpp_Connector)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                if(ocpp_Connector.TraceChargingPoint)
                {
                    LogOCPP.Debug(ocpp_Connector.ChargePointID + " - remove from  " + ocpp_Connector.ConnectorID.ToString());
                }
                if (ocpp_Connector.ChargingPoint != null)
                {
                    ocpp_Connector.ChargingPoint.RemoveConnector(ocpp_Connector);
                }
                if (!string.IsNullOrEmpty(ocpp_Connector.ChargePointID) && _ocppChargingPoints.ContainsKey(ocpp_Connector.ServerHostPathID))
                {
                    _ocppChargingPoints[ocpp_Connector.ServerHostPathID].AssignConnector(ocpp_Connector);
                }
                ocpp_Connector.RefreshEnabled();
                GetNotAssignedChargePoint();
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Error ocpp connector", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }

        }
        public void EnableConnector(OCPP_ConnectorBase ocpp_Connector)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                string aAssigned;
                // When EnabledListenerKey already equals the current ListenerKey, the connector is
                // only re-registered and, if not yet attached, assigned; otherwise the key changed
                // or was never set, and the full rebinding below runs.
                if(ocpp_Connector.ListenerKey.Equals(ocpp_Connector.EnabledListenerKey))
                {
                    // A connector already attached to a charging point counts as Online and needs
                    // no assignment.
                    if (ocpp_Connector.ChargingPoint == null)
                    {
                        if (!OCPP_Connectors.Contains(ocpp_Connector))
                        {
                            OCPP_Connectors.Add(ocpp_Connector);
                        }
                        if (!string.IsNullOrEmpty(ocpp_Connector.ChargePointID) && _ocppChargingPoints.ContainsKey(ocpp_Connector.ServerHostPathID))
                        {
                            _ocppChargingPoints[ocpp_Connector.ServerHostPathID].AssignConnector(ocpp_Connector);
                            ocpp_Connector.RefreshEnabled();
                            aAssigned = "Assinged";
                        }
                        else
                            aAssigned = "Waiting for Messages";
                    }
                    else
                        aAssigned = "Online";

                    LogOCPP.Debug("Connector [ChargePointID:" + ocpp_Connector.ChargePointID + " - ConnectorID:" + ocpp_Connector.ConnectorID.ToString() + "] at " + ocpp_Connector.ServerHostPathID + "[" + ocpp_Connector.EnabledListenerKey + "] is active -> " + aAssigned);
                    // Returning inside try still runs finally, so the lock is released.
                    return;
                }

                if (ocpp_Connector.ChargingPoint != null)
                {
                    ocpp_Connector.ChargingPoint.RemoveConnector(ocpp_Connector);
                }
                // The old listener is stopped and unbound before binding the one for the new key.
                if (ocpp_Connector.BoundListener() != null)
                {
                    ocpp_Connector.BoundListener().StopListener();
                    ocpp_Connector.BindListener(null);
                }

                ocpp_Connector.BindListener(GetListener(ocpp_Connector));
                if (!OCPP_Connectors.Contains(ocpp_Connector))
                {
                    OCPP_Connectors.Add(ocpp_Connector);
                }
                // Recorded before starting, so the next EnableConnector call with the same key
                // takes the early path above.
                ocpp_Connector.EnabledListenerKey = ocpp_Connector.ListenerKey;
                ocpp_Connector.BoundListener().StartListener();
                // Assignment succeeds only if the charge point has already connected; otherwise
                // Register attaches this connector later, because it is now in OCPP_Connectors.
                if (!string.IsNullOrEmpty(ocpp_Connector.ChargePointID) && _ocppChargingPoints.ContainsKey(ocpp_Connector.ServerHostPathID))
                {
                    _ocppChargingPoints[ocpp_Connector.ServerHostPathID].AssignConnector(ocpp_Connector);
                    ocpp_Connector.RefreshEnabled();
                    aAssigned = "Assinged";
                }
                else
                    aAssigned = "Waiting for Messages";
                GetNotAssignedChargePoint();
                LogOCPP.Debug("Enabled Connector [ChargePointID:" + ocpp_Connector.ChargePointID + " - ConnectorID:" + ocpp_Connector.ConnectorID.ToString() + "] at " + ocpp_Connector.ServerHostPathID + "[" + ocpp_Connector.EnabledListenerKey + "]-> " + aAssigned);
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Enabled Connector [ChargePointID:" + ocpp_Connector.ChargePointID + " - ConnectorID:" + ocpp_Connector.ConnectorID.ToString() + "] at " + ocpp_Connector.ServerHostPathID + "[" + ocpp_Connector.EnabledListenerKey + "]", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        public void DisableConnector(OCPP_ConnectorBase ocpp_Connector)
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                // The early return still runs finally, which clears the key again and releases the
                // lock.
                if (String.IsNullOrEmpty(ocpp_Connector.EnabledListenerKey))
                    return;
                if (ocpp_Connector.TraceChargingPoint)
                {
                    LogOCPP.Debug(ocpp_Connector.ChargePointID + " - Disable Listener at " + ocpp_Connector.ListenerKey);
                }
                // A server connector that is charging and connected has charging switched off
                // before it is detached; reading ClientIsConnectedBase may also start or stop that
                // connector's timer.
                OCPP_ConnectorServer aServer = ocpp_Connector as OCPP_ConnectorServer;
                if( aServer != null)
                {
                    if (aServer.ChargingOnOff && aServer.ClientIsConnectedBase)
                    {
                        aServer.ChargingOnOff = false;
                    }
                }
                if (ocpp_Connector.ChargingPoint != null)
                {
                    ocpp_Connector.ChargingPoint.RemoveConnector(ocpp_Connector);
                }
                if (OCPP_Connectors.Contains(ocpp_Connector))
                {
                    OCPP_Connectors.Remove(ocpp_Connector);
                }
                if (ocpp_Connector.BoundListener() != null)
                {
                    // The listener is stopped and removed from the cache only when this was the
                    // last enabled connector; e.g. disabling one of two connectors only clears
                    // this connector's binding and leaves the shared listener running.
                    if (OCPP_Connectors.Count < 1)
                    {
                        ocpp_Connector.BoundListener().StopListener();
                        string aKey = ocpp_Connector.ListenerKey;
                        if (_ocppListeners.ContainsKey(aKey))
                            _ocppListeners.Remove(aKey);
                    }
                    ocpp_Connector.BindListener(null);
                }
                GetNotAssignedChargePoint();
                if (ocpp_Connector.TraceChargingPoint)
                {
                    LogOCPP.Debug(ocpp_Connector.ChargePointID + " - Connector Disabled at " + ocpp_Connector.ListenerKey);
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Disable Connector Exe: ", ex);
            }
            finally
            {
                // Cleared in finally, so even a failed disable leaves the connector marked as not
                // enabled and forces the full path on the next EnableConnector.
                ocpp_Connector.EnabledListenerKey = string.Empty;
                System.Threading.Monitor.Exit(lockManager);
            }
        }

        /// <summary>
        /// Clearing OCPP_Connectors before disabling each entry of the snapshot makes the count
        /// check in DisableConnector true every time, so each connector's bound listener is stopped
        /// and removed. The remaining cached listeners are then stopped and all registries cleared.
        /// </summary>
        public void StopAllListeners()
        {
            System.Threading.Monitor.Enter(lockManager);
            try
            {
                if (OCPP_Connectors.Count > 0)
                {
                    OCPP_ConnectorBase[] aConns = OCPP_Connectors.ToArray();
                    OCPP_Connectors.Clear();
                    foreach (OCPP_ConnectorBase aConn in aConns)
                    {
                        DisableConnector(aConn);
                    }
                }
                _ocppChargingPoints.Clear();
                foreach (var aListener in _ocppListeners)
                {
                    if (aListener.Value != null)
                    {
                        aListener.Value.StopListener();
                    }
                }
                _ocppListeners.Clear();
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("Error at Stop All Listeners: ", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockManager);
            }
        }
    }
}
