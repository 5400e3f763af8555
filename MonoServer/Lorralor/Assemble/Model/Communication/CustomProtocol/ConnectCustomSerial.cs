/*
 * Drives an SMS modem over a serial port: it negotiates a working message mode, sends text to a
 * list of numbers, and polls received messages for name=value data. SmsModemInitialize must
 * succeed first, because it sets _smsMode, which SendSms and ReadMessages branch on. Every modem
 * exchange goes through SendCommand or WritePdu, which write to the port and then call
 * ReadResponse to collect bytes until one of three terminator strings is seen. The public
 * operations hold the interface's shared lock while they talk to the modem. A failed send or read
 * resets _smsMode to 0 and disconnects, so the next initialization runs the whole handshake again.
 */
namespace Lorralor.Assemble.Model.Communication.CustomProtocol {
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Communication.Interfaces;
    using Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;
    using Lorralor.Assemble.Model.Ports.Extensions;
    
    /// <summary>
    /// Serial transport for the custom SMS protocol; the base class receives the same connector
    /// through _connector, so base-class calls such as Disconnect act on this serial port.
    /// </summary>
    public class ConnectCustomSerial : ConnectCustomBase {
        
        /// <summary>
        /// Selected message mode: 0 means not initialized, 1 means the path that sends an
        /// SmsSubmitMessage PDU, and 2 means the path that sends hex-encoded Unicode text.
        /// ReadMessages and SendSms refuse to work while it is 0.
        /// </summary>
        private int _smsMode;
        
        /// <summary>
        /// Set by the first probe in SmsModemInitialize and used only there, to decide whether the
        /// extra initialization command is sent.
        /// </summary>
        private bool _runExtraInit;
        
        /// <summary>
        /// When true, ReadMessages and DeleteMessage skip the storage-select command.
        /// SmsModemInitialize also skips two setup commands and the mode-2 fallback.
        /// </summary>
        private bool _isFixedStorageModem;
        
        private SerialPortProtocolConnector _serialConnector;
        
        private CommunicationInterface _connectInfo;
        
        /// <summary>
        /// Each of these two waits is used twice per exchange: first as the sleep after writing,
        /// then as the ReadResponse timeout. A long-wait command can therefore take about 6 s of
        /// sleep plus up to 6 s of polling for each byte.
        /// </summary>
        private int _shortWaitMs = 300;
        
        private int _longWaitMs = 6000;
        
        /// <summary>
        /// ReadMessages uses this only on the mode-2 path. Capture groups 1 (memory index), 3 (hex
        /// sender), 5 (date) and 6 (hex content) are read from each match.
        /// </summary>
        private Regex _messageRegex = new Regex(EncodedStrings.Get(-1704797792));
        
        public ConnectCustomSerial(CommunicationInterface connectInfo) {
            this._connectInfo = connectInfo;
            string portName = connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            int baudRate = connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, int.MinValue);
            // Enum.Parse takes the setting as an enum member name, so a setting that names no
            // member throws here and the object is not built.
            Parity parity = ((Parity)(Enum.Parse(typeof(Parity), connectInfo.GetStringSetting(InterfaceSettingIndex.Parity))));
            StopBits stopBits = ((StopBits)(Enum.Parse(typeof(StopBits), connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits))));
            int dataBits = connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, int.MinValue);
            this.WaitAfterWriteTimeout = connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, int.MinValue);
            // The prefix wait copies the after-write sleep, but a 0 is turned into -1.
            // WriteTimeout and ReadTimeout get the same mapping; -1 is SerialPort's infinite
            // timeout.
            this.WaitForPrefixTimeout = ConnectCustomSerial.ZeroToInfinite(this.WaitAfterWriteTimeout);
            this.WriteTimeout = ConnectCustomSerial.ZeroToInfinite(connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue));
            this.ReadTimeout = ConnectCustomSerial.ZeroToInfinite(connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue));
            this._smsMode = 0;
            this._serialConnector = new SerialPortProtocolConnector(portName, baudRate, parity, stopBits, dataBits);
            // This read timeout holds only until the first ReadResponse call, which overwrites it
            // with its own timeout.
            this._serialConnector.GetSerialPort().ReadTimeout = this.ReadTimeout;
            this._serialConnector.GetSerialPort().WriteTimeout = this.WriteTimeout;
            // The base-class field points at the same connector object as _serialConnector.
            this._connector = this._serialConnector;
            LogMfc.Debug((EncodedStrings.Get(-1704797722) 
                            + (portName 
                            + (EncodedStrings.Get(-1704797733) 
                            + (this.WaitAfterWriteTimeout 
                            + (EncodedStrings.Get(-1704797746) 
                            + (this.WaitForPrefixTimeout + (EncodedStrings.Get(-1704797647) + (this.WriteTimeout + (EncodedStrings.Get(-1704797658) + this.ReadTimeout))))))))));
        }
        
        /// <summary>
        /// Maps 0 to -1 (infinite for SerialPort timeouts) and returns any other value as is. For
        /// example, 0 becomes -1, while 500 and -5 are returned unchanged.
        /// </summary>
        private static int ZeroToInfinite(int timeout) {
            if ((timeout != 0)) {
                return timeout;
            }
            return -1;
        }
        
        /// <summary>
        /// Runs the modem handshake and sets _smsMode to 1 or 2 when a mode command is accepted.
        /// When tracing is on, each step is collected in a trace buffer that is logged and sent as
        /// a message at the end. A failure disconnects and returns PortSetValueFailed. An exception
        /// returns the same id without disconnecting. In both cases the lock is released in
        /// finally.
        /// </summary>
        public ResultInfo SmsModemInitialize(SmsPortMfc customPort) {
            // Once a mode has been set, calls return at once and take no lock. A failed send or
            // read sets _smsMode back to 0, which re-enables this path.
            if ((this._smsMode > 0)) {
                return ResultInfo.OK;
            }
            // Holds the interface's shared lock together with the port for the whole handshake, so
            // no send or read on the same interface can interleave. The matching Exit2 is in
            // finally.
            MonitorExt.Enter2(this._connectInfo.LockObject, customPort);
            StringBuilder trace = new StringBuilder();
            try {
                this._serialConnector.GetSerialPort().DtrEnable = true;
                this._serialConnector.GetSerialPort().RtsEnable = true;
                this._serialConnector.GetSerialPort().Encoding = Encoding.ASCII;
                // These defaults apply unless the first probe response says otherwise. With no
                // response, extra init stays on and fixed storage stays off.
                this._isFixedStorageModem = false;
                this._runExtraInit = true;
                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797653));
                string response;
                // The probe response is uppercased and then sorted into one of three cases by
                // substring. The first case marks a fixed-storage modem and turns off extra init.
                // The second sends a follow-up command. The third turns off extra init only. The
                // checks are tested in that order, so the first match wins.
                if (this.SendCommand(EncodedStrings.Get(-1704797668), this._shortWaitMs, out response)) {
                    string upperResponse = response.ToUpper();
                    if (upperResponse.Contains(EncodedStrings.Get(-1704797694))) {
                        this._isFixedStorageModem = true;
                        this._runExtraInit = false;
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797577));
                    }
                    else {
                        if (upperResponse.Contains(EncodedStrings.Get(-1704797585))) {
                            ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797614));
                            ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797624));
                            // A fallback command is sent only if the follow-up is rejected. Its
                            // response is rewritten by two substring replacements before tracing,
                            // and its result is not checked.
                            if (!this.SendCommand(EncodedStrings.Get(-1704797551), this._shortWaitMs, out response)) {
                                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797441));
                                this.SendCommand(EncodedStrings.Get(-1704797463), this._shortWaitMs, out response);
                                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797480) + response.Replace(EncodedStrings.Get(-1704797383), EncodedStrings.Get(-1704797407)).Replace(EncodedStrings.Get(-1704811592), EncodedStrings.Get(-1704797400)));
                            }
                        }
                        else {
                            if (upperResponse.Contains(EncodedStrings.Get(-1704797409))) {
                                this._runExtraInit = false;
                                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797439));
                            }
                        }
                    }
                    // AppendTrace also requires customPort.Trace, so connection-level tracing
                    // alone adds nothing to the buffer here.
                    if ((this.Trace || customPort.Trace)) {
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797338) + response);
                    }
                }
                else {
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797347));
                }
                // The extra command is only attempted. A rejection just clears the flag and is
                // traced, and the handshake goes on.
                if (this._runExtraInit) {
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797259));
                    if (!this.SendCommand(EncodedStrings.Get(-1704797274), this._shortWaitMs, out response)) {
                        this._runExtraInit = false;
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797268));
                    }
                    ConnectCustomSerial.AppendTrace(customPort, trace, response);
                }
                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797308));
                // This command runs on every modem type, and a rejection is traced but does not
                // stop the handshake.
                if (!this.SendCommand(EncodedStrings.Get(-1704797196), this._shortWaitMs, out response)) {
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797191));
                }
                ConnectCustomSerial.AppendTrace(customPort, trace, response);
                // Two more setup commands go only to modems not marked fixed-storage. Their
                // failures are traced and then ignored.
                if (!this._isFixedStorageModem) {
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797232));
                    if (!this.SendCommand(EncodedStrings.Get(-1704797233), this._shortWaitMs, out response)) {
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797133));
                    }
                    ConnectCustomSerial.AppendTrace(customPort, trace, response);
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797143));
                    if (!this.SendCommand(EncodedStrings.Get(-1704797180), this._shortWaitMs, out response)) {
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797068));
                    }
                    ConnectCustomSerial.AppendTrace(customPort, trace, response);
                }
                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797098));
                // The first mode command is the same one SendSms sends before each PDU message,
                // and acceptance selects mode 1.
                if (this.SendCommand(EncodedStrings.Get(-1704797119), this._shortWaitMs, out response)) {
                    this._smsMode = 1;
                    ConnectCustomSerial.AppendTrace(customPort, trace, response);
                    ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797007));
                }
                else {
                    // A fixed-storage modem gets no second chance: if the first mode command fails
                    // it goes straight to the disconnect branch below.
                    if (!this._isFixedStorageModem) {
                        ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704797033));
                        // This command is the same one SendSms sends first on the mode-2 path.
                        // Mode 2 is chosen only if it and the next command are both accepted.
                        if (this.SendCommand(EncodedStrings.Get(-1704797054), this._shortWaitMs, out response)) {
                            ConnectCustomSerial.AppendTrace(customPort, trace, response);
                            ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704796942));
                            if (this.SendCommand(EncodedStrings.Get(-1704796952), this._shortWaitMs, out response)) {
                                this._smsMode = 2;
                                ConnectCustomSerial.AppendTrace(customPort, trace, response);
                                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704796989));
                            }
                            else {
                                // When the second command is rejected, a further command is sent
                                // and _smsMode stays 0. The method still falls through to return
                                // OK, so the next call repeats the handshake, and until then sends
                                // and reads report that no mode is set.
                                ConnectCustomSerial.AppendTrace(customPort, trace, response);
                                ConnectCustomSerial.AppendTrace(customPort, trace, EncodedStrings.Get(-1704796871));
                                this.SendCommand(EncodedStrings.Get(-1704796908), this._shortWaitMs, out response);
                                ConnectCustomSerial.AppendTrace(customPort, trace, response);
                            }
                        }
                        else {
                            ConnectCustomSerial.AppendTrace(customPort, trace, response);
                            // Disconnects before returning failure, so the next attempt opens the
                            // port again.
                            this._connector.Disconnect();
                            if (customPort.Trace) {
                                string traceText = trace.ToString();
                                LogMfc.Debug(traceText);
                                MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new string[] { traceText });
                            }
                            return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { EncodedStrings.Get(-1704796924), EncodedStrings.Get(-1704796813) }, true);
                        }
                    }
                    else {
                        this._connector.Disconnect();
                        ConnectCustomSerial.AppendTrace(customPort, trace, response);
                        if (customPort.Trace) {
                            string traceText = trace.ToString();
                            LogMfc.Debug(traceText);
                            MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new string[] { traceText });
                        }
                        return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { EncodedStrings.Get(-1704796924), EncodedStrings.Get(-1704796813) }, true);
                    }
                }
                // The trace is reported as a connected message only on this success path. Every
                // failure path sends it as a disconnected message.
                if (customPort.Trace) {
                    string traceText = trace.ToString();
                    LogMfc.Debug(traceText);
                    MsgMfc.SendMessage(customPort, SystemMessageId.ComPortConnected, new string[] { traceText });
                }
                return ResultInfo.OK;
            }
            catch (Exception ex) {
                if (customPort.Trace) {
                    string traceText = trace.ToString();
                    LogMfc.Debug(traceText);
                    MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new string[] { traceText });
                }
                LogMfc.DebugExc(EncodedStrings.Get(-1704796924), ex);
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { (EncodedStrings.Get(-1704796837) + ex.Message) }, true);
            }
            finally {
                MonitorExt.Exit2(this._connectInfo.LockObject, customPort);
            }
        }
        
        /// <summary>
        /// Adds a line only when the port has tracing on, so callers may pass step text freely
        /// without checking.
        /// </summary>
        private static void AppendTrace(SmsPortMfc port, StringBuilder trace, string text) {
            if (port.Trace) {
                trace.AppendLine(text);
            }
        }
        
        /// <summary>
        /// Sends the port's pending output text to every number in PhoneNumbers. parm must be an
        /// object[] whose first item is the SmsPortMfc. Results are joined with ';' in number
        /// order; for example, two numbers give "&lt;result1&gt;;&lt;result2&gt;".
        /// </summary>
        public void CallSmsSendMessage(object parm) {
            SmsPortMfc port = ((SmsPortMfc)(((object[])(parm))[0]));
            if (this.Trace) {
                LogMfc.Debug(EncodedStrings.Get(-1704796750));
            }
            // The shared lock is taken before the inner try, so an exception from sending still
            // reaches the finally that releases it.
            MonitorExt.Enter2(this._connectInfo.LockObject, port);
            try {
                StringBuilder results = new StringBuilder();
                try {
                    if (this.Trace) {
                        LogMfc.Debug(EncodedStrings.Get(-1704796771));
                    }
                    // The pending text is taken and cleared before any send. It is therefore
                    // consumed even when every send fails, and the failure message carries it
                    // instead.
                    string text = port.SmsOutput;
                    port.SmsOutput = string.Empty;
                    bool failed = false;
                    // Each number is tried even after an earlier one fails. A single non-success
                    // result marks the whole call as failed.
                    for (int index = 0; index < port.PhoneNumbers.Length; index++) {
                        string result = this.SendSms(port.PhoneNumbers[index], text);
                        if ((result != EncodedStrings.Get(-1704814157))) {
                            failed = true;
                        }
                        if ((index > 0)) {
                            results.Append(';');
                        }
                        results.Append(result);
                    }
                    // Any failed number resets the mode and disconnects, so the next
                    // SmsModemInitialize runs the full handshake again.
                    if (failed) {
                        this._smsMode = 0;
                        this._connector.Disconnect();
                        LogMfc.Debug((EncodedStrings.Get(-1704796675) 
                                        + (results.ToString() 
                                        + (EncodedStrings.Get(-1704802933) 
                                        + (port.PhoneNumber.Value.ToString() 
                                        + (EncodedStrings.Get(-1704796705) 
                                        + (text + EncodedStrings.Get(-1704804298))))))));
                        MsgMfc.SendMessage(port, SystemMessageId.PortSetValueFailed, new string[] { results.ToString(), text, port.PhoneNumber.Value.ToString() });
                    }
                    else if (this.Trace) {
                        LogMfc.Debug((EncodedStrings.Get(-1704796730) 
                                        + (port.PhoneNumber.Value.ToString() 
                                        + (EncodedStrings.Get(-1704796705) 
                                        + (text + EncodedStrings.Get(-1704804298))))));
                    }
                }
                catch (Exception ex) {
                    LogMfc.DebugExc(EncodedStrings.Get(-1704796614), ex);
                    MsgMfc.SendMessage(port, SystemMessageId.PortSetValueFailed, new string[] { ex.Message, results.ToString(), port.PhoneNumber.Value.ToString() });
                }
            }
            finally {
                MonitorExt.Exit2(this._connectInfo.LockObject, port);
                if (this.Trace) {
                    LogMfc.Debug(EncodedStrings.Get(-1704796651));
                }
            }
        }
        
        /// <summary>
        /// Polls the modem for received messages, deletes expired ones and feeds new commands from
        /// known senders to the port. parm is an object[] with the SmsPortMfc first.
        /// LastMessageReceivedTicks works as a high-water mark, so a message still stored in the
        /// modem is acted on only once.
        /// </summary>
        public void CallSmsReadMessage(object parm) {
            SmsPortMfc port = ((SmsPortMfc)(((object[])(parm))[0]));
            if (this.Trace) {
                LogMfc.Debug(EncodedStrings.Get(-1704796557));
            }
            MonitorExt.Enter2(this._connectInfo.LockObject, port);
            string result = string.Empty;
            try {
                if (this.Trace) {
                    LogMfc.Debug(EncodedStrings.Get(-1704796578));
                }
                List<SmsMessageMfc> messages = new List<SmsMessageMfc>();
                // The second list type is read into the same list only if the first read
                // succeeded. A failed first read leaves result holding that error.
                result = this.ReadMessages(messages, ListType.ReceivedRead);
                if ((result == EncodedStrings.Get(-1704814157))) {
                    result = this.ReadMessages(messages, ListType.ReceivedUnread);
                }
                // 6,000,000,000 ticks at 100 ns each is 600 s, so messages older than ten minutes
                // by local clock are deleted instead of processed.
                long expiredTicks = (DateTime.Now.Ticks - 6000000000L);
                long lastReceivedTicks = port.LastMessageReceivedTicks;
                long newestTicks = lastReceivedTicks;
                for (int index = 0; index < messages.Count; index++) {
                    SmsMessageMfc message = messages[index];
                    // Expiry is tested first, so an old message is deleted even if it was never
                    // processed. Newer messages stay in the modem until they expire.
                    if ((message.Date.Ticks < expiredTicks)) {
                        string deleteResult = this.DeleteMessage(message);
                        if ((deleteResult == EncodedStrings.Get(-1704814157))) {
                            if (this.Trace) {
                                LogMfc.Debug((EncodedStrings.Get(-1704796482) + message.ToString()));
                            }
                        }
                        else {
                            LogMfc.Debug((EncodedStrings.Get(-1704796498) 
                                            + (deleteResult 
                                            + (EncodedStrings.Get(-1704813158) + message.ToString()))));
                        }
                    }
                    else if ((message.Date.Ticks > lastReceivedTicks)) {
                        // The sender must equal one of the port's numbers exactly as strings, so a
                        // different number format counts as unknown.
                        bool knownSender = false;
                        for (int numberIndex = 0; numberIndex < port.PhoneNumbers.Length; numberIndex++) {
                            if ((message.PhoneNumberFrom.PhoneNumber == port.PhoneNumbers[numberIndex])) {
                                knownSender = true;
                            }
                        }
                        if (knownSender) {
                            // The uppercased text is split into commands, and each command into
                            // name and value. Only commands with exactly two parts and a parsable
                            // number reach ReceiveData, and all others are skipped silently.
                            foreach (string command in message.SmsContent.ToUpper().Split(SmsPortMfc.SplitCommandChars)) {
                                string[] parts = command.Split(SmsPortMfc.SplitValueChars);
                                double value;
                                if (((parts.Length == 2) 
                                            && ConvertMfc.TryParseAnyDouble(parts[1], out value))) {
                                    port.ReceiveData(parts[0], value, message.Date.Ticks);
                                }
                            }
                            // The mark moves only for messages from known senders, so an unknown
                            // sender's message is rechecked on later polls until it expires.
                            if ((message.Date.Ticks > newestTicks)) {
                                newestTicks = message.Date.Ticks;
                            }
                        }
                        else if (this.Trace) {
                            LogMfc.Debug((EncodedStrings.Get(-1704796518) + message.ToString()));
                        }
                    }
                    else if (this.Trace) {
                        LogMfc.Debug((EncodedStrings.Get(-1704796428) + message.ToString()));
                    }
                }
                // The mark is saved even when the read reported an error, so messages already
                // processed in this call are not processed again.
                port.LastMessageReceivedTicks = newestTicks;
                // Success stamps SetValueOkTicks. An error string from ReadMessages resets the
                // mode and disconnects, so the next initialization runs the handshake again.
                if ((result == EncodedStrings.Get(-1704814157))) {
                    if (this.Trace) {
                        LogMfc.Debug((EncodedStrings.Get(-1704796423) + port.Name));
                    }
                    port.SetValueOkTicks = DateTime.Now.Ticks;
                }
                else {
                    this._smsMode = 0;
                    this._connector.Disconnect();
                    LogMfc.Debug((EncodedStrings.Get(-1704796464) 
                                    + (result 
                                    + (EncodedStrings.Get(-1704796366) + port.Name))));
                    MsgMfc.SendMessage(port, SystemMessageId.PortGetValueFailed, new string[] { result });
                }
            }
            catch (Exception ex) {
                // As in the send path, an exception is reported but leaves _smsMode and the
                // connection as they were.
                LogMfc.DebugExc(EncodedStrings.Get(-1704796379), ex);
                MsgMfc.SendMessage(port, SystemMessageId.PortGetValueFailed, new string[] { ex.Message, result });
            }
            finally {
                MonitorExt.Exit2(this._connectInfo.LockObject, port);
                if (this.Trace) {
                    LogMfc.Debug(EncodedStrings.Get(-1704796400));
                }
            }
        }
        
        /// <summary>
        /// Sends one message and returns the shared success string or a descriptive error string,
        /// chosen by _smsMode. Mode 0 returns the same not-initialized string that ReadMessages
        /// uses.
        /// </summary>
        private string SendSms(string phoneNumber, string text) {
            string response;
            string command;
            // Mode 2 sends a setup command, then the phone number with a prefix hex-encoded as
            // Unicode, then the hex-encoded text. The number and text are each logged with their
            // wait, the command and the response.
            if ((this._smsMode == 2)) {
                command = EncodedStrings.Get(-1704797054);
                if (this.SendCommand(command, this._longWaitMs, out response)) {
                    command = (EncodedStrings.Get(-1704796290) 
                                + (ConvertMfc.UnicodeStr2HexStr((EncodedStrings.Get(-1704796306) + phoneNumber)) + EncodedStrings.Get(-1704796330)));
                    bool numberAccepted = this.SendCommand(command, this._shortWaitMs, out response);
                    LogMfc.Debug((EncodedStrings.Get(-1704796322) 
                                    + (this._shortWaitMs 
                                    + (EncodedStrings.Get(-1704813158) 
                                    + (command 
                                    + ((numberAccepted ? EncodedStrings.Get(-1704803412) : EncodedStrings.Get(-1704796231)) + (EncodedStrings.Get(-1704796244) + response)))))));
                    if (!numberAccepted) {
                        return EncodedStrings.Get(-1704796257);
                    }
                    // The body ends with character 26 (ASCII SUB, Ctrl-Z), and SendCommand then
                    // adds its usual line terminator after it.
                    command = (ConvertMfc.UnicodeStr2HexStr(text) 
                                + (char.ConvertFromUtf32(26) + EncodedStrings.Get(-1704797383)));
                    bool textAccepted = this.SendCommand(command, this._longWaitMs, out response);
                    LogMfc.Debug((EncodedStrings.Get(-1704796176) 
                                    + (this._longWaitMs 
                                    + (EncodedStrings.Get(-1704813158) 
                                    + (command 
                                    + ((textAccepted ? EncodedStrings.Get(-1704803412) : EncodedStrings.Get(-1704796231)) + (EncodedStrings.Get(-1704796244) + response)))))));
                    if (!textAccepted) {
                        return EncodedStrings.Get(-1704796199);
                    }
                    // Acceptance by SendCommand only means the response ended in one of two
                    // markers. Success needs the final marker, so a response ending in the
                    // continuation marker is returned as an error with the response attached.
                    if (response.EndsWith(EncodedStrings.Get(-1704800196))) {
                        return EncodedStrings.Get(-1704814157);
                    }
                    return (EncodedStrings.Get(-1704800209) + response);
                }
                return EncodedStrings.Get(-1704800252);
            }
            if ((this._smsMode == 1)) {
                // Mode 1 builds a submit PDU from the trimmed text, sends the mode command, then a
                // length command, then the PDU itself through WritePdu.
                SmsSubmitMessage pduCommand = new SmsSubmitMessage(new Address(phoneNumber), text.Trim());
                command = EncodedStrings.Get(-1704797119);
                bool success = this.SendCommand(command, this._longWaitMs, out response);
                if (success) {
                    // The length excludes the PDU's first two hex characters (one octet) and
                    // counts octets. For example, a PDU of 50 hex characters gives (50 - 2) / 2 =
                    // 24.
                    command = (EncodedStrings.Get(-1704800154) + ((pduCommand.Pdu.Length - 2) / 2));
                    success = this.SendCommand(command, this._longWaitMs, out response);
                    // The PDU is written when the length command succeeds or its response ends in
                    // the continuation marker. Otherwise success stays false and the response is
                    // judged by the checks below.
                    if ((success || response.EndsWith(EncodedStrings.Get(-1704800169)))) {
                        success = this.WritePdu(pduCommand.Pdu, this._longWaitMs, out response);
                    }
                    LogMfc.Debug((EncodedStrings.Get(-1704800162) 
                                    + (this._longWaitMs 
                                    + (EncodedStrings.Get(-1704813158) 
                                    + (command 
                                    + ((success ? EncodedStrings.Get(-1704803412) : EncodedStrings.Get(-1704796231)) + (EncodedStrings.Get(-1704796244) + response)))))));
                    if (response.EndsWith(EncodedStrings.Get(-1704800196))) {
                        return EncodedStrings.Get(-1704814157);
                    }
                    // A response that still ends in the continuation marker gets one more
                    // long-wait read, which counts as success if it ends in the final marker.
                    if (response.EndsWith(EncodedStrings.Get(-1704800169))) {
                        response = this.ReadResponse(this._longWaitMs);
                        if (response.EndsWith(EncodedStrings.Get(-1704800196))) {
                            return EncodedStrings.Get(-1704814157);
                        }
                    }
                    return (EncodedStrings.Get(-1704800209) + response);
                }
                return EncodedStrings.Get(-1704800072);
            }
            return EncodedStrings.Get(-1704800101);
        }
        
        /// <summary>
        /// Adds the stored messages of the given list type to messages, merges multi-part messages,
        /// and returns the success string or an error string. The storage name is fixed, and every
        /// message gets a MessageLocation in it so DeleteMessage can remove each part later.
        /// </summary>
        private string ReadMessages(List<SmsMessageMfc> messages, ListType status) {
            if ((this._smsMode == 0)) {
                return EncodedStrings.Get(-1704800101);
            }
            string storage = EncodedStrings.Get(-1704800001);
            string response;
            // Fixed-storage modems skip the storage-select command. For others a rejected select
            // stops the read before any listing.
            if ((!this._isFixedStorageModem && !this.SendCommand((EncodedStrings.Get(-1704800026) + (storage + EncodedStrings.Get(-1704796330))), this._longWaitMs, out response))) {
                return (EncodedStrings.Get(-1704800042) + storage);
            }
            // In mode 1 the list type's numeric enum value goes into the list command, and the
            // response is parsed line by line as a header followed by a PDU line.
            if ((this._smsMode == 1)) {
                if (!this.SendCommand((EncodedStrings.Get(-1704799946) + ((int)status)), this._longWaitMs, out response)) {
                    return (EncodedStrings.Get(-1704799961) + status);
                }
                // Splitting on '\r' alone leaves the '\n' of each "\r\n" at the start of the next
                // line, which the PDU cleanup loop below removes.
                string[] lines = response.Split(new char[] {
                            '\r'});
                int lineIndex = 0;
                // The last two split lines are never taken as headers. For example, 5 lines give
                // header checks at indices 0 to 2 only, so a header always has a following PDU
                // line.
                while ((lineIndex < (lines.Length - 2))) {
                    try {
                        int headerPosition = lines[lineIndex].ToUpper().IndexOf(EncodedStrings.Get(-1704799972));
                        if ((headerPosition >= 0)) {
                            // The text after the header (at the found position plus 6) is split on
                            // commas, and its first field must parse as the memory index.
                            string[] fields = lines[lineIndex].Substring((headerPosition + 6)).Split(new char[] {
                                        ','});
                            int memoryIndex;
                            if (int.TryParse(fields[0], out memoryIndex)) {
                                string pdu = lines[(lineIndex + 1)];
                                // Leading characters below '0', such as the '\n' left by the
                                // split, are removed so the PDU starts at its first hex digit.
                                while (((pdu.Length > 0) 
                                            && (pdu[0] < '0'))) {
                                    pdu = pdu.Substring(1);
                                }
                                messages.Add(new SmsMessageMfc(pdu, new MessageLocation(storage, memoryIndex)));
                            }
                            else {
                                LogMfc.Debug((EncodedStrings.Get(-1704800000) + fields[0]));
                            }
                            // A header line and its PDU line are consumed together even when the
                            // index fails to parse. Non-header lines and lines that throw advance
                            // by one.
                            lineIndex = (lineIndex + 2);
                        }
                        else {
                            lineIndex++;
                        }
                    }
                    catch (Exception ex) {
                        LogMfc.DebugExc(EncodedStrings.Get(-1704799919), ex);
                        lineIndex++;
                    }
                }
            }
            else {
                // In mode 2 the list type is mapped to a status string. ReceivedUnread and any
                // other unlisted value fall into the default case.
                string memoryStatus;
                switch (status) {
                    case ListType.All:
                        memoryStatus = EncodedStrings.Get(-1704799928);
                        break;
                    case ListType.ReceivedRead:
                        memoryStatus = EncodedStrings.Get(-1704799810);
                        break;
                    default:
                        memoryStatus = EncodedStrings.Get(-1704799825);
                        break;
                    case ListType.StoredSent:
                        memoryStatus = EncodedStrings.Get(-1704799842);
                        break;
                    case ListType.StoredUnsent:
                        memoryStatus = EncodedStrings.Get(-1704799857);
                        break;
                }
                // This listing uses the short wait, unlike the storage select and the mode-1
                // listing, which use the long wait.
                if (!this.SendCommand((EncodedStrings.Get(-1704799746) + (memoryStatus + EncodedStrings.Get(-1704796330))), this._shortWaitMs, out response)) {
                    return (EncodedStrings.Get(-1704799961) + status);
                }
                try {
                    // Each regex match becomes one message with hex-decoded sender and content. A
                    // match with a bad date or index is logged and skipped, and one that throws is
                    // also skipped without stopping the loop.
                    for (Match match = this._messageRegex.Match(response); match.Success; match = match.NextMatch()) {
                        try {
                            DateTime date;
                            if (!SmsDefinitions.Convert.TryParseSmsDate(match.Groups[5].Value, out date)) {
                                LogMfc.Debug((EncodedStrings.Get(-1704799762) + match.Groups[5].Value));
                            }
                            else {
                                int memoryIndex;
                                if (int.TryParse(match.Groups[1].Value, out memoryIndex)) {
                                    messages.Add(new SmsMessageMfc(ConvertMfc.HexStr2UnicodeStr(match.Groups[3].Value), date, ConvertMfc.HexStr2UnicodeStr(match.Groups[6].Value), new MessageLocation(storage, memoryIndex)));
                                }
                                else {
                                    LogMfc.Debug((EncodedStrings.Get(-1704799692) + match.Groups[1].Value));
                                }
                            }
                        }
                        catch (Exception ex) {
                            LogMfc.DebugExc(EncodedStrings.Get(-1704799719), ex);
                        }
                    }
                }
                catch (Exception ex) {
                    LogMfc.DebugExc(EncodedStrings.Get(-1704799719), ex);
                }
            }
            // Merging runs on the whole list, including messages added by an earlier call with
            // another list type, so parts from both lists can be joined.
            this.MergeConcatenatedMessages(messages);
            return EncodedStrings.Get(-1704814157);
        }
        
        /// <summary>
        /// Joins multi-part messages into their first part in place. A later part must have the
        /// same union identifier and the same sender, and a date within 24 hours of the first part.
        /// Merged parts are removed from the list, and their storage locations move to the first
        /// part so deleting it deletes them all.
        /// </summary>
        private void MergeConcatenatedMessages(List<SmsMessageMfc> messages) {
            for (int first = 0; first < messages.Count; first++) {
                if ((messages[first].IsUnion && (messages[first].UnionNumber == 1))) {
                    // Parts are looked up in order from 2 to UnionCount. A missing part is
                    // skipped, so later parts are still appended and the text can have a gap.
                    for (int part = 2; part <= messages[first].UnionCount; part++) {
                        for (int other = 0; other < messages.Count; other++) {
                            if ((messages[other].IsUnion && ((messages[other].UnionNumber == part) 
                                            && ((messages[other].UnionIdentifyNumber == messages[first].UnionIdentifyNumber) 
                                            && (messages[other].PhoneNumberFrom.PhoneNumber == messages[first].PhoneNumberFrom.PhoneNumber))))) {
                                if ((Math.Abs((messages[other].Date - messages[first].Date).TotalHours) < 24)) {
                                    messages[first].SmsContent = (messages[first].SmsContent + messages[other].SmsContent);
                                    messages[first].Columns.AddRange(messages[other].Columns);
                                    // Removing an entry before first shifts first down by one, so
                                    // it is decremented to keep pointing at the same message.
                                    // Removal after first needs no change.
                                    messages.RemoveAt(other);
                                    if ((other < first)) {
                                        first--;
                                    }
                                    // The union flag is cleared once the last numbered part has
                                    // been appended, even if a middle part was missing. Break
                                    // takes only the first match for each part number.
                                    if ((part == messages[first].UnionCount)) {
                                        messages[first].IsUnion = false;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Deletes every storage location recorded on the message. Each location may need a storage
        /// select first, except on fixed-storage modems. All locations are tried even after one
        /// fails.
        /// </summary>
        private string DeleteMessage(SmsMessageMfc message) {
            string result = EncodedStrings.Get(-1704814157);
            string response;
            for (int index = 0; index < message.Columns.Count; index++) {
                if ((this._isFixedStorageModem || this.SendCommand((EncodedStrings.Get(-1704800026) + (message.Columns[index].StorageName + EncodedStrings.Get(-1704796330))), this._shortWaitMs, out response))) {
                    if (!this.SendCommand((EncodedStrings.Get(-1704799629) + message.Columns[index].MessageIndex), this._shortWaitMs, out response)) {
                        result = (EncodedStrings.Get(-1704799644) + message.Columns[index].MessageIndex);
                    }
                }
                else {
                    result = (EncodedStrings.Get(-1704799673) + message.Columns[index].StorageName);
                }
            }
            // Only the last failure survives. If locations 1 and 3 fail, the text for location 3
            // is returned, and the success string is returned only if none failed.
            return result;
        }
        
        /// <summary>
        /// Writes the PDU as ASCII, then the byte 26 terminator, sleeps, and reads the response. It
        /// returns true only when the final response ends in the success marker.
        /// </summary>
        private bool WritePdu(string pdu, int waitMs, out string response) {
            byte[] endMarker = new byte[] {
                    26};
            // These bytes go straight to BaseStream, with no line terminator and no buffer
            // discard, unlike SendCommand.
            byte[] data = Encoding.ASCII.GetBytes(pdu);
            this._serialConnector.GetSerialPort().BaseStream.Write(data, 0, data.Length);
            this._serialConnector.GetSerialPort().BaseStream.Write(endMarker, 0, 1);
            if ((waitMs > 0)) {
                System.Threading.Thread.Sleep(waitMs);
            }
            response = this.ReadResponse(waitMs);
            int retry = 0;
            if (this.Trace) {
                LogMfc.Debug((EncodedStrings.Get(-1704799578) 
                                + (response.Length 
                                + ((response.Length > 0) 
                                ? (EncodedStrings.Get(-1704799586) + (response + EncodedStrings.Get(-1704804298))) 
                                : string.Empty))));
            }
            // While the response ends in the continuation marker, byte 26 alone is sent again, at
            // most three times (retry 0 to 2), and each retry does a fresh read without the sleep.
            while ((response.EndsWith(EncodedStrings.Get(-1704800169)) && (retry < 3))) {
                LogMfc.Debug((EncodedStrings.Get(-1704799603) 
                                + (retry + EncodedStrings.Get(-1704799512))));
                this._serialConnector.GetSerialPort().BaseStream.Write(endMarker, 0, 1);
                response = this.ReadResponse(waitMs);
                retry++;
            }
            if (((response.Length == 0) 
                        || !response.EndsWith(EncodedStrings.Get(-1704800196)))) {
                LogMfc.Debug((EncodedStrings.Get(-1704799522) 
                                + (response.Length 
                                + ((response.Length > 0) 
                                ? (EncodedStrings.Get(-1704799586) + (response + EncodedStrings.Get(-1704804298))) 
                                : string.Empty))));
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Writes one command plus the line terminator, sleeps waitMs, then reads. It returns true
        /// when the response is non-empty and ends in either the continuation or the final marker,
        /// so callers needing real success must check the final marker themselves.
        /// </summary>
        private bool SendCommand(string command, int waitMs, out string response) {
            if (this.Trace) {
                LogMfc.Debug((EncodedStrings.Get(-1704799451) + command));
            }
            // The command is written only when DiscardBuffer returns true. The sleep and read
            // still happen either way, so the response may contain only what was already arriving.
            if (this._serialConnector.DiscardBuffer()) {
                byte[] data = Encoding.ASCII.GetBytes((command + EncodedStrings.Get(-1704797383)));
                this._serialConnector.GetSerialPort().BaseStream.Write(data, 0, data.Length);
            }
            if ((waitMs > 0)) {
                System.Threading.Thread.Sleep(waitMs);
            }
            response = this.ReadResponse(waitMs);
            if (((response.Length == 0) 
                        || (!response.EndsWith(EncodedStrings.Get(-1704800169)) 
                        && !response.EndsWith(EncodedStrings.Get(-1704800196))))) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Collects bytes until the last characters match one of three terminator strings. On a
        /// read timeout it returns whatever has arrived so far, possibly an empty string. The
        /// timeout restarts for every byte, so a slow trickle can take longer than timeoutMs in
        /// total.
        /// </summary>
        private string ReadResponse(int timeoutMs) {
            StringBuilder received = new StringBuilder();
            // The serial port's own read timeout is set to the same value, so a blocking read
            // inside ReadByte that throws TimeoutException ends the read like polling running out.
            this._serialConnector.GetSerialPort().ReadTimeout = timeoutMs;
            string tail = string.Empty;
            do  {
                try {
                    int value = -1;
                    // Each byte is polled in 10 ms steps, up to timeoutMs / 10 tries. For example,
                    // 300 ms gives 30 tries. With timeoutMs of 0 or less there are no tries, and
                    // the call returns at once with nothing read.
                    for (int remaining = timeoutMs; ((value == -1) 
                                && (remaining > 0)); remaining = (remaining - 10)) {
                        value = this._serialConnector.ReadByte();
                        System.Threading.Thread.Sleep(10);
                    }
                    if ((value != -1)) {
                        char character = ((char)(value));
                        received.Append(character);
                        tail = (tail + character.ToString());
                    }
                    // Only the last ten characters are kept for terminator matching, so each
                    // terminator can be at most ten characters long to be found.
                    if ((tail.Length > 10)) {
                        tail = tail.Substring((tail.Length - 10), 10);
                    }
                    // A poll run that got no byte ends the read early, with a log line giving the
                    // timeout and the bytes received.
                    if ((value == -1)) {
                        LogMfc.Debug((EncodedStrings.Get(-1704799459) 
                                        + (timeoutMs 
                                        + (EncodedStrings.Get(-1704801477) 
                                        + (received.Length 
                                        + ((received.Length > 0) 
                                        ? (EncodedStrings.Get(-1704799367) + (received.ToString() + EncodedStrings.Get(-1704804298))) 
                                        : string.Empty))))));
                        if (this.Trace) {
                            LogMfc.Debug((EncodedStrings.Get(-1704799383) + received));
                        }
                        return received.ToString();
                    }
                }
                catch (TimeoutException) {
                    LogMfc.Debug((EncodedStrings.Get(-1704799408) 
                                    + (timeoutMs 
                                    + (EncodedStrings.Get(-1704801477) 
                                    + (received.Length 
                                    + ((received.Length > 0) 
                                    ? (EncodedStrings.Get(-1704799367) + (received.ToString() + EncodedStrings.Get(-1704804298))) 
                                    : string.Empty))))));
                    if (this.Trace) {
                        LogMfc.Debug((EncodedStrings.Get(-1704799383) + received));
                    }
                    return received.ToString();
                }
            }
            while (!(tail.EndsWith(EncodedStrings.Get(-1704800196)) || (tail.EndsWith(EncodedStrings.Get(-1704800169)) || tail.EndsWith(EncodedStrings.Get(-1704799302)))));
            if (this.Trace) {
                LogMfc.Debug((EncodedStrings.Get(-1704799383) + received));
            }
            return received.ToString();
        }
    }
}
