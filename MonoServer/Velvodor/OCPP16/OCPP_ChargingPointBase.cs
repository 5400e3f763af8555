using Newtonsoft.Json.Linq;
using Velvodor.OCPP16.MessageBase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Velvodor.OCPP16
{
  /// <summary>
  /// Base class of a charging point.
  /// </summary>
  public abstract class OCPP_ChargingPointBase : IOCPP_ChargingPoint
  {
    /// <summary>
    /// Gets the listener key.
    /// </summary>
    /// <returns>System.String.</returns>
    public abstract string GetListenerKey();

    /// <summary>
    /// Gets the default forwarding flag.
    /// </summary>
    /// <param name="onServer">if set to <c>true</c> [on server].</param>
    /// <returns>System.Boolean.</returns>
    protected abstract bool GetSendForward(bool onServer);

    /// <summary>
    /// Clone settings to get current in-memory settings of another charging point.
    /// </summary>
    /// <param name="old">The old.</param>
    public abstract void CloneSettings(IOCPP_ChargingPoint old);

    /// <summary>
    /// Refreshes the specified connector.
    /// </summary>
    /// <param name="connector">The connector.</param>
    public abstract void RefreshConnector(OCPP_ConnectorBase connector);

    /// <summary>
    /// The assigned connectors.
    /// </summary>
    protected List<OCPP_ConnectorBase> OCPP_Connectors = [];

    /// <summary>
    /// The pending requests waiting for an answer.
    /// </summary>
    private Dictionary<string, IRequest> pendingRequests = [];

    /// <summary>
    /// The key local auth list enabled
    /// </summary>
    protected readonly string KeyLocalAuthListEnabled = "LocalAuthListEnabled";

    /// <summary>
    /// The writeable configuration keys
    /// </summary>
    protected List<string> WriteableConfigKeys = new(["HeartbeatInterval", "MeterValueSampleInterval", "TransactionMessageRetryInterval", "AnonymousIdTag"]);

    /// <summary>
    /// The readonly configuration keys
    /// </summary>
    protected List<string> ReadonlyConfigKeys = new(["ConnectorCount", "ConfigurationKeyCount"]);

    /// <summary>
    /// Trace the configuration changes.
    /// </summary>
    protected bool _traceConfiguration;

    private bool traceRequests;

    private bool traceData;

    public OCPP_ChargingPointBase(OCPP_Manager manager, string serverHostPath, string chargePointID)
    {
      HeartbeatInterval = 60u;
      MeterValueSampleInterval = 60u;
      TransactionMessageRetryInterval = 5;
      UseClockalignedMetervalues = true;
      ServerQueue = new ConcurrentQueue<JArray>();
      ClientQueue = new ConcurrentQueue<JArray>();
      Trace = true;
      Manager = manager;
      this.AnonymousIdTag = "UNKNOWN";
      ServerHostPath = serverHostPath;
      ChargePointID = chargePointID;
      // GetListenerKey is an abstract call made from the base constructor, so it runs before the
      // subclass constructor body. SetListenerKey can recompute the key once subclass state is
      // set.
      this.listenerKey = GetListenerKey();
    }

    private string listenerKey;
    
    /// <summary>listener key.</summary>
    public string ListenerKey
    {
      get
      {
        return listenerKey;
      }
    }

    private OCPP_Manager manager;
    
    /// <summary>Gets the manager.</summary>
    public OCPP_Manager Manager
    {
      get
      {
        return manager;
      }
      private set
      {
        manager = value;
      }
    }
    
    private string chargePointID;
    
    /// <summary>
    /// charge point id.
    /// </summary>
    public string ChargePointID
    {
      get
      {
        return chargePointID;
      }
      set
      {
        chargePointID = value;
      }
    }
    
    /// <summary>
    /// server host path with charge point ID.
    /// </summary>
    public string ServerHostPathID
    {
      get
      {
        if (ServerHostPath.EndsWith("/"))
          return ServerHostPath + ChargePointID;
        return ServerHostPath + "/" + ChargePointID;
      }
    }
    
    /// <summary>
    /// anonymous id tag.
    /// </summary>
    public string AnonymousIdTag { get; set; }
    
    private string serverHostPath;
    
    /// <summary>
    /// server host path.
    /// </summary>
    public string ServerHostPath
    {
      get
      {
        return serverHostPath;
      }
      set
      {
        serverHostPath = value;
      }
    }
    
    private bool trace;
    
    /// <summary>
    /// trace enabled.
    /// </summary>
    public bool Trace
    {
      get
      {
        return trace;
      }
      set
      {
        trace = value;
      }
    }
    
    /// <summary>
    /// no connector is assigned.
    /// </summary>
    public bool IsNotAssigned
    {
      get
      {
        // Being unassigned means having zero connectors.
        return this.OCPP_Connectors.Count < 1;
      }
    }

    private bool registrationAccepted;
    
    /// <summary>
    /// registration accepted.
    /// </summary>
    protected bool _registrationAccepted
    {
      get
      {
        return registrationAccepted;
      }
      set
      {
        registrationAccepted = value;
      }
    }

    private uint heartbeatInterval;
    
    /// <summary>
    /// heartbeat interval.
    /// </summary>
    protected uint HeartbeatInterval
    {
      get
      {
        return heartbeatInterval;
      }
      set
      {
        heartbeatInterval = value;
      }
    }
    
    /// <summary>
    /// heartbeats sent and not answered yet.
    /// </summary>
    public int OpenHeartBeats { get; protected set; }

    private uint meterValueSampleInterval;
    
    /// <summary>
    /// The meter value sample interval.
    /// </summary>
    protected uint MeterValueSampleInterval
    {
      get
      {
        return meterValueSampleInterval;
      }
      set
      {
        meterValueSampleInterval = value;
      }
    }

    private ushort transactionMessageRetryInterval;
    
    /// <summary>
    /// transaction message retry interval.
    /// </summary>
    protected ushort TransactionMessageRetryInterval
    {
      get
      {
        return this.transactionMessageRetryInterval;
      }
      set
      {
        this.transactionMessageRetryInterval = value;
      }
    }

    private bool useClockalignedMetervalues;
    
    /// <summary>
    /// use clockaligned metervalues.
    /// </summary>
    protected bool UseClockalignedMetervalues
    {
      get
      {
        return useClockalignedMetervalues;
      }
      set
      {
        useClockalignedMetervalues = value;
      }
    }
    
    private OCPP_ProcessorBase processor;
    
    /// <summary>
    /// message processor.
    /// </summary>
    public OCPP_ProcessorBase Processor
    {
      get
      {
        return processor;
      }
      set
      {
        processor = value;
      }
    }
    
    private ConcurrentQueue<JArray> serverQueue;
    
    /// <summary>
    /// The server queue.
    /// </summary>
    public ConcurrentQueue<JArray> ServerQueue
    {
      get
      {
        return serverQueue;
      }
      private set
      {
        serverQueue = value;
      }
    }

    private ConnectionStates serverState;
    
    /// <summary>
    /// server state.
    /// </summary>
    public ConnectionStates ServerState
    {
      get
      {
        return serverState;
      }
      set
      {
        // The event is raised only on a real change. Setting the same state again notifies no one.
        if (value != serverState)
        {
          serverState = value;
          OnServerStateChanged(EventArgs.Empty);
        }
      }
    }
    
    /// <summary>
    /// server is connected and registered.
    /// </summary>
    public bool ServerIsConnectedAndRegistered
    {
      get
      {
        // Both a connection and an accepted registration are required. A connected server that has
        // not yet accepted the registration does not count.
        return _registrationAccepted && ServerState == ConnectionStates.Connected;
      }
    }
    
    private ConnectionStates clientState;
    
    /// <summary>
    /// The client state.
    /// </summary>
    public ConnectionStates ClientState
    {
      get
      {
        return clientState;
      }
      set
      {
        if (value != clientState)
        {
          clientState = value;
          OnClientStateChanged(EventArgs.Empty);
        }
      }
    }
    
    private ConcurrentQueue<JArray> clientQueue;
    
    /// <summary>
    /// The client queue.
    /// </summary>
    public ConcurrentQueue<JArray> ClientQueue
    {
      get
      {
        return clientQueue;
      }
      private set
      {
        clientQueue = value;
      }
    }

    /// <summary>
    /// server state changed.
    /// </summary>
    public event EventHandler ServerStateChanged;

    /// <summary>
    /// Raises the <see cref="E:ServerStateChanged" /> event.
    /// </summary>
    /// <param name="e">
    /// The <see cref="EventArgs"/> instance containing the event data.
    /// </param>
    protected virtual void OnServerStateChanged(EventArgs e)
    {
      this.ServerStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// The configuration changed.
    /// </summary>
    public event EventHandler ConfigChanged;

    /// <summary>
    /// Raises the <see cref="E:ConfigChanged" /> event.
    /// </summary>
    /// <param name="e">
    /// The <see cref="EventArgs"/> instance containing the event data.
    /// </param>
    protected virtual void OnConfigChanged(EventArgs e)
    {
      this.ConfigChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Sets the listener key.
    /// </summary>
    public void SetListenerKey()
    {
      this.listenerKey = GetListenerKey();
    }

    /// <summary>
    /// The client state changed.
    /// </summary>
    public event EventHandler ClientStateChanged;

    /// <summary>
    /// Raises the <see cref="E:ClientStateChanged" /> event.
    /// </summary>
    /// <param name="e">
    /// The <see cref="EventArgs"/> instance containing the event data.
    /// </param>
    protected virtual void OnClientStateChanged(EventArgs e)
    {
      // Server connectors refresh their status before outside handlers see the new client state.
      foreach (OCPP_ConnectorBase ocpp_Connector in this.OCPP_Connectors)
      {
        if (ocpp_Connector is OCPP_ConnectorServer)
        {
          ((OCPP_ConnectorServer)ocpp_Connector).OnConnectorStatusChanged();
        }
      }
      this.ClientStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Saves a configuration value.
    /// </summary>
    /// <param name="dataKey">
    /// The data key.
    /// </param>
    /// <param name="dataValue">
    /// The data value.
    /// </param>
    /// <returns>
    /// true on success.
    /// </returns>
    protected virtual bool SaveConfigValue(string dataKey, string dataValue)
    {
      bool result = true;
      try
      {
        LogOCPP.Debug(this.ChargePointID + " SaveConfigValue: Key='" + dataKey + "', Value='" + dataValue + "'");
        // Parse failures throw, and the catch below turns them into a false result. Unknown keys
        // also return false without an exception.
        if (!(dataKey == "HeartbeatInterval"))
        {
          if (dataKey == "MeterValueSampleInterval")
            this.MeterValueSampleInterval = uint.Parse(dataValue, CultureInfo.InvariantCulture);
          else if (dataKey == "TransactionMessageRetryInterval")
            this.TransactionMessageRetryInterval = ushort.Parse(dataValue, CultureInfo.InvariantCulture);
          else if (dataKey == "AnonymousIdTag")
            this.AnonymousIdTag = dataValue;
          else
            result = false;
        }
        else
          this.HeartbeatInterval = uint.Parse(dataValue);
        // A success line is logged only for known keys that parsed.
        if (result && (this.Trace || this._traceConfiguration))
          LogOCPP.Debug("SUCCESS: SaveConfigValue: Key='" + dataKey + "', Value='" + dataValue);
      }
      catch (Exception ex)
      {
        result = false;
        LogOCPP.DebugExc("ERROR: SaveConfigValue: Key='" + dataKey + "', Value='" + dataValue, ex);
      }
      return result;
    }

    /// <summary>
    /// Gets a configuration value.
    /// </summary>
    /// <param name="dataKey">
    /// The data key.
    /// </param>
    /// <returns>
    /// The value, or an empty string for unknown keys.
    /// </returns>
    protected virtual string GetConfigValue(string dataKey)
    {
      if (!(dataKey == "HeartbeatInterval"))
      {
        if (dataKey == "ConnectorCount")
          return this.OCPP_Connectors.Count.ToString();
        if (dataKey == "MeterValueSampleInterval")
          return this.MeterValueSampleInterval.ToString();
        if (dataKey == "TransactionMessageRetryInterval")
          return this.TransactionMessageRetryInterval.ToString();
        // With the default lists this is 4 + 2 = 6.
        if (dataKey == "ConfigurationKeyCount")
          return (this.WriteableConfigKeys.Count + this.ReadonlyConfigKeys.Count).ToString();
        if (dataKey == "AnonymousIdTag")
          return this.AnonymousIdTag;
      }
      else
        return this.HeartbeatInterval.ToString();

      // An unknown key gives an empty string, not null.
      return string.Empty;
    }

    /// <summary>
    /// Removes the specified connector.
    /// </summary>
    /// <param name="ocpp_Connector">
    /// The connector.
    /// </param>
    public void RemoveConnector(OCPP_ConnectorBase ocpp_Connector)
    {
      if (this.Trace)
        LogOCPP.Debug(this.ChargePointID + ": RemoveConnector");
      // The back-reference is cleared even when the connector is not in this list.
      ocpp_Connector.ChargingPoint = null;
      if (this.OCPP_Connectors.Contains(ocpp_Connector))
        this.OCPP_Connectors.Remove(ocpp_Connector);
    }

    /// <summary>
    /// Assigns the specified connector.
    /// </summary>
    /// <param name="ocpp_Connector">
    /// The connector.
    /// </param>
    public void AssignConnector(OCPP_ConnectorBase ocpp_Connector)
    {
      // A connector belongs to one charging point only, so it is detached from any other owner
      // first.
      if (ocpp_Connector.ChargingPoint != null && !object.ReferenceEquals(ocpp_Connector.ChargingPoint, this))
        ocpp_Connector.ChargingPoint.RemoveConnector(ocpp_Connector);
      // The Contains check keeps the list free of duplicates when the same connector is assigned
      // twice.
      if (!this.OCPP_Connectors.Contains(ocpp_Connector))
        this.OCPP_Connectors.Add(ocpp_Connector);
      if (ocpp_Connector.ChargingPoint == null || !object.ReferenceEquals(ocpp_Connector.ChargingPoint, this))
        ocpp_Connector.ChargingPoint = this;
      // Both events are raised even if the connector was already assigned here.
      this.OnServerStateChanged(EventArgs.Empty);
      this.OnConfigChanged(EventArgs.Empty);
    }
    
    /// <summary>
    /// Releases the event handlers, connectors and the processor.
    /// </summary>
    public virtual void Dispose()
    {
      // Handlers are dropped first, so removing connectors and resetting states raises no events.
      // The states are set through their fields to bypass the change events.
      this.ClientStateChanged = null;
      this.ServerStateChanged = null;
      this.ConfigChanged = null;
      this.clientState = ConnectionStates.Disconnected;
      this.serverState = ConnectionStates.Disconnected;
      // RemoveConnector shrinks the list, so index 0 is always the next connector to remove.
      while (this.OCPP_Connectors.Count > 0)
        this.RemoveConnector(this.OCPP_Connectors[0]);
      // Processor must have been set before Dispose is called.
      this.Processor.Dispose();
    }

    /// <summary>
    /// Sends a request to the server.
    /// </summary>
    /// <param name="request">
    /// The request.
    /// </param>
    protected void SendToServer(IRequest request)
    {
      this.SendRequest(request, this.ServerQueue);
    }

    /// <summary>
    /// Sends a request to the client.
    /// </summary>
    /// <param name="request">
    /// The request.
    /// </param>
    protected void SendToClient(IRequest request)
    {
      this.SendRequest(request, this.ClientQueue);
    }

    /// <summary>
    /// Registers a request and puts it into the queue.
    /// </summary>
    /// <param name="request">
    /// The request.
    /// </param>
    /// <param name="queue">
    /// The queue.
    /// </param>
    protected void SendRequest(IRequest request, ConcurrentQueue<JArray> queue)
    {
      // Each outgoing request gets a fresh GUID as its message id, so it cannot collide with ids
      // already pending.
      string requestId = Guid.NewGuid().ToString();
      string Action = request.GetType().Name;

      // The request is registered before it is queued, so an answer can be matched however soon
      // the queue is drained. It is stored as "UNKNOWN_<id>" because it comes from this class.
      this.AddRequest(requestId, request, null);
      if (this.Trace)
        LogOCPP.Debug(this.ChargePointID + ": SendRequest: Id='" + requestId.ToString() + "', Action='" + Action + "'");

      SendRequest(request, requestId, Action, queue);
    }

    /// <summary>
    /// Builds the request message and puts it into the queue.
    /// </summary>
    private void SendRequest(IRequest request, string requestId, string Action, ConcurrentQueue<JArray> queue)
    {
      // A null payload means nothing is queued, but the request stays registered until it is
      // answered or evicted as stale.
      JObject payload = request.ToJSON();
      if (payload == null)
        return;
      var jsonArray = new JArray()
      {
        (byte) 2,
        requestId,
        Action.Replace("Request", string.Empty),
        payload
      };
      if (this.Trace)
        LogOCPP.Debug(this.ChargePointID + ": SendRequest: jsonArray='" + jsonArray.ToString() + "'");
      queue.Enqueue(jsonArray);
    }

    /// <summary>
    /// Adds a request waiting for an answer.
    /// </summary>
    /// <param name="requestId">
    /// The request ID.
    /// </param>
    /// <param name="request">
    /// The request.
    /// </param>
    /// <param name="onServer">
    /// The direction, or null if unknown.
    /// </param>
    private void AddRequest(string requestId, IRequest request, bool? onServer)
    {
      // Entries older than one hour count as stale. With the current time 12:00 UTC, a request
      // stamped 10:59 is stale and one stamped 11:01 is not.
      const int  _timeoutHours = -1;
      string tooOldRequestId = null;
      DateTime timeoutDate = DateTime.UtcNow.AddHours(_timeoutHours);
      // Only the first stale or null entry found is removed on each call. A large backlog
      // therefore shrinks by one entry per added request.
      foreach (KeyValuePair<string, IRequest> keyValuePair in this.pendingRequests)
      {
        if (keyValuePair.Value == null || keyValuePair.Value.RequestTimestamp < timeoutDate)
        {
          tooOldRequestId = keyValuePair.Key;
          break;
        }
      }
      if (tooOldRequestId != null)
      {
        // Remove old entry without answer...
        IRequest oldRequest = this.pendingRequests[tooOldRequestId];
        this.pendingRequests.Remove(tooOldRequestId);
        if (oldRequest == null)
          LogOCPP.Debug(this.ChargePointID + ": AddRequest: REMOVE request without answer: tooOldRequestId='" + tooOldRequestId + "'");
        else
          LogOCPP.Debug(this.ChargePointID + ": AddRequest: REMOVE request without answer: tooOldRequestId='" + tooOldRequestId.ToString() + "' RequestTimestamp='" + DateTimeExtensions.ToIso8601(oldRequest.RequestTimestamp, true));
      }

      // The stale-entry sweep above runs even when the new request is rejected here.
      if (request == null || string.IsNullOrEmpty(requestId))
      {
        LogOCPP.Debug(this.ChargePointID + ": AddRequest: REMOVE request without Id!");
        return;
      }

      // The key records the direction so that an answer from the opposite side can be matched. A
      // request received on the server side is stored as "P2C_<id>" and one received on the client
      // side as "C2P_<id>". Requests this class creates itself pass null and are stored as
      // "UNKNOWN_<id>".
      string newRequestKey = ((onServer.HasValue ? (onServer.Value ? "P2C" : "C2P") : "UNKNOWN") + "_" + requestId.ToString());
      string msgText = string.Empty;
      // A request that is already older than the cutoff is re-stamped to one minute after the
      // cutoff. It then survives about one more minute instead of being evicted by the next call.
      if (request.RequestTimestamp < timeoutDate)
      {
        msgText = " (oldRequestTimestamp=" + DateTimeExtensions.ToIso8601(request.RequestTimestamp, true) + ")";
        request.RequestTimestamp = timeoutDate.AddMinutes(1);
      }
      // A duplicate key replaces the earlier request, so only the latest request with that id can
      // be answered.
      if (this.pendingRequests.ContainsKey(newRequestKey))
      {
        this.pendingRequests[newRequestKey] = request;
        if (this.Trace || this.traceRequests || msgText != string.Empty)
          LogOCPP.Debug(this.ChargePointID + ": AddRequest: UPDATE '" + newRequestKey + "' RequestTimestamp='" + DateTimeExtensions.ToIso8601(request.RequestTimestamp, true) + msgText);
      }
      else
      {
        this.pendingRequests.Add(newRequestKey, request);
        if (this.Trace || this.traceRequests || msgText != string.Empty)
          LogOCPP.Debug(this.ChargePointID + ": AddRequest: Add '" + newRequestKey + "' RequestTimestamp='" + DateTimeExtensions.ToIso8601(request.RequestTimestamp, true) + msgText);
      }
    }

    /// <summary>
    /// Takes the request belonging to an answer from the pending requests.
    /// </summary>
    /// <param name="requestId">
    /// The request ID.
    /// </param>
    /// <param name="onServer">
    /// The direction.
    /// </param>
    /// <param name="sendForward">
    /// Reset when the request had no known direction.
    /// </param>
    /// <returns>
    /// The request.
    /// </returns>
    private IRequest GetRequest(string requestId, bool onServer, ref bool sendForward)
    {
      // A null or empty id never matches, and sendForward is left unchanged in that case.
      if (string.IsNullOrEmpty(requestId))
        return null;
      string requestIdKey;
      // The answer travels the opposite way to its request. An answer arriving on the server side
      // is looked up under "C2P_", and one arriving on the client side under "P2C_".
      if (onServer)
        requestIdKey = "C2P_" + requestId;
      else
        requestIdKey = "P2C_" + requestId;
      // If no directional entry exists, the lookup falls back to a request created by this class
      // itself.
      if (!this.pendingRequests.ContainsKey(requestIdKey))
        requestIdKey = "UNKNOWN_" + requestId;
      if (this.pendingRequests.ContainsKey(requestIdKey))
      {
        IRequest request = this.pendingRequests[requestIdKey];
        // Every found entry is removed, so a second answer with the same id finds nothing.
        this.pendingRequests.Remove(requestIdKey);
        // An answer to a request created by this class is consumed here and not passed on to the
        // other side.
        if (requestIdKey.StartsWith("UNKNOWN"))
          sendForward = false;
        if (this.Trace || this.traceRequests)
          LogOCPP.Debug(this.ChargePointID + ": GetRequest: OK Request='" + requestIdKey);
        return request;
      }
      else
      {
        LogOCPP.Debug(this.ChargePointID + ": GetRequest: FAIL Request='" + requestIdKey);
        return null;
      }
    }

    /// <summary>
    /// Builds the answer message for a response.
    /// </summary>
    /// <param name="response">
    /// The response.
    /// </param>
    /// <param name="requestId">
    /// The request ID.
    /// </param>
    /// <returns>
    /// The message text.
    /// </returns>
    private string GetResponse(IResponse response, string requestId)
    {
      JObject responsePayload = response.ToJSON();
      if (responsePayload != null)
      {
        var jsonArray = new JArray()
        {
          (byte) 3,
          requestId,
          responsePayload
        };
        // The answer frame is [3, id, payload], reusing the id of the call being answered.
        return this.Processor.JSON2String(jsonArray, null);
      }
      return null;
    }

    /// <summary>
    /// Processes a received message and gives back the bytes to send.
    /// </summary>
    /// <param name="decoded">
    /// The received message.
    /// </param>
    /// <returns>
    /// The message to send.
    /// </returns>
    public byte[] ProcessTextMessage(byte[] decoded, bool onServer, out bool sendForward, out bool nextRequest, out bool isResponse)
    {
      // A null result means there is no local answer, so the original bytes are returned unchanged
      // for forwarding.
      string text = Encoding.UTF8.GetString(decoded);
      string msg = ProcessTextMessage(text, onServer, out sendForward, out nextRequest, out isResponse);
      if (msg == null)
        return decoded;
      return Encoding.UTF8.GetBytes(msg);

    }

    /// <summary>
    /// Processes a received message and gives back an answer to send, if any.
    /// </summary>
    /// <param name="data">
    /// The received message.
    /// </param>
    /// <returns>
    /// The answer, or null.
    /// </returns>
    public string ProcessTextMessage(string data, bool onServer, out bool sendForward, out bool nextRequest, out bool isResponse)
    {
      string text = this.ChargePointID + ": ProcessTextMessage: " + (onServer ? "P2C" : "C2P") + ".Text=";
      isResponse = false;
      sendForward = GetSendForward(onServer);
      try
      {
        JArray jsonArray = JArray.Parse(data);
        // A call frame is [2, id, action, payload object]. Any other shape or element type falls
        // through to the result, error or invalid branches below.
        if (jsonArray.Count == 4 && jsonArray[0].Type == JTokenType.Integer && jsonArray[0].Value<byte>() == 2 && jsonArray[1].Type == JTokenType.String && jsonArray[2].Type == JTokenType.String && jsonArray[3].Type == JTokenType.Object)
        {
          // A call that is answered locally sets nextRequest to true further down. Otherwise it
          // stays false, because the reply is still awaited.
          nextRequest = false;
          string requestId = jsonArray[1].Value<string>()?.Trim();
          string action = jsonArray[2].Value<string>()?.Trim();
          JObject payload = jsonArray[3].Value<JObject>();
          if (string.IsNullOrEmpty(requestId))
            LogOCPP.Debug(text + ": ProcessTextMessage: Missing '2.messageTypeId'!");
          else if (string.IsNullOrEmpty(action))
          {
            LogOCPP.Debug(text + ": ProcessTextMessage: Missing '3.What!?' in request!");
          }
          else
          {
            if (action != "Heartbeat" && (this.Trace || this.traceData))
              LogOCPP.Debug(text + ": Request: " + action + " Id='" + requestId + "' payload='" + payload?.ToString());
            IResponse response = null;
            IRequest request = null;
            try
            {
              if (this.Trace || this.traceData)
                LogOCPP.Debug(text + ": Request: " + action + " Id='" + requestId + "' payload='" + payload?.ToString());
              if (onServer)
                ProcessRequestsOnServer(ref sendForward, text, requestId, action, payload, ref response, ref request);
              else
                ProcessRequestsOnClient(ref sendForward, text, requestId, action, payload, ref response, ref request);
              // A locally produced response always cancels forwarding, even if the subclass asked
              // for it. The caller receives the response text instead.
              if (response != null)
              {
                if (sendForward)
                {
                  if (this.Trace || this.traceData)
                    LogOCPP.Debug(text + ": ProcessTextMessage: RESET sendForward for Action='" + action + "' ...");
                  sendForward = false;
                }
                nextRequest = true;
                string responseMessage = GetResponse(response, requestId);
                // If the response has no payload, nothing is returned. The message then continues
                // to the forwarding check below as if no response had been made.
                if (responseMessage != null)
                {
                  isResponse = true;
                  return responseMessage;
                }
              }
              // A forwarded call is registered under its direction so that the matching answer
              // from the other side can be paired in GetRequest.
              if (sendForward)
              {
                if (request == null)
                  LogOCPP.Debug(text + ": ProcessTextMessage: Missing request for forwarding Action='" + action + "'!");
                else
                  AddRequest(requestId, request, onServer);
              }
            }
            catch (Exception ex)
            {
              LogOCPP.Debug(text + ": Request: " + action + " Id='" + requestId + "' payload='" + payload?.ToString());
              LogOCPP.DebugExc(text + ": ProcessTextMessage: EXC " + action + "Request", ex);
            }
          }
        }
        else if (jsonArray.Count == 3 && jsonArray[0].Type == JTokenType.Integer && jsonArray[0].Value<byte>() == 3 && jsonArray[1].Type == JTokenType.String && jsonArray[2].Type == JTokenType.Object)
        {
          nextRequest = true;
          string responseId = jsonArray[1].Value<string>()?.Trim();
          JObject responsePayload = jsonArray[2].Value<JObject>();
          IRequest request = GetRequest(responseId, onServer, ref sendForward);
          if (request == null)
          {
            LogOCPP.Debug(text + ": ProcessTextMessage: No Request for responseMessage Id='" + responseId + "' payload='" + responsePayload?.ToString());
          }
          else
          {
            // The action name is taken from the request type, matching how SendRequest names
            // outgoing calls.
            string action = request.GetType().Name.Replace("Request", string.Empty);
            if (this.Trace || this.traceData)
              LogOCPP.Debug(text + ": Response: " + action + " Id='" + responseId + "' payload='" + responsePayload?.ToString());
            try
            {
              // The subclass decides whether the result is forwarded. Its return value replaces
              // sendForward, which may already have been cleared by GetRequest.
              if (!onServer)
                sendForward = ProcessResultsOnClient(sendForward, text, responseId, responsePayload, request, action);
              else
                sendForward = ProcessResultsOnServer(sendForward, text, responseId, responsePayload, request, action);
            }
            catch (Exception ex)
            {
              LogOCPP.Debug(text + ": Response: " + action + " Id='" + responseId + "' payload='" + responsePayload?.ToString());
              LogOCPP.DebugExc(text + ": ProcessTextMessage: EXC " + action + ": ", ex);
            }
          }
        }
        else if (jsonArray.Count == 5 && jsonArray[0].Type == JTokenType.Integer && jsonArray[0].Value<byte>() == 4 && jsonArray[1].Type == JTokenType.String && jsonArray[2].Type == JTokenType.String && jsonArray[3].Type == JTokenType.String && jsonArray[4].Type == JTokenType.Object)
        {
          nextRequest = true;
          string responseId = jsonArray[1].Value<string>()?.Trim();
          string errorCode = jsonArray[2].Value<string>()?.Trim();
          string errorDescription = jsonArray[3].Value<string>()?.Trim();
          JObject errorDetails = jsonArray[4].Value<JObject>();
          LogOCPP.Debug(text + ": Error " + (onServer ? "P2C" : "C2P")
            + " Id='" + responseId
            + "' errorCode='" + errorCode
            + "' errorDescription='" + errorDescription
            + "' payload='" + errorDetails?.ToString());
          // A request created by this class takes precedence and is always reported through
          // AbortClientRequest.
          IRequest request = GetRequest("UNKNOWN_" + responseId);
          if (request == null)
          {
            // The abort hook is called even when no matching request is found. It then receives
            // null as the request.
            if (onServer)
              AbortServerRequest(responseId, GetRequest("C2P_" + responseId));
            else
              AbortClientRequest(responseId, GetRequest("P2C_" + responseId));
          }
          else
            AbortClientRequest(responseId, request);
        }
        else
        {
          nextRequest = true;
          // If the first element is not a number, Value<byte>() throws here. Control then goes to
          // the outer catch, which sets nextRequest to false.
          LogOCPP.Debug(text + ": ProcessTextMessage: *MAYBE!?* Invalid count of request-arguments=" + jsonArray.Count.ToString() + ": type[0]=" + (jsonArray.Count >= 1 ? jsonArray[0].Value<byte>().ToString() : "???") + " Id=" + (jsonArray.Count >= 2 ? jsonArray[1].Value<string>()?.Trim() : "missing") + " data=" + data);
        }
      }
      catch (Exception ex)
      {
        // Unparseable input is logged, and null is returned so the caller can decide what to do
        // with the raw data.
        nextRequest = false;
        LogOCPP.DebugExc(text + "' payload='" + data + " CRASHED: ", ex);
      }
      return null;
    }

    /// <summary>
    /// Processes a request received on the client side.
    /// </summary>
    /// <param name="sendForward">Whether the message is to be forwarded.</param>
    /// <param name="prefix">The log prefix.</param>
    /// <param name="requestID">The request ID.</param>
    /// <param name="action">The action.</param>
    /// <param name="requestData">The request data.</param>
    /// <param name="response">The response.</param>
    /// <param name="request">The request.</param>
    protected virtual void ProcessRequestsOnClient(ref bool sendForward, string prefix, string requestID, string action, JObject requestData, ref IResponse response, ref IRequest request)
    {
      LogOCPP.Debug(prefix + ": ProcessRequestsOnClient: Not implemented: " + action + " Id='" + requestID + "' payload='" + requestData?.ToString());
    }

    /// <summary>
    /// Processes a result received on the server side.
    /// </summary>
    /// <param name="sendForward">Whether the message is to be forwarded.</param>
    /// <param name="prefix">The log prefix.</param>
    /// <param name="requestID">The request ID.</param>
    /// <param name="requestData">The result data.</param>
    /// <param name="request">The request.</param>
    /// <param name="action">The action.</param>
    /// <returns>Whether the message is to be forwarded.</returns>
    protected virtual bool ProcessResultsOnServer(bool sendForward, string prefix, string requestID, JObject requestData, IRequest request, string action)
    {
      LogOCPP.Debug(prefix + ": ProcessResultsOnServer: Not implemented: " + action + " Id='" + requestID + "' payload='" + requestData?.ToString());
      return sendForward;
    }

    /// <summary>
    /// Processes a request received on the server side.
    /// </summary>
    /// <param name="sendForward">Whether the message is to be forwarded.</param>
    /// <param name="prefix">The log prefix.</param>
    /// <param name="requestID">The request ID.</param>
    /// <param name="action">The action.</param>
    /// <param name="requestData">The request data.</param>
    /// <param name="response">The response.</param>
    /// <param name="request">The request.</param>
    protected virtual void ProcessRequestsOnServer(ref bool sendForward, string prefix, string requestID, string action, JObject requestData, ref IResponse response, ref IRequest request)
    {
      LogOCPP.Debug(prefix + ": ProcessRequestsOnServer: Not implemented: " + action + " Id='" + requestID + "' payload='" + requestData?.ToString());
    }

    /// <summary>
    /// Processes a result received on the client side.
    /// </summary>
    /// <param name="sendForward">Whether the message is to be forwarded.</param>
    /// <param name="prefix">The log prefix.</param>
    /// <param name="requestID">The request ID.</param>
    /// <param name="requestData">The result data.</param>
    /// <param name="request">The request.</param>
    /// <param name="action">The action.</param>
    /// <returns>Whether the message is to be forwarded.</returns>
    protected virtual bool ProcessResultsOnClient(bool sendForward, string prefix, string requestID, JObject requestData, IRequest request, string action)
    {
      LogOCPP.Debug(prefix + ": ProcessResultsOnClient: Not implemented: " + action + " Id='" + requestID + "' payload='" + requestData?.ToString());
      return sendForward;
    }

    /// <summary>
    /// Called when a client request was answered with an error.
    /// </summary>
    /// <param name="requestId">
    /// The request id.
    /// </param>
    /// <param name="request">
    /// The request.
    /// </param>
    protected virtual void AbortClientRequest(string requestId, IRequest request)
    {
    }

    /// <summary>
    /// Called when a server request was answered with an error.
    /// </summary>
    /// <param name="requestId">
    /// The request id.
    /// </param>
    /// <param name="request">
    /// The request.
    /// </param>
    protected virtual void AbortServerRequest(string requestId, IRequest request)
    {
    }
    /// <summary>
    /// Takes a pending request by its key.
    /// </summary>
    /// <param name="requestKey">
    /// The request key.
    /// </param>
    private IRequest GetRequest(string requestKey)
    {
      if (pendingRequests.ContainsKey(requestKey))
      {
        IRequest request = pendingRequests[requestKey];
        pendingRequests.Remove(requestKey);
        if (this.Trace || this.traceRequests)
          LogOCPP.Debug(ChargePointID + ": GetRequest: Request='" + requestKey);
        return request;
      }
      return null;
    }
  }
}
