using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// Handed to a listener so it can build a charge point object for a given host path and charge
    /// point id.
    /// </summary>
    public delegate IOCPP_ChargingPoint CreateNewChargePointDelegate(OCPP_Manager manager, string serverHostPath, string chargePointID);

    public delegate IOCPP_Listener CreateNewListenerDelegate(OCPP_Manager manager, OCPP_ConnectorBase connector, CreateNewChargePointDelegate createNewChargePoint);

    public enum ConnectionStates
    {
        Disconnected,
        Connecting,
        Connected,
        WaitingConnectClient,
        CLOSED
    }

    /// <summary>
    /// Accepts or opens the connections of charging points.
    /// </summary>
    public interface IOCPP_Listener
    {
        void StartListener();
        void StopListener();
    }

    /// <summary>
    /// A charging point as one side of an OCPP link.
    /// </summary>
    public interface IOCPP_ChargingPoint : IDisposable
    {
        string ChargePointID { get; set; }
        string ServerHostPath { get; set; }
        string ServerHostPathID { get; }
        string ListenerKey { get; }
        bool Trace { get; set; }
        bool IsNotAssigned { get; }
        OCPP_ProcessorBase Processor { get; set; }

        void SetListenerKey();
        void AssignConnector(OCPP_ConnectorBase ocpp_Connector);
        void RemoveConnector(OCPP_ConnectorBase ocpp_Connector);
        void RefreshConnector(OCPP_ConnectorBase connector);
        void CloneSettings(IOCPP_ChargingPoint old);
        /// <summary>
        /// Takes one raw text frame. onServer says which side of the link received it, and the
        /// three out flags tell the caller how the frame is to be handled afterwards.
        /// </summary>
        string ProcessTextMessage(string data, bool onServer, out bool sendForward, out bool nextRequest, out bool isResponse);
    }

    /// <summary>
    /// The central system's side of the link to a charging point.
    /// </summary>
    public interface IOCPP_ChargingPointServer : IOCPP_ChargingPoint
    {
        ConnectionStates ClientState { get; set; }
        /// <summary>
        /// A ConcurrentQueue, so frames can be added and taken from different threads without extra
        /// locking. Each JArray is one OCPP-J frame.
        /// </summary>
        ConcurrentQueue<JArray> ClientQueue { get; }
        event EventHandler ClientStateChanged;

        void StartCharging(int connectorId, string remoteStartIdTag);
        void StopCharging(int connectorId);
        void SendResetToClient(bool hard);
        void SendGetConfigurationToClient();
    }

    /// <summary>
    /// The charging point's side of the link to its central system.
    /// </summary>
    public interface IOCPP_ChargingPointClient : IOCPP_ChargingPoint
    {
        ConnectionStates ServerState { get; set; }
        /// <summary>
        /// Same queue type as ClientQueue, on the charge point's side of the link.
        /// </summary>
        ConcurrentQueue<JArray> ServerQueue { get; }
        bool ServerIsConnectedAndRegistered { get; }
        int OpenHeartBeats { get; }
        bool ReconnectRequest { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string UseChargePointID { get; set; }
        string UseServerHostPathID { get; }
        event EventHandler ServerStateChanged;

        void SendBootNotification();
        void TrySendEverySecond();
    }
}
