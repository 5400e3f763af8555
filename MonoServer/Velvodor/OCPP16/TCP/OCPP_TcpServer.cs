using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;

namespace Velvodor.OCPP16.TCP
{
    /// <summary>
    /// The central system's listener on one port: the WebSocket server of the connector assembly,
    /// serving the path of each server connector on that port (ws://host:port/ocpp/CHARGEPOINTID).
    /// </summary>
    public class OCPP_TcpServer : IOCPP_Listener
    {
        private readonly OCPP_Manager _manager;
        private readonly IPEndPoint _endPoint;
        private readonly CreateNewChargePointDelegate _createNewChargePoint;
        /// <summary>
        /// Paths already served on this port. The set also serves as the lock for StartListener and
        /// StopListener.
        /// </summary>
        private readonly HashSet<string> _servicePaths = new HashSet<string>();
        private IOCPP_Listener _server;

        public OCPP_TcpServer(OCPP_Manager manager, IPEndPoint endPoint, CreateNewChargePointDelegate createNewChargePoint)
        {
            _manager = manager;
            _endPoint = endPoint;
            _createNewChargePoint = createNewChargePoint ?? ((m, serverHostPath, chargePointID) => m.CreateNewChargePoint(serverHostPath, chargePointID));
        }

        /// <summary>
        /// Starts the server, or adds the paths of connectors enabled since.
        /// </summary>
        public void StartListener()
        {
            lock (_servicePaths)
            {
                // For local name "cs" and port 8080 this is "cs:8080". A connector
                // "cs:8080/ocpp/CP1" then yields servicePath "/ocpp/CP1", keeping its leading
                // slash.
                string hostPort = OCPP_ConnectorServer.LocalHostName + ":" + _endPoint.Port.ToString();
                foreach (OCPP_ConnectorBase connector in _manager.OCPP_Connectors.ToArray())
                {
                    string hostPathID = connector.ServerHostPathID;
                    // Requiring the "/" keeps "cs:80" from matching connectors on "cs:8080".
                    if (!(connector is OCPP_ConnectorServer) || !hostPathID.StartsWith(hostPort + "/"))
                        continue;
                    string servicePath = hostPathID.Substring(hostPort.Length);
                    // Paths already added are skipped, so repeated calls only pick up newly
                    // enabled connectors.
                    if (!_servicePaths.Add(servicePath))
                        continue;
                    // The first matching path creates the server. Later paths are added at runtime
                    // through dynamic binding, which throws RuntimeBinderException if the server
                    // type has no AddService.
                    if (_server == null)
                    {
                        // The throwOnError flag makes a missing class fail here instead of
                        // returning null.
                        Type type = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Constants.Dll_Connector_NET)).GetType(Constants.Dll_Connector_NET_SERVER_CLASS, true);
                        _server = (IOCPP_Listener)Activator.CreateInstance(type, _manager, "ws://" + _endPoint.ToString(), servicePath, _createNewChargePoint);
                        _server.StartListener();
                    }
                    else
                        ((dynamic)_server).AddService(servicePath);
                    LogOCPP.Debug("OCPP_TcpServer serves " + servicePath + " on " + _endPoint);
                }
            }
        }

        public void StopListener()
        {
            lock (_servicePaths)
            {
                _server?.StopListener();
                // With the paths cleared, the next StartListener builds a new server and adds
                // every path again.
                _server = null;
                _servicePaths.Clear();
            }
        }
    }
}
