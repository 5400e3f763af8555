using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// The BacnetComPort implements the IComPortMfc interface to be able interface the BACnet protocol like all other
    /// communication ports in the modular embedded controller(aka MFC) framework.
    /// </summary>
    /// <seealso cref="Lorralor.Assemble.Model.Communication.Generic.IComPortMfc" />
    public class BacnetComPort : Lorralor.Assemble.Model.Communication.IComPortMfc
    {
        #region private members
        /// <summary>
        /// connection object to bacnet device
        /// </summary>
        ConnectBacnetBase FConnect = null;

        /// <summary>
        /// connection type, bacnet can be connected via ip
        /// </summary>
        ConnectionTypes FConnectionType;

        /// <summary>
        /// connection and setting parameters
        /// </summary>
        Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface FConnectInfo;

        /// <summary>
        /// Logs the ComPort interactions complete if true, otherwise not
        /// </summary>
        bool FTrace;
        #endregion

        #region public properties
        /// <summary>
        /// Gets or sets the type of the connection.
        /// </summary>
        /// <value>
        /// The type of the connection.
        /// </value>
        public ConnectionTypes ConnectionType { get { return FConnectionType; } set { FConnectionType = value; } }

        /// <summary>
        /// @exclude Fields below are only public in order to be used by reflection.
        /// </summary>
        public bool Trace
        {
            get
            {
                return FTrace;
            }

            set
            {
                FTrace = value;
            }
        }

        #endregion

        #region IComPortMfc Members

        /// <summary>
        /// @exclude Connect to bacnet device(Use ConnectInfo Property to 
        /// set relevant connection data before calling this method)
        /// </summary>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo Connect()
        {
            // Uses whatever ConnectInfo holds. If it is null, InternalConnect returns a
            // ComPortMissing result instead of throwing.
            return this.Connect(ConnectInfo);
        }

        /// <summary>
        /// @exclude Connect to bacnet device with supplied parameters
        /// </summary>
        /// <param name="oConnectInfo">Connection and settings parameters</param>
        /// <returns>
        /// Returns true if connection to bacnet device could be established, otherwise false
        /// </returns>
        public Lorralor.Assemble.Model.Common.ResultInfo Connect(Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface oConnectInfo)
        {
            // The settings are stored before connecting, so they stay in place even if the connect
            // fails.
            FConnectInfo = oConnectInfo;
            return InternalConnect();
        }

        /// <summary>
        /// Internals the connect.
        /// </summary>
        /// <returns></returns>
        private Lorralor.Assemble.Model.Common.ResultInfo InternalConnect()
        {
            try
            {
                if (FConnectInfo != null)
                {
                    // Only IP is handled. Any other ConnectionType value is reported as a missing
                    // port.
                    switch (ConnectionType)
                    {
                        case ConnectionTypes.IP:
                            // The ID is held as a string setting and must parse as an integer. The
                            // ushort cast keeps only the low 16 bits, so for example 70000 becomes
                            // 4464.
                            int iID = Convert.ToInt32(FConnectInfo.GetStringSetting(Lorralor.Assemble.Model.Communication.InterfaceSettingIndex.ID));
                            // int.MinValue is the fallback when a setting is absent. It is passed
                            // through the casts unchanged in meaning, so ConnectBacnetIP receives
                            // these values as they stand.
                            int iCustom1 = FConnectInfo.GetIntSetting(Lorralor.Assemble.Model.Communication.InterfaceSettingIndex.Custom1, int.MinValue);
                            int iSendTimeout = FConnectInfo.GetIntSetting(Lorralor.Assemble.Model.Communication.InterfaceSettingIndex.SendTimeout, int.MinValue);
                            int iReceiveTimeout = FConnectInfo.GetIntSetting(Lorralor.Assemble.Model.Communication.InterfaceSettingIndex.ReceiveTimeout, int.MinValue);
                            // 47808 (0xBAC0) is the standard BACnet/IP UDP port.
                            FConnect = new ConnectBacnetIP(FConnectInfo, (ushort)iID, (uint)iCustom1, BacnetServer.DEFAULT_PORT, iSendTimeout, iReceiveTimeout);
                            break;
                        default:
                            return new Lorralor.Assemble.Model.Common.ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.ComPortMissing, new string[] { "Bacnet ComPort missing in Connect(string sComPort)" }, true);
                    }
                    // Connect is called only after FConnect was assigned, so a previous connection
                    // object is replaced, not reused.
                    FConnect.Connect();
                }
                else
                    return new Lorralor.Assemble.Model.Common.ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.ComPortMissing, new string[] { "Bacnet ComPort missing in Connect(string sComPort)" }, true);
            }
            catch (System.TimeoutException)
            {
                // A timeout is not forwarded to the schema exception handler. It only produces the
                // result object.
                return new Lorralor.Assemble.Model.Common.ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.ComPortMissing, new string[] { "Bacnet ComPort missing in Connect(string sComPort)" }, true);
            }
            catch (Exception ex)
            {
                // Other exceptions are also reported through the schema before the result is
                // returned.
                GlobalsMfc.Schema.SendExceptionMessage(
                    "Exception while commuting with bacnetdevice with Type: "
                    + ConnectionType.ToString()
                    + " Setting: "
                    + ConnectInfo.ToString()
                    + " Message: "
                    + ex.Message, ex);
                return new Lorralor.Assemble.Model.Common.ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.ComPortMissing, new string[] { "Bacnet ComPort missing in Connect(string sComPort)" }, true);
            }
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Disconnect from bacnetdevice
        /// </summary>
        /// <returns>
        /// Returns true if disconnection succeeded, otherwise false
        /// </returns>
        public Lorralor.Assemble.Model.Common.ResultInfo Disconnect()
        {
            if (FConnect != null)
                FConnect.Disconnect();
            // Always reports OK, also when no connection object exists yet.
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Indicates current connection state in ComPort
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (FConnect == null)
                    return false;
                else
                    return FConnect.IsConnected();
            }
        }

        /// <summary>
        /// @exclude Reconnect and leave current connection at same state
        /// </summary>
        /// <returns>True if reconnect passed otherwise false</returns>
        public Lorralor.Assemble.Model.Common.ResultInfo ReConnect()
        {
            // Results are merged with ResultInfo.Add starting from null, so failures from both
            // Disconnect and InternalConnect are kept.
            Lorralor.Assemble.Model.Common.ResultInfo oReturn = null;
            try
            {
                // A live connection is left untouched. Only a lost one is torn down and rebuilt.
                if (!IsConnected)
                {
                    // This line dereferences FConnectInfo, so a null ConnectInfo ends in the catch
                    // below, which uses the null-conditional operator.
                    LogMfc.Debug("BacnetComPort.ReConnect: try to reconnect to " + FConnectInfo.DetailName);
                    oReturn = Lorralor.Assemble.Model.Common.ResultInfo.Add(oReturn, Disconnect());
                    oReturn = Lorralor.Assemble.Model.Common.ResultInfo.Add(oReturn, InternalConnect());
                }
                else
                    oReturn = Lorralor.Assemble.Model.Common.ResultInfo.OK;
            }
            catch (System.Exception ex1)
            {
                oReturn = Lorralor.Assemble.Model.Common.ResultInfo.Add(oReturn, new Lorralor.Assemble.Model.Common.ResultInfo(ex1, new string[] { "BacnetComPort.ReConnect: " + FConnectInfo?.ToString() }));
            }
            return oReturn;
        }

        /// <summary>
        /// @exclude Get or setting Connection parameters
        /// </summary>
        /// <value>
        /// Connection parameters
        /// </value>
        public Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface ConnectInfo
        {
            get
            {
                return FConnectInfo;
            }
            set
            {
                FConnectInfo = value;
            }
        }

        /// <summary>
        /// @exclude Check if the connection is available with defined parameters
        /// </summary>
        /// <param name="oConnectInfo">Connection parameters</param>
        /// <returns>
        /// True if connection available with parameters otherwise false
        /// </returns>
        public Lorralor.Assemble.Model.Common.ResultInfo CanConnect(Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface oConnectInfo)
        {
            ResultInfo res = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    FConnectInfo = oConnectInfo;
                    res = ResultInfo.Add(res, Disconnect());
                    res = ResultInfo.Add(res, InternalConnect());
                }
                else
                    res = new ResultInfo(SystemMessageId.CantConnect, new string[] { "Bacnet Can't Connect in CanConnect(ConnectInfoPar oConnectInfo) because both COM port and Default com port missing!", }, true);
            }
            catch (System.Exception ex1)
            {
                // Reached only with a non-null oConnectInfo, because the null case is handled
                // without an exception.
                res = ResultInfo.Add(res, new ResultInfo(ex1, new string[] { "BacnetComPort.CanConnect: " + oConnectInfo.DetailName }));
            }
            return res;
        }

        /// <summary>
        /// @exclude Initializes the communication port, reads the config and sets the port manager. 
        /// </summary>
        /// <param name="modul">The modul.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo InitializeModul(Lorralor.Assemble.Model.Modules.AnyModulMfc modul)
        {
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

        /// <summary>
        /// @exclude UnInitializes the communication port.
        /// </summary>
        /// <param name="modul">The modul.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo UnInitializeModul(Lorralor.Assemble.Model.Modules.AnyModulMfc modul)
        {
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

        /// <summary>
        /// @exclude
        /// Sets the current value of port.
        /// Same as set port.Current value
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            // Writes the port's Current connector.
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// @exclude Send port value to the port
        /// </summary>
        /// <param name="port">Port to be set</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, Lorralor.Assemble.Model.Connect.PortConnector connector)
        {
            // Without a connection object or a live connection, a connection lost result is
            // returned.
            if (!IsConnected)
                return new ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.PortSetValueFailed, new string[] { "comport:connection lost" });

            Ports.Extensions.BacnetPortConfigItem portNode = null;
            try
            {
                // Connector IDs start at 32 and index the config items from 0. For example, ConID
                // 35 selects Items[3]. An ID below 32 or past the end throws, and the outer catch
                // returns it as a result.
                portNode = ((Lorralor.Assemble.Model.Ports.Extensions.BacnetPortMfc)port).Config.Items[connector.ConID - Ports.Extensions.BacnetPortMfc.FirstConID];

                // Inputs, and outputs without a value, are skipped and reported as OK with nothing
                // sent.
                if (portNode.IsOutput)
                {
                    if (connector.Value.HasValue)
                    {
                        // Up to 3 attempts. A false reply, a timeout or any other exception each
                        // starts the next attempt. Only after all three fail is
                        // ComPortCommandError returned.
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                int iCustom1 = BacnetServer.DEFAULT_PORT;

                                // On first use the module's Custom1 text, or 47808 if it is empty,
                                // is cached into Settings. Later calls read only the cached entry.
                                if (!port.Modul.Settings.ContainsKey(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1))
                                {
                                    if (!string.IsNullOrEmpty(port.Modul.Custom1))
                                        port.Modul.Settings.Add(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1, port.Modul.Custom1);
                                    else
                                        port.Modul.Settings.Add(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1, BacnetServer.DEFAULT_PORT);
                                }
                                // The value must convert to 0..65535. A non-numeric or
                                // out-of-range value throws on every attempt, and the silent catch
                                // turns that into the final write error.
                                iCustom1 = Convert.ToUInt16(port.Modul.Settings[Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1]);
                                // The module address is stored as a number and formatted to dotted
                                // IP text. The value is sent as float, so a double loses precision
                                // beyond about 7 significant digits.
                                if (FConnect.SendWritePropertyRequest(IPAddressFormatter.LongToIP((long)port.Modul.Address), iCustom1, portNode.ObjectID, (uint)portNode.ObjectType, (byte)portNode.Priority, (float)connector.Value.Value, port.Trace))
                                    return ResultInfo.OK;
                            }
                            catch (System.TimeoutException)
                            {
                                // Only the timeout case is logged. Other exceptions retry without
                                // a log entry.
                                LogMfc.Debug(string.Format("BacNETComPort SetPortValue index is: " + "{0} " + "value is: " + "{1} " + "object id is: " + "{2} " + "type is: " + "{3}", port.MAddress, portNode.Name, portNode.ObjectID, portNode.ObjectType));
                                continue;
                            }
                            catch (Exception)
                            {

                            }
                        }

                        return new Lorralor.Assemble.Model.Common.ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.ComPortCommandError, new string[] { "Bacnet ObjectID: " + portNode.ObjectID + " Command: Write" + "  Bacnet IP: " + port.Modul.Address }, true);
                    }
                }

            }
            catch (Exception ex)
            {
                return new Lorralor.Assemble.Model.Common.ResultInfo(ex, new string[] { "Failed to execute write command on port" });
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Gets the current port value from the port.
        /// Store value in port.Currentvalue and port.CurrentvalueText
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// @exclude Gets the port value.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="connector">The connector.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, Lorralor.Assemble.Model.Connect.PortConnector connector)
        {
            // Same connection check as in SetPortValue.
            if (!IsConnected)
                return new ResultInfo(Lorralor.Assemble.Model.Common.SystemMessageId.PortGetValueFailed, new string[] { "comport:connection lost" });

            Ports.Extensions.BacnetPortConfigItem portNode = null;
            try
            {
                Ports.Extensions.BacnetPortMfc bacnetPort = (Ports.Extensions.BacnetPortMfc)port;

                // Same mapping as for writes: ConID 32 is the first config item.
                int conIDOffset = connector.ConID - Ports.Extensions.BacnetPortMfc.FirstConID;
                portNode = bacnetPort.Config.Items[conIDOffset];

                try
                {
                    int iCustom1 = BacnetServer.DEFAULT_PORT;

                    // Same lazy caching of the Custom1 port setting as in SetPortValue.
                    if (!port.Modul.Settings.ContainsKey(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1))
                    {
                        if (!string.IsNullOrEmpty(port.Modul.Custom1))
                            port.Modul.Settings.Add(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1, port.Modul.Custom1);
                        else
                            port.Modul.Settings.Add(Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1, BacnetServer.DEFAULT_PORT);
                    }
                    iCustom1 = Convert.ToUInt16(port.Modul.Settings[Lorralor.Assemble.Model.Modules.CustomSettingsType.Custom1]);

                    // Single attempt with no retry, unlike writes. On success the read request is
                    // expected to store the value on bacnetPort.
                    if (FConnect.SendReadPropertyRequest(bacnetPort, IPAddressFormatter.LongToIP((long)port.Modul.Address), iCustom1, portNode.ObjectID, (uint)portNode.ObjectType, port.Trace))
                        return ResultInfo.OK;
                    else
                        return new Lorralor.Assemble.Model.Common.ResultInfo(
                                Lorralor.Assemble.Model.Common.SystemMessageId.ComPortCommandError,
                                new string[] { "Bacnet ObjectID: "
                                        + portNode.ObjectID
                                        + " Command: Read"
                                        + "  Bacnet IP: "
                                        + port.Modul.Address },
                                true);
                }
                catch (System.TimeoutException)
                {
                    LogMfc.Debug(string.Format("BacNETComPort GetPortValue timed-out index is: " + "{0} " + "value is: " + "{1} " + "object id is: " + "{2} " + "type is: " + "{3}", port.MAddress, portNode.Name, portNode.ObjectID, portNode.ObjectType));

                    // Only a timeout marks the connector value as null with reason
                    // CommunicationError. A false reply or another exception leaves the previous
                    // value in place.
                    connector.SetValueFromPin(Common.NullReasons.CommunicationError, true);

                    return new Lorralor.Assemble.Model.Common.ResultInfo(
                                Lorralor.Assemble.Model.Common.SystemMessageId.ComPortCommandError,
                                new string[] { "Bacnet ObjectID: "
                                        + portNode.ObjectID
                                        + " Type: " + portNode.ObjectType
                                        + " Command: Read"
                                        + "  Bacnet IP: "
                                        + port.Modul.Address },
                                true);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a cast error or a bad ConID, ends here.
                return new Lorralor.Assemble.Model.Common.ResultInfo(ex, new string[] { "Failed to execute write command on port" });
            }
        }

        /// <summary>
        /// @exclude Initializes the comPort bacnet.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo Initialize(Lorralor.Assemble.Model.Connect.SchemaMfc schema)
        {
            LogMfc.Debug(string.Format("Running on OS: " + "{0}", RuntimeInformationExtension.GetOSInformation()));
            LogMfc.Debug(string.Format("Running on Dotnet: " + "{0} " + "{1}", RuntimeInformationExtension.GetEnvironmentInformation(), RuntimeInformationExtension.GetInstallationType()));
            return ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Changes the address of the modul/port group from iOldAddress to iNewAddress.
        /// Not supported by the bacnet port.
        /// </summary>
        /// <param name="iOldAddress">The o address.</param>
        /// <param name="iNewAddress">The n address.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            // Throws instead of returning a ResultInfo, so generic callers must catch
            // NotSupportedException.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// @exclude Resets a single modul.
        /// Not supported by the bacnet port.
        /// </summary>
        /// <param name="iAddress">The address.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo ResetModul(ulong iAddress)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// @exclude Gets the type of the modul/ modul configuration and returns to iFutusType
        /// Not supported by the bacnet port.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="iAddress">The address.</param>
        /// <param name="iFutusType">Type of the futus.</param>
        /// <param name="strFirmware">The string firmware.</param>
        /// <param name="strFullFirmware">The string full firmware.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// @exclude Gets the type of the first modul
        /// Not supported by the bacnet port.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="iAddress">The address.</param>
        /// <param name="iFutusType">Type of the futus.</param>
        /// <param name="strFirmware">The string firmware.</param>
        /// <param name="strFullFirmware">The string full firmware.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        #region config

        /// <summary>
        /// @exclude Sets the config for the port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo SetPortConfig(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            // Config and mode calls are accepted as no-ops so the generic port manager can call
            // them on any port.
            return ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Gets the port config.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetPortConfig(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion config

        /// <summary>
        /// @exclude Sets the mode configuration for new port mode for kombiports
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo SetPortMode(Lorralor.Assemble.Model.Ports.KombiPortBaseMfc port)
        {
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

        /// <summary>
        /// @exclude Gets the mode configuration for kombiports
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public Lorralor.Assemble.Model.Common.ResultInfo GetPortMode(Lorralor.Assemble.Model.Ports.KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion IComPortMfc Members
    }
}
