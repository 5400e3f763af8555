using System;
using WebSocketSharp;
using WebSocketSharp.Server;

using Velvodor.OCPP16;

namespace Velvodor.OCPP16.WSS
{
    /// <summary>
    /// Represents a WebSocket server for OCPP (Open Charge Point Protocol) communication.
    /// </summary>
    public class OCPP_WssServer : IOCPP_Listener
    {
        private string _ocppUrl;
        private string _servicePath;
        private WebSocketServer _webSocketServer;

        private OCPP_Manager _manager;
        private CreateNewChargePointDelegate _createNewChargePointDelegate;

        /// <summary>
        /// Initializes a new instance of the <see cref="OCPP_WssServer"/> class with the specified OCPP URL.
        /// </summary>
        /// <param name="ocppUrl">The URL for the WebSocket server in the format required by OCPP.</param>
        public OCPP_WssServer(OCPP_Manager manager, string ocppUrl, string servicePath, CreateNewChargePointDelegate createNewChargePointDelegate)
        {
            _ocppUrl = ocppUrl;
            _servicePath = servicePath;
            _createNewChargePointDelegate = createNewChargePointDelegate;
            _manager = manager;
        }


        /// <summary>
        /// Starts the WebSocket server. Listening for incoming connections.
        /// </summary>
        public void StartListener()
        {
            try
            {
                // A second start while a server exists is ignored, so the first server and its
                // service registration stay in place.
                if (_webSocketServer is object) return;
                _webSocketServer = new WebSocketServer(_ocppUrl); // z. B. ws://127.0.0.1:9000

                AddService(_servicePath);

                _webSocketServer.Start();
                LogOCPP.Debug("OCPP_WssServer started on " + _ocppUrl);
            }
            catch (Exception ex)
            {
                // Start failures are logged and swallowed; the listener field is cleared so a
                // later start attempt builds a fresh server.
                LogOCPP.DebugExc("OCPP_WssServer EXCEPTION starting Port " + _ocppUrl, ex);
                _webSocketServer = null;
                return;
            }
        }


        /// <summary>
        /// Serves one more path on the server; paths are matched exactly, so each charge point ID
        /// has its own.
        /// </summary>
        public void AddService(string servicePath)
        {
            // The initializer runs for each new session, so every connection's behavior
            // receives the same manager and charge point factory.
            _webSocketServer.AddWebSocketService<MessageProcessor>(
                servicePath,
                p =>
                {
                    p.Manager = _manager;
                    p.CreateNewChargePointDelegate = _createNewChargePointDelegate;
                    p.Protocol = OCPP_ProcessorBase.HttpProtOcpp16;
                });
        }

        /// <summary>
        /// Stops the WebSocket server.
        /// </summary>
        public void StopListener()
        {
            try
            {
                if (_webSocketServer == null) return;
                _webSocketServer.Stop();
                // Clearing the field after stopping lets StartListener build a fresh server on the
                // next call.
                _webSocketServer = null;
            }
            catch (Exception ex)
            {
                LogOCPP.Debug("OCPP_WssServer stop error: " + ex.Message + ", ipEndPoint" + _ocppUrl);
            }
        }

    }
}
