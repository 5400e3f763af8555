/*
 * Talks Modbus TCP to one device through a TcpClient. Connect starts an asynchronous connect and
 * waits on an event that the connect callback sets. Each public read or write then takes the
 * shared port lock, reconnects if needed, builds a request in the base class's _write_message
 * buffer, sends it, and reads the framed reply into _response_message. SendModbusMessage and the
 * write methods make up to two attempts and skip up to 64 non-matching replies per attempt, and
 * any later read waits longer once a mismatch is seen. Repeated send or receive failures force a
 * Disconnect and Connect, and a successful exchange or connect resets that failure count.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.Modbus {
    /// <summary>
    /// Holds one socket to one endpoint. The socket, the stream, the message buffers and the
    /// failure counters are shared by every caller, so each public I/O method does its work inside
    /// ComInterface.LockObject.
    /// </summary>
    public class ConnectModbusTCP : ConnectModbusBase {
        /// <summary>
        /// When true, sends set WriteTimeout and replies are read as whole length-framed frames,
        /// with failures rethrown as TimeoutException. When false, each reply is one raw Read of at
        /// most 255 bytes, and failures are rethrown unchanged.
        /// </summary>
        public bool HandleTimeout = true;
        /// <summary>
        /// Reset before each BeginConnect and set in the finally of ConnectCallback, so
        /// UsingConWaitTimeout wakes on success, on failure and on a stale callback alike.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);
        private string tcp_ip;
        private int tcp_port = 502; // Standardport
        private int m_sendTimeOut = 1000;
        private int m_receiveTimeOut = 2000;
        /// <summary>
        /// Written by ConnectCallback on a thread-pool thread and read by UsingConWaitTimeout after
        /// the event fires. It is true only when EndConnect completed for the current client.
        /// </summary>
        private bool invoked;
        /// <summary>
        /// Set for the whole of UsingConWaitTimeout, so a second connect attempt that reaches the
        /// lock check during that time gives up at once instead of starting another socket.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Exception captured by ConnectCallback. UsingConWaitTimeout rethrows it when the event
        /// fires without a successful connect.
        /// </summary>
        private Exception Err;
        /// <summary>
        /// UTC tick count of the last successful connect or exchange. SendTimeoutErrProc uses it to
        /// judge how long failures have lasted.
        /// </summary>
        private long SendLastTicks;
        /// <summary>
        /// Count of consecutive send or receive failures since the last reset. It climbs to 50 and
        /// stays there.
        /// </summary>
        private int SendTimeouts;
        private TcpClient TCPClient;
        private NetworkStream nwStream;
        /// <summary>
        /// Prefix for every log line from this instance. It is built once in the constructor from
        /// the given ip and port.
        /// </summary>
        private string s_ip_port;

        public ConnectModbusTCP(
            CommunicationInterface ci,
            string ip,
            int port,
            int sendTimeout,
            int receiveTimeout)
            : base(ci) {
            // A sendTimeout or receiveTimeout of int.MinValue keeps the default of 1000 ms or 2000
            // ms. Any other value, including zero or a negative, replaces the default.
            tcp_ip = ip;
            tcp_port = port;
            s_ip_port = ip + ":" + tcp_port.ToString();
            IPAddress tmp_ip;
            IPAddress.TryParse(ip, out tmp_ip);
            ReconnectBeforeIO = true;
            if(sendTimeout != int.MinValue)
                m_sendTimeOut = sendTimeout;
            if(receiveTimeout != int.MinValue)
                m_receiveTimeOut = receiveTimeout;
        }

        /// <summary>
        /// When true, each read or write calls Connect first if IsOpen reports false. When false,
        /// those methods return their failure value instead of reconnecting.
        /// </summary>
        public bool ReconnectBeforeIO { get; set; } = true;

        /// <summary>
        /// Writes str to the debug log with the ip:port prefix.
        /// </summary>
        private void DebugTrace(string str) {
            LogMfc.Debug(s_ip_port + ": " + str);
        }

        /// <summary>
        /// 根据设定的超时时间连接仪表
        /// </summary>
        private bool UsingConWaitTimeout(int waitTimeout, out string errMsg) {
            // A missing port or lock is reported as a plain false with a message, not as an
            // exception.
            if(ComInterface == null || ComInterface.LockObject == null) {
                errMsg = "DeviceModbus: COM port is null!";
                return false;
            }
            // The waitTimeout is spent twice, once on acquiring the lock and once on the connect
            // below. With the 4000 ms passed by Connect, a call can block for about 8 s. Callers
            // already hold the same lock when they call Connect, so this nested entry has to
            // succeed on the same thread for a reconnect to proceed.
            if(connecting || !Monitor.TryEnter(ComInterface.LockObject, waitTimeout)) {
                errMsg = "Port using by another device, retry in 20s!";
                return false;
            }
            try {
                connecting = true;
                // The event and Err are cleared before the new socket exists, so a result left
                // over from an earlier attempt cannot be mistaken for this one.
                mre.Reset();
                Err = null;
                // Drops any previous client and stream first. After that, a late callback from the
                // old client no longer matches TCPClient and is closed as stale.
                CloseRs("init");
                LogMfc.Debug(s_ip_port + ": Connecting...");
                TCPClient = new TcpClient();
                TCPClient.ReceiveTimeout = m_receiveTimeOut; //设置数据接收超时
                TCPClient.SendTimeout = m_sendTimeOut;//设置数据发送超时
                // Modbus requests are small, so Nagle's delay is turned off on both the client and
                // its socket to send each request at once.
                TCPClient.NoDelay = true;
                TCPClient.Client.NoDelay = true;
                // The new client is passed as AsyncState so the callback can tell whether it
                // belongs to the current attempt.
                TCPClient.BeginConnect(tcp_ip, tcp_port, ConnectCallback, TCPClient);

                // The event is set in every callback path. Returning true only means the callback
                // ran; invoked and Err then tell success apart from failure.
                if(mre.WaitOne(waitTimeout, false)) {
                    if(invoked) {
                        errMsg = "C";//连接成功；
                        return true;
                    } else if(Err != null) {
                        DebugTrace(Err.Message);
                        CloseRs("con_err");
                        // Rethrows the exception from the callback thread on the caller's thread.
                        // Connect turns it into a TimeoutException.
                        throw Err;
                    } else {
                        errMsg = "Connect failed!";//连接失败
                        DebugTrace(errMsg);
                        CloseRs("con_false");
                        return false;
                    }//连接失败          
                } else {
                    errMsg = "Connection Timeout Error!";
                    DebugTrace(errMsg);
                    // On timeout the client is closed and TCPClient cleared, so when its callback
                    // arrives later it takes the stale branch.
                    CloseRs("con_tout");
                    return false;
                }//连接超时
            } finally {
                // The flag is cleared and the lock released on every path, including the throw of
                // Err.
                connecting = false;
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 连接回调
        /// </summary>
        private void ConnectCallback(IAsyncResult result) {
            // Runs on a thread-pool thread when the connect attempt started in UsingConWaitTimeout
            // finishes.
            invoked = false;
            var client = result.AsyncState as TcpClient;
            try {
                // If the connect already timed out or another attempt replaced TCPClient, this
                // client is closed here and its result ignored. The finally still sets the event.
                if(!ReferenceEquals(client, TCPClient)) {
                    LogMfc.Debug(s_ip_port + ": stale connection!");
                    ClosePort(client, "stale");//已经关闭
                    return;
                }
                // A null Client means the client was already closed, so nothing is done beyond
                // setting the event.
                if(client.Client != null) {//判断句柄同时判断是否在等待
                    if(client.Connected) {
                        client.EndConnect(result);
                        invoked = true;
                        // A fresh connection clears the failure counter and restarts the 15 s
                        // window used by SendTimeoutErrProc.
                        SendTimeoutReset();
                        nwStream = client.GetStream();
                        // The stream gets the configured timeouts. Read later overrides
                        // ReadTimeout for each reply.
                        nwStream.ReadTimeout = m_receiveTimeOut;
                        nwStream.WriteTimeout = m_sendTimeOut;
                    } else {
                        LogMfc.Debug(s_ip_port + ": no connection!");
                        ClosePort(client, "connection_fault");
                    }
                }
            } catch(Exception e) {
                // Any failure, including one thrown by EndConnect, is stored in Err for the
                // waiting thread and closes this client.
                invoked = false;
                Err = e;
                ClosePort(client, "callback_fault");
            } finally {
                mre.Set();
            }
        }

        /// <summary>
        /// Closes the stream before the client and nulls both fields, so IsOpen reports false
        /// afterwards. The log text tags the close in any error logged while closing the client.
        /// </summary>
        private void CloseRs(string log) {
            if(nwStream != null) {
                ClosePort(nwStream);
                nwStream = null;
            }
            if(TCPClient != null) {
                ClosePort(TCPClient, log);
                TCPClient = null;
            }
        }

        /// <summary>
        /// Read TCP
        /// </summary>
        private int Read(int sendTimeOut) {
            // Reads exactly one Modbus TCP frame into _response_message and returns its length. A
            // missing lock is reported as a TimeoutException, like the read failures below.
            if(ComInterface == null || ComInterface.LockObject == null) {
                throw new TimeoutException("DeviceModbus: COM port is null!");
            }
            ComInterface.LockObject.Enter();
            try {
                long ticks = DateTime.UtcNow.Ticks;
                // The argument becomes the stream's read timeout for this frame, so a retry wait
                // passed in by WaitReadModbusResult lasts until the next Read call changes it.
                nwStream.ReadTimeout = sendTimeOut;
                int pos = 0;
                // NetworkStream.Read may return fewer bytes than asked, so the 6-byte header is
                // collected in a loop. A return of 0 means the peer closed the connection.
                while(pos != 6) {
                    int b = nwStream.Read(_response_message, pos, 6 - pos);
                    if(b == 0) {
                        throw new TimeoutException("Read Err(Received No Message)!");
                    }
                    pos += b;
                }
                // Bytes 4 and 5 of the Modbus TCP header are a big-endian count of the bytes that
                // follow. The host-order value is swapped and cast to ushort, then 6 is added for
                // the header. For example, header bytes 00 05 give 6 + 5 = 11.
                int length = 6 + (ushort)(IPAddress.HostToNetworkOrder(BitConverter.ToInt16(_response_message, 4)));
                // Rejects a frame that would not fit in the receive buffer, instead of reading
                // past its end.
                if(length > _response_message.Length) {
                    throw new InvalidDataException("Read Err(Invalid Message Length " + length.ToString() + ")!");
                }

                // Reads the rest of the frame, again in a loop, until the position reaches the
                // declared length.
                while(pos != length) {
                    int b = nwStream.Read(_response_message, pos, length - pos);
                    if(b == 0) {
                        throw new TimeoutException("Read Err(Received No Message)!");
                    }
                    pos += b;
                }
                return pos;
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// Milliseconds elapsed since tick_start, as text. For example, 25,000,000 ticks elapsed
        /// gives "2500".
        /// </summary>
        private static string TimeSpanToString(long tick_start) {
            return ((DateTime.UtcNow.Ticks - tick_start) / TimeSpan.TicksPerMillisecond).ToString();
        }

        /// <summary>
        /// tcp连接
        /// </summary>
        public override void Connect() {
            bool waitOk;
            string errMsg;
            try {
                // Waits up to 4000 ms for the lock and again up to 4000 ms for the connect.
                waitOk = UsingConWaitTimeout(4000, out errMsg);
            } catch(Exception err) {
                DebugTrace(err.Message);
                // Every connect failure, whether thrown or returned, reaches the caller as a
                // TimeoutException carrying the same message.
                throw new TimeoutException(err.Message);
            }
            if(!waitOk)
                throw new TimeoutException(errMsg);
        }
        /// <summary>
        /// 判断是否已经连接
        /// </summary>
        public override bool IsOpen() {
            // A null client or socket means CloseRs ran or no connect has succeeded yet.
            if(TCPClient == null) {
                return false;
            }
            if(TCPClient.Client == null) {
                return false;
            }
            // Socket.Connected reflects the outcome of the last operation on the socket, so a
            // dropped peer can still show as open until a read or write fails.
            return TCPClient.Client.Connected;
        }
        /// <summary>
        /// 检查读得到的回码是否正确
        /// </summary>
        protected bool ReadResultOk(
        byte[] message,
        byte[] response_message,
        int response_message_length,
        bool trace) {
            // Byte 7 of a Modbus TCP frame is the function code, after the 6-byte header and the
            // unit id. The reply is accepted only when more than 7 bytes arrived and its function
            // code equals the request's.
            if(response_message_length > 7 && response_message[7] == message[7]) {
                return true;
            }
            // Any reply whose function code differs from the request's, or equals 0x84, is
            // rejected without logging.
            if(response_message[7] == 0x84 || response_message[7] != message[7]) {
                return false;
            }
            // Reached only when the codes are equal but 7 bytes or fewer were received. This is
            // the single logged rejection.
            LogMfc.Debug("Error Response Code:" + response_message[7].ToString("X2") + "(Req Code:" + message[7].ToString("X2") + ")");
            return false;
        }
        /// <summary>
        /// Read
        /// </summary>
        public override DoubleN Read(
            byte address,
            ModbusPortConfigItem config,
            bool trace) {
            // Every failure in this method comes back as a null DoubleN with a reason, except
            // exceptions from Connect or SendModbusMessage, which propagate after the lock is
            // released.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return (DoubleN)NullReasons.CommunicationFault;
            }
            ComInterface.LockObject.Enter();
            try {
                // Connect is called while this lock is held, and it enters the same lock again.
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return (DoubleN)NullReasons.CommunicationFault;
                }

                // result_len stays 0 if the connection was lost before sending. ReadResultOk then
                // rejects the buffer, because its length check requires more than 7 bytes.
                SendModbusMessage(address, config.RegisterID, (byte)config.FunctionRead, config.Quantity, trace, out int result_len);
                if(ReadResultOk(_write_message, _response_message, result_len, trace)) {
                    // The value is decoded from the reply buffer by the base class, using the
                    // register settings in config.
                    return DecodeValue(_response_message, result_len, 0x00, address, config, trace);
                } else {
                    return (DoubleN)NullReasons.SlaveResponseFault;
                }
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public override DoubleN ReadDouble(
            byte address,
            ushort registerID,
            ReadFunctions function,
            ushort count,
            bool trace,
            DataTypes dataType,
            bool signed,
            ByteOrders order) {
            // Passes its arguments straight to the Read overload with the same parameters.
            return Read(address, registerID, function, count, trace, dataType, signed, order);
        }
        /// <summary>
        /// 
        /// </summary>
        public override DoubleN Read(
            byte address,
            ushort registerID,
            ReadFunctions function,
            ushort count,
            bool trace,
            DataTypes dataType,
            bool signed,
            ByteOrders order) {
            // Same flow as the config-based Read, but the register, function, count and decoding
            // options come in as separate arguments.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return (DoubleN)NullReasons.CommunicationFault;
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return (DoubleN)NullReasons.CommunicationFault;
                }

                // NTemp is the received frame length, and the decoder uses it to bound its work.
                SendModbusMessage(address, registerID, (byte)function, count, trace, out int NTemp);
                if(ReadResultOk(_write_message, _response_message, NTemp, trace)) {
                    return DecodeValue(_response_message, NTemp, 0x00, address, function, count, dataType, signed, order, trace);
                } else {
                    return (DoubleN)NullReasons.SlaveResponseFault;
                }
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public override DoubleN[] ReadMulti(
            byte address,
            ModbusPortConfigItem config,
            bool trace) {
            // Each failure returns the error array built from config. Decoding exceptions are also
            // caught below and mapped to that array.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return CreateMultiCommunicationError(config);
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return CreateMultiCommunicationError(config);
                }
                // The span to read runs from the first configured register to the end of the last
                // one. For example, a first RegisterID of 100 and a last RegisterID of 104 with
                // Quantity 2 give 104 - 100 + 2 = 6 registers.
                var tmpMc = config.MultiConfigs.Last();
                ushort count = (ushort)(tmpMc.RegisterID - config.MultiConfigs.First().RegisterID + tmpMc.Quantity);
                // The request starts at config.RegisterID, with the span worked out above as its
                // length.
                SendModbusMessage(address, config.RegisterID, (byte)config.FunctionRead, count, trace, out int result_len);

                if(ReadResultOk(_write_message, _response_message, result_len, trace)) {
                    try {
                        // A reply that passes ReadResultOk but cannot be decoded is reported as a
                        // communication error, not thrown.
                        return DecodeMultiValue(_response_message, result_len, 0x00, address, config, count);
                    } catch {
                        return CreateMultiCommunicationError(config);
                    }
                } else {
                    return CreateMultiCommunicationError(config);
                }
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public override DoubleN[] ReadMulti(
            byte address,
            ReadFunctions function,
            ushort startRegister,
            ushort quantity,
            bool trace) {
            // Reads quantity registers from startRegister. Failures become an error array of
            // length quantity.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return CreateMultiCommunicationError(quantity);
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return CreateMultiCommunicationError(quantity);
                }
                SendModbusMessage(address, startRegister, (byte)function, quantity, trace, out int result_len);

                if(ReadResultOk(_write_message, _response_message, result_len, trace)) {
                    try {
                        // The function code is passed as a byte to the decoder, together with the
                        // requested quantity.
                        return DecodeMultiValue(_response_message, result_len, 0x00, address, (byte)function, quantity);
                    } catch(Exception) {
                        return CreateMultiCommunicationError(quantity);
                    }
                } else {
                    return CreateMultiCommunicationError(quantity);
                }
            } finally {
                ComInterface.LockObject.Exit();
            }
        }

        /// <summary>
        /// Sends length bytes of message. A failure counts toward a forced reconnect before the
        /// exception leaves this method.
        /// </summary>
        private void SendModbusMessageHel(byte[] message, int length) {
            if(HandleTimeout) {
                try {
                    // WriteTimeout is set again before each send, so it stays at the configured
                    // value even after another call changed the stream.
                    nwStream.WriteTimeout = m_sendTimeOut;
                    nwStream.Write(message, 0, length);
                } catch(Exception err) {
                    // The failure is counted, which may already reconnect, before the error is
                    // rethrown as a TimeoutException with the endpoint in its text.
                    SendTimeoutErrProc("heltimeout1");
                    LogMfc.Debug(s_ip_port + ": " + "heltimeouterr:" + err.Message);
                    throw new TimeoutException("heltimeout1" + s_ip_port + " server not accessable:" + err.Message);
                }
            } else {
                try {
                    nwStream.Write(message, 0, length);
                } catch {
                    SendTimeoutErrProc("nohaandle1");
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the byte length of the next reply in _response_message, using Read's framing
        /// when HandleTimeout is set.
        /// </summary>
        private int WaitReadModbusResult(bool isRetry) {
            int networkdatalen;
            if(HandleTimeout) {
                long ticks = DateTime.UtcNow.Ticks;
                try {
                    if(isRetry) {
                        // After a mismatched reply the wait doubles. For example, the default 2000
                        // ms becomes 4000 ms.
                        networkdatalen = Read(m_receiveTimeOut + m_receiveTimeOut);
                    } else {
                        networkdatalen = Read(m_receiveTimeOut);
                    }
                } catch(Exception err) {
                    // Counting happens before the rethrow, so a long run of timeouts can trigger
                    // Disconnect and Connect from inside this handler. An exception from that
                    // Connect replaces the read error.
                    SendTimeoutErrProc("heltimeout2");
                    // This specific IOException code gets a message without the inner text; any
                    // other failure appends err.Message. Both include the elapsed milliseconds.
                    if(err is IOException err2 && err2.HResult == -2146232800) {
                        throw new TimeoutException("heltimeout2" + TimeSpanToString(ticks) + " timeout server not accessable:" + s_ip_port + " server not accessable:");
                    } else {
                        throw new TimeoutException("heltimeout2" + TimeSpanToString(ticks) + " timeout server not accessable:" + s_ip_port + " server not accessable:" + err.Message);
                    }
                }
            } else {
                try {
                    // Without HandleTimeout there is no framing: one Read of up to 255 bytes is
                    // taken as the whole reply, and a return of 0 is passed back as a length.
                    networkdatalen = nwStream.Read(_response_message, 0, 255);
                } catch {
                    SendTimeoutErrProc("nohaandle2");
                    throw;
                }
            }
            return networkdatalen;
        }

        /// <summary>
        /// Called after a successful connect and after a matched reply. It clears the failure run
        /// and restarts the 15 s window.
        /// </summary>
        private void SendTimeoutReset() {
            SendTimeouts = 0;
            SendLastTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// From the 11th consecutive failure onward, a reconnect happens only if no success came
        /// within the last 150,000,000 ticks (15 s). Once the count reaches 50, every further
        /// failure reconnects. For example, failure 12 at 20 s after the last success disconnects
        /// and connects again.
        /// </summary>
        private void SendTimeoutErrProc(string log) {
            if(SendTimeouts < 50) {
                SendTimeouts++;
                if(SendTimeouts > 10) {
                    if(SendLastTicks + 150000000 < DateTime.UtcNow.Ticks) {
                        LogMfc.Debug(s_ip_port + ": " + log + ",long time failed, reconnect. ");
                        // A successful reconnect resets the counter through ConnectCallback. A
                        // failed one throws a TimeoutException out of this method.
                        Disconnect();
                        Connect();
                    }
                }
            } else {
                LogMfc.Debug(s_ip_port + ": " + log + ",too much failed, reconnect. ");
                Disconnect();
                Connect();
            }
        }

        /// <summary>
        /// Sends one read request and leaves the matching reply in _response_message, with its
        /// length in result_len. It makes at most two attempts, and the exception from the second
        /// attempt reaches the caller.
        /// </summary>
        private void SendModbusMessage(
           byte address,
           ushort registerID,
           byte function,
           ushort count,
           bool trace,
           out int result_len) {
            // The public callers already check the connection, but this method checks again
            // because it can also run without a prior check, and it leaves result_len at 0 when no
            // connection exists.
            if(!IsOpen() && ReconnectBeforeIO) {
                Connect();
            }
            result_len = 0;
            if(!IsOpen())
                return;
            int retry_count = 0;
            bool isRetry = false;
            while(retry_count < 2) {
                retry_count++;
                try {
                    // The request is rebuilt on every attempt into the shared _write_message
                    // buffer. nLen is its length in bytes.
                    ConnectModbusBase.FormatModbusMessage(0x00, address, registerID, function, count, _write_message, out uint nLen);
                    SendModbusMessageHel(_write_message, (int)nLen);
                    if(trace) {
                        LogMfc.TraceBytes(_write_message, (int)nLen, "Snd");
                    }
                    result_len = WaitReadModbusResult(isRetry);
                    if(trace) {
                        LogMfc.TraceBytes(_response_message, result_len, "Rcv");
                    }
                    int x = 0;
                    // A reply that does not match the request, such as a late answer to an earlier
                    // request, is dropped and the next frame is read. At most 64 such replies are
                    // skipped.
                    while(x < 64 && !ResponseMatchRequest(_write_message, _response_message, result_len, trace)) {
                        x++;
                        // Once set, isRetry stays true for the rest of this call, so every later
                        // read, including one on the second attempt, uses the doubled timeout.
                        isRetry = true;
                        if(trace) {
                            LogMfc.Debug(s_ip_port + " " + x.ToString() + "xx=========================");
                            LogMfc.TraceBytes(_response_message, result_len, "RcvRetry" + x.ToString());
                        }
                        result_len = WaitReadModbusResult(isRetry);
                    }
                    // After 64 mismatches the loop still breaks, with the last reply and its
                    // length left in place. The caller's ReadResultOk then judges that reply.
                    if(x < 64) {
                        SendTimeoutReset();
                        if(trace && retry_count > 1) {
                            LogMfc.Debug(s_ip_port + ": lerneNode use retry succeed " + retry_count.ToString());
                        }
                    }
                    break;
                } catch(Exception err) {
                    // A first-attempt exception leads straight to a second send. Any reconnect in
                    // between comes only from the failure counting in the send or read helpers.
                    if(retry_count >= 2) {
                        throw;
                    } else {
                        if(trace) {
                            LogMfc.Debug(s_ip_port + ": reconnect and retry " + retry_count + "/" + err.Message);
                        }
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public override bool Write(
            byte address,
            ModbusPortConfigItem config,
            double value,
            bool trace) {
            // Writes value using the register settings in config. It returns true only for a
            // matched reply, and false when there is no port or connection or when 64 replies in a
            // row do not match.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return false;
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return false;
                }
                if(trace) {
                    LogMfc.Debug(s_ip_port + ": Write " + value.ToString());
                }

                int retry_count = 0;
                bool isRetry = false;
                while(retry_count < 2) {
                    retry_count++;
                    try {
                        // The base class builds the write request from config and value into
                        // _write_message.
                        ConnectModbusBase.SetMessageBase(0, address, config, value, trace, _write_message, out uint nLen);
                        SendModbusMessageHel(_write_message, (int)nLen);
                        if(trace) {
                            LogMfc.TraceBytes(_write_message, (int)nLen, "Snd");
                        }
                        int NTemp = WaitReadModbusResult(isRetry);
                        if(trace) {
                            LogMfc.TraceBytes(_response_message, NTemp, "Rcv");
                        }
                        int x = 0;
                        // Same skip-and-reread loop as in SendModbusMessage, but reaching 64
                        // mismatches makes the write return false.
                        while(x < 64 && !ResponseMatchRequest(_write_message, _response_message, NTemp, trace)) {
                            x++;
                            isRetry = true;
                            if(trace) {
                                LogMfc.Debug(s_ip_port + " " + x.ToString() + "xx=========================");
                                LogMfc.TraceBytes(_response_message, NTemp, " Rcv received ");
                            }
                            NTemp = WaitReadModbusResult(isRetry);
                            if(trace) {
                                LogMfc.TraceBytes(_response_message, NTemp, "RcvRetry");
                            }
                        }
                        if(x < 64) {
                            SendTimeoutReset();
                            if(trace && retry_count > 1) {
                                LogMfc.Debug(s_ip_port + ": lerneNode use retry succeed " + retry_count.ToString());
                            }
                            return true;
                        } else {
                            return false;
                        }
                    } catch(Exception err) {
                        // The second failure is logged with its exception and rethrown after the
                        // lock is released.
                        if(retry_count >= 2) {
                            LogMfc.DebugExc(s_ip_port + ": reconnect and retry " + retry_count.ToString(), err);
                            throw;
                        } else {//接收超时,可能是上次返回时设备没发送数据,打开重发模式
                            continue;
                        }
                    }
                }
                return false;
            } finally {
                ComInterface.LockObject.Exit();
            }
        }

        public override bool WriteRegisterDouble(
            byte address,
            ushort registerId,
            ushort value,
            bool trace) {
            // Delegates to WriteRegister and discards its errorResponse, which WriteRegister
            // leaves false.
            return WriteRegister(address, registerId, value, trace, out _);
        }
        /// <summary>
        /// 
        /// </summary>
        public override bool WriteCoil(
            byte address,
            ushort registerId,
            bool value,
            bool trace,
            out bool errorResponse) {
            // errorResponse is set to false on entry, and no shown path changes it.
            errorResponse = false;
            if(ComInterface == null || ComInterface.LockObject == null) {
                return false;
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return false;
                }

                int retry_count = 0;
                bool isRetry = false;
                while(retry_count < 2) {
                    retry_count++;
                    try {
                        // Uses the base class overload that builds a coil write from a bool value.
                        ConnectModbusBase.SetMessageBase(0, address, registerId, value, _write_message, out uint nLen);
                        SendModbusMessageHel(_write_message, (int)nLen);
                        if(trace) {
                            LogMfc.TraceBytes(_write_message, (int)nLen, "Snd");
                        }
                        int NTemp = WaitReadModbusResult(isRetry);
                        if(trace) {
                            LogMfc.TraceBytes(_response_message, NTemp, "Rcv");
                        }
                        int x = 0;
                        while(x < 64 && !ResponseMatchRequest(_write_message, _response_message, NTemp, trace)) {
                            x++;
                            isRetry = true;
                            if(trace) {
                                LogMfc.Debug(s_ip_port + " " + x.ToString() + "xx=========================");
                                LogMfc.TraceBytes(_response_message, NTemp, " Rcv received ");
                            }
                            NTemp = WaitReadModbusResult(isRetry);
                            if(trace) {
                                LogMfc.TraceBytes(_response_message, NTemp, "RcvRetry");
                            }
                        }
                        if(x < 64) {
                            SendTimeoutReset();
                            if(trace && retry_count > 1) {
                                LogMfc.Debug(s_ip_port + ": lerneNode use retry succeed " + retry_count.ToString());
                            }
                            return true;
                        } else {
                            return false;
                        }
                    } catch(Exception err) {
                        if(retry_count >= 2) {
                            LogMfc.DebugExc(s_ip_port + ": reconnect and retry " + retry_count.ToString(), err);
                            throw;
                        } else {//接收超时,可能是上次返回时设备没发送数据,打开重发模式
                            continue;
                        }
                    }
                }
                return false;
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public override bool WriteRegister(
            byte address,
            ushort registerId,
            ushort value,
            bool trace,
            out bool errorResponse) {
            // errorResponse is set to false on entry, and no shown path changes it.
            errorResponse = false;
            if(ComInterface == null || ComInterface.LockObject == null) {
                return false;
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return false;
                }

                int retry_count = 0;
                bool isRetry = false;
                while(retry_count < 2) {
                    retry_count++;
                    try {
                        // Uses the base class overload that builds a single-register write from a
                        // ushort value.
                        ConnectModbusBase.SetMessageBase(0, address, registerId, value, _write_message, out uint nLen);
                        SendModbusMessageHel(_write_message, (int)nLen);
                        if(trace) {
                            LogMfc.TraceBytes(_write_message, (int)nLen, "Snd");
                        }
                        int NTemp = WaitReadModbusResult(isRetry);
                        if(trace) {
                            LogMfc.TraceBytes(_response_message, NTemp, "Rcv");
                        }
                        int x = 0;
                        while(x < 64 && !ResponseMatchRequest(_write_message, _response_message, NTemp, trace)) {
                            x++;
                            isRetry = true;
                            if(trace) {
                                LogMfc.Debug(s_ip_port + " " + x.ToString() + "xx=========================");
                                LogMfc.TraceBytes(_response_message, NTemp, " Rcv received ");
                            }
                            NTemp = WaitReadModbusResult(isRetry);
                            if(trace) {
                                LogMfc.TraceBytes(_response_message, NTemp, "RcvRetry");
                            }
                        }
                        if(x < 64) {
                            SendTimeoutReset();
                            if(trace && retry_count > 1) {
                                LogMfc.Debug(s_ip_port + ": lerneNode use retry succeed " + retry_count.ToString());
                            }
                            return true;
                        } else {
                            return false;
                        }
                    } catch(Exception err) {
                        if(retry_count >= 2) {
                            LogMfc.DebugExc(s_ip_port + ": reconnect and retry " + retry_count.ToString(), err);
                            throw;
                        } else {//接收超时,可能是上次返回时设备没发送数据,打开重发模式
                            continue;
                        }
                    }
                }
                return false;
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public override bool WriteMultiRegister(
            byte address,
            ushort registerId,
            ushort[] value,
            bool trace) {
            // Writes the whole array in one request starting at registerId, with the same
            // two-attempt and 64-mismatch rules as the other writes.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return false;
            }
            ComInterface.LockObject.Enter();
            try {
                if(!IsOpen() && ReconnectBeforeIO) {
                    Connect();
                }
                if(!IsOpen()) {
                    return false;
                }

                int retry_count = 0;
                bool isRetry = false;
                while(retry_count < 2) {
                    retry_count++;
                    try {
                        ConnectModbusBase.SetMessageBase(0, address, registerId, value, _write_message, out uint nLen);
                        SendModbusMessageHel(_write_message, (int)nLen);
                        if(trace) {
                            // The trace label includes the number of values written.
                            LogMfc.TraceBytes(_write_message, (int)nLen, "Snd" + value.Length.ToString());
                        }
                        int NTemp = WaitReadModbusResult(isRetry);
                        if(trace) {
                            LogMfc.TraceBytes(_response_message, NTemp, "Rcv");
                        }
                        int x = 0;
                        while(x < 64 && !ResponseMatchRequest(_write_message, _response_message, NTemp, trace)) {
                            x++;
                            isRetry = true;
                            if(trace) {
                                LogMfc.Debug(s_ip_port + " " + x.ToString() + "xx=========================");
                                LogMfc.TraceBytes(_response_message, NTemp, " Rcv received ");
                            }
                            NTemp = WaitReadModbusResult(isRetry);
                            if(trace) {
                                LogMfc.TraceBytes(_response_message, NTemp, "RcvRetry");
                            }
                        }
                        if(x < 64) {
                            SendTimeoutReset();
                            if(trace && retry_count > 1) {
                                LogMfc.Debug(s_ip_port + ": lerneNode use retry succeed " + retry_count.ToString());
                            }
                            return true;
                        } else {
                            return false;
                        }
                    } catch(Exception err) {
                        if(retry_count >= 2) {
                            LogMfc.DebugExc(s_ip_port + ": reconnect and retry " + retry_count.ToString(), err);
                            throw;
                        } else {//接收超时,可能是上次返回时设备没发送数据,打开重发模式
                            continue;
                        }
                    }
                }
                return false;
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        public override void Disconnect() {
            // Without a port lock nothing is closed.
            if(ComInterface == null || ComInterface.LockObject == null) {
                return;
            }
            ComInterface.LockObject.Enter();
            try {
                LogMfc.Debug(s_ip_port + ": Disconnect...");
                // Closing under the lock keeps an in-flight read or write from using the stream
                // while it is torn down.
                CloseRs("dispInterface");
            } finally {
                ComInterface.LockObject.Exit();
            }
        }
        /// <summary>
        /// Closes the socket with a 1000 ms linger for unsent data. It then pauses 250 ms and
        /// disposes the client even if the close threw.
        /// </summary>
        private void ClosePort(TcpClient stream, string log) {
            try {
                stream.Client?.Close(1000);
            } catch(Exception err) {
                LogMfc.DebugExc(s_ip_port + ": Disconnect error!" + log, err);
            } finally {
                // The pause runs on every close, so each reconnect through CloseRs costs at least
                // 250 ms.
                Thread.Sleep(250);
                DisposePort(stream, log);
            }
        }
        /// <summary>
        /// A dispose failure is logged with the caller's tag and not rethrown.
        /// </summary>
        private void DisposePort(TcpClient stream, string log) {
            try {
                stream.Dispose();
            } catch(Exception err) {
                LogMfc.DebugExc(s_ip_port + ": TcpClient Dispose error!" + log, err);
            }
        }
        /// <summary>
        /// Closes the stream with a 1000 ms timeout and then disposes it. Errors from either step
        /// are only logged.
        /// </summary>
        private void ClosePort(NetworkStream stream) {
            try {
                stream.Close(1000);
            } catch(Exception err) {
                LogMfc.DebugExc(s_ip_port + ": NetworkStream Close error!", err);
            } finally {
                DisposePort(stream);
            }
        }
        /// <summary>
        /// A dispose failure is logged and not rethrown, so closing a stream never fails its
        /// caller.
        /// </summary>
        private void DisposePort(NetworkStream stream) {
            try {
                stream.Dispose();
            } catch(Exception err) {
                LogMfc.DebugExc(s_ip_port + ": NetworkStream Dispose error!", err);
            }
        }
    }
}
