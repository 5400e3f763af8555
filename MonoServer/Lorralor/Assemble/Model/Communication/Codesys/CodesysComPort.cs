/*
 * Connects the port layer to Codesys software sensors through one shared SRCodesysNetVars
 * instance. Connect, ReConnect and CanConnect all end in OpenConnection, which takes the IP
 * setting from the stored CommunicationInterface and opens the net variables. SetPortValue copies
 * scaled input values from a CodesysPortMfc into its config items and sends them. GetPortValue
 * receives the items and writes scaled, clamped output values back to the port's connectors. Both
 * point the shared net variables at the module address first, and the config, mode, module and
 * schema hooks just return OK.
 */
using System;

namespace Lorralor.Assemble.Model.Communication.Codesys
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.CodesysNetVars;
    using Lorralor.Assemble.Model.Communication.Interfaces;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Modules;
    using Lorralor.Assemble.Model.Ports;
    using Lorralor.Assemble.Model.Ports.Extensions;
    using Lorralor.Core.Logging;

    /// <summary>
    /// ComPort für Kommunikation zu Codesys Softwaresensoren
    /// </summary>
    public partial class CodesysComPort: IComPortMfc
    {

        /// <summary>
        /// Connect info.
        /// </summary>
        protected CommunicationInterface _connectInfo = null;

        /// <summary>
        /// Netvars controller.
        /// </summary>
        protected SRCodesysNetVars _netvars = new SRCodesysNetVars();

        /// <summary>
        /// When set, connection changes and port value transfers send trace messages.
        /// </summary>
        private bool trace;

        public bool Trace
        {
            get
            {
                return this.trace;
            }
            set
            {
                this.trace = value;
            }
        }
//------------------------------------------------------------------------------------------------------------------------
        #region Connect
        public ResultInfo Connect()
        {
            // Reuses the stored connection info; if none was set, OpenConnection returns a
            // ComPortMissing result.
            return this.Connect(this.ConnectInfo);
        }
//.............................................................................
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // The info is stored before opening, so it stays set even if opening fails, and later
            // ReConnect calls use it.
            this._connectInfo = oConnectInfo;

            return this.OpenConnection();
        }
//.............
        private ResultInfo OpenConnection()
        {
            try
            {
                if (this._connectInfo != null)
                {
                    // The IP is read again on every open, so a changed setting takes effect at the
                    // next open.
                    this._netvars.IpAddress = this._connectInfo.GetStringSetting( InterfaceSettingIndex.IP);
                    this._netvars.Connect();
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Connection established");
                    }
                }
                else
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConnectInfo=null" }, true);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported and turned into a ComPortMissing result instead of being
                // thrown, so callers see them only through the ResultInfo.
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Can´t Open Codesys netvars: " + this.ConnectInfo.ToString() + ": " + ex.Message, ex);
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "ConnectInfo=null" }, true);
            }
            return ResultInfo.OK;
        }
        #endregion Connect
//------------------------------------------------------------------------------------------------------------------------
        #region Disconnect

        public ResultInfo Disconnect()
        {
            // Returns OK even when nothing was open.
            if (this._netvars != null)
            {
                this._netvars.Disconnect();
                if (this.Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Connection closed");
                }
            }
            return ResultInfo.OK;
        }
        #endregion Disconnect
//------------------------------------------------------------------------------------------------------------------------
        #region IsConnected

        public bool IsConnected
        {
            get
            {
                // False when there are no net variables; otherwise their own open state decides.
                if (this._netvars != null)
                {
                    return this._netvars.IsOpen();
                }
                return false;
            }
        }
        #endregion IsConnected
//------------------------------------------------------------------------------------------------------------------------
        #region ReConnect

        public ResultInfo ReConnect()
        {
            ResultInfo oResult = null;
            try
            {
                // Only a lost connection is reopened: the old one is closed, OpenConnection runs,
                // and both results are merged with ResultInfo.Add. An open connection is left
                // alone and reports OK.
                if (this.IsConnected == false)
                {
                    LogMfc.Debug("Reconnect serial port:" + this._connectInfo.DetailName);
                    oResult = ResultInfo.Add(oResult, this.Disconnect());
                    oResult = ResultInfo.Add(oResult, this.OpenConnection());
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Reconnect serial port:" + (oResult.CanContinue ? "OK" : "Failed"));
                    }
                }
                else
                {
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Reconnect serial port:Alreasy connected");
                    }
                    oResult = ResultInfo.OK;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a ResultInfo merged with any result gathered so far instead of
                // propagating to the caller.
                oResult = ResultInfo.Add(oResult, new ResultInfo(ex, new string[] { "ConnectInfo: " + this._connectInfo?.ToString() }));
            }
            return oResult;
        }
        #endregion ReConnect
//------------------------------------------------------------------------------------------------------------------------
        #region ConnectInfo

        public CommunicationInterface ConnectInfo
        {
            get
            {
                return this._connectInfo;
            }
            set
            {
                this._connectInfo = value;
            }
        }
        #endregion ConnectInfo
//------------------------------------------------------------------------------------------------------------------------
        #region CanConnect

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo oResult = ResultInfo.OK;
            try
            {
                // The check works by actually reconnecting with the given info. This replaces the
                // stored info and leaves the connection open on success.
                if (oConnectInfo != null)
                {
                    this._connectInfo = oConnectInfo;
                    oResult = ResultInfo.Add(oResult, this.Disconnect());
                    oResult = ResultInfo.Add(oResult, this.OpenConnection());
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Reconnect serial port:" + (oResult.CanContinue ? "OK" : "Failed"));
                    }
                }
                else
                {
                    // A null argument leaves the stored info and the current connection unchanged.
                    oResult = new ResultInfo(SystemMessageId.CantConnect, new string[] { "ConnectInfo is null" }, true);
                }
            }
            catch (Exception ex)
            {
                oResult = ResultInfo.Add(oResult, new ResultInfo(ex, new string[] { "ConnectInfo: " + oConnectInfo.DetailName }));
            }
            return oResult;
        }
        #endregion CanConnect
//------------------------------------------------------------------------------------------------------------------------
        #region InitializeModul

        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            if (this.Trace)
            {
                MsgMfc.SendTraceMessage(modul, "Modul successfull Initialized");
            }
            return ResultInfo.OK;
        }
        #endregion

        #region UnInitializeModul

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }
        #endregion UnInitializeModul
//------------------------------------------------------------------------------------------------------------------------
        #region SetPortValue

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // The connector is ignored and the whole port is written.
            return this.SetPortValue(port);
        }
//.............................................................................
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            // A closed connection or a port that is not a CodesysPortMfc returns an error result
            // before anything is sent.
            if (!this._netvars.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "Device not connected!" });
            }
            if (port is CodesysPortMfc == false)
            {
                return new ResultInfo(SystemMessageId.InvalidPortType);
            }
            try
            {
                CodesysPortMfc cyPort = (CodesysPortMfc)port;
                // MultiInputs and Config.Items are matched by position, so Items needs at least as
                // many entries as MultiInputs.
                for (int i = 0; i < cyPort.MultiInputs.Length; i++)
                {
                    CodesysPortConfigItem item = cyPort.Config.Items[i];
                    PortConnector inp = cyPort.MultiInputs[i];
                    // Only input items whose connector has a value are updated, scaled by Divisor;
                    // for example, 2.5 with Divisor 10 sends 25. All other items keep their
                    // previous PinValue and are still sent.
                    if (item.IsInput && inp.Value.HasValue)
                    {
                        item.PinValue = inp.Value.Value * item.Divisor;
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(port, "[Input-" + i.ToString() + ":" + item.Name + "=" + item.PinValue.ToString() + " <= " + inp.Value.Value.ToString());
                        }
                    }
                    else
                    {
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(port, "[Input-" + i.ToString() + ":" + item.Name + "=" + item.PinValue.ToString());
                        }
                    }
                }
                // The shared net variables are pointed at this module's address before each send,
                // because one instance serves every port.
                this._netvars.CobID = (int)port.Modul.Address;
                this._netvars.SendAPdu(cyPort, cyPort.Config.Items, port.Trace);
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "SetPortValue" });
            }
        }
        #endregion SetPortValue
//------------------------------------------------------------------------------------------------------------------------
        #region GetPortValue

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // The connector is ignored and the whole port is read.
            return this.GetPortValue(port);
        }
//.............................................................................
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            if (!this._netvars.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "Device not connected!" });
            }
            if (port is CodesysPortMfc == false)
            {
                return new ResultInfo(SystemMessageId.InvalidPortType);
            }
            CodesysPortMfc cyPort = (CodesysPortMfc)port;

            try
            {
                // The address has to be set before ReceiveAPdu, for the same sharing reason as in
                // SetPortValue.
                this._netvars.CobID = (int)port.Modul.Address;
                this._netvars.ReceiveAPdu(cyPort, cyPort.Config.Items, port.Trace);
                for (int i = 0; i < cyPort.MultiInputs.Length; i++)
                {
                    CodesysPortConfigItem item = cyPort.Config.Items[i];
                    PortConnector inp = cyPort.MultiInputs[i];
                    // Only output items are copied to the connector at the same position; the
                    // other connectors keep their values and are only traced.
                    if (item.IsOutput)
                    {
                        if (item.IsBoolean)
                        {
                            // Boolean values pass through without scaling or clamping.
                            inp.Value = item.PinValue;
                        }
                        else
                        {
                            // double.MinValue in PinValue marks a missing reading and becomes
                            // MissingValue.
                            if (item.PinValue == double.MinValue)
                            {
                                inp.Value = NullReasons.MissingValue;
                            }
                            else
                            {
                                // Reverses the send scaling and then clamps to Min and Max. For
                                // example, PinValue 25 with Divisor 10 gives 2.5, which a Max of 2
                                // cuts to 2.
                                double val = item.PinValue / item.Divisor;
                                if (val > item.Max)
                                {
                                    val = item.Max;
                                }
                                else if (val < item.Min)
                                {
                                    val = item.Min;
                                }
                                inp.Value = val;
                            }
                        }
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(port, "[Input-" + i.ToString() + ":" + item.Name + "=>" + inp.Value.ToString() + " (" + item.PinValue.ToString());
                        }
                    }
                    else
                    {
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(port, "[Input-" + i.ToString() + ":" + item.Name + "=>" + inp.Value.ToString());
                        }
                    }
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                // On any failure the current value and every connector are marked InvalidValue, so
                // no stale reading is left on the port.
                cyPort.Current.SetValueFromPin(NullReasons.InvalidValue, true);
                foreach (PortConnector item in cyPort.MultiInputs)
                {
                    item.SetValueFromPin(NullReasons.InvalidValue, true);
                }
                return new ResultInfo(ex, new string[] { "GetPortValue" });
            }
        }
        #endregion GetPortValue
//------------------------------------------------------------------------------------------------------------------------
        #region SetPortConfig

        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // Config, mode and schema setup need no work for Codesys here; each of these methods
            // returns OK.
            return ResultInfo.OK;
        }
        #endregion SetPortConfig
//------------------------------------------------------------------------------------------------------------------------
        #region GetPortConfig

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion GetPortConfig
//------------------------------------------------------------------------------------------------------------------------
        #region SetPortMode

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion SetPortMode
//------------------------------------------------------------------------------------------------------------------------
        #region GetPortMode

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion GetPortMode
//------------------------------------------------------------------------------------------------------------------------
        #region Initialize

        /// <summary>
        /// Konfiguration übernehmen.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }
        #endregion Initialize
    }
}
