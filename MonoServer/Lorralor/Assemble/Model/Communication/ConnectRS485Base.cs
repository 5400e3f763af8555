/*
 * Builds framed byte messages for a serial request/reply protocol, checks the replies, and runs a
 * retrying send-and-receive cycle, while derived classes do the actual port I/O. The public
 * SendAndReceive fills the shared _sendBuffer with a GetSendBuffer overload. Under LockObject it
 * calls the abstract per-attempt exchange and validates each reply with IsCorrectAnswer.
 * HandleCommunicationFailure and GoodCommunicationCheck track failures and can set
 * recreateConnection. When that flag is set, the port is disposed after the lock is released, and
 * the next call rebuilds it from _portName in TryGetSerialPortFromFile before sending.
 */
using System;
using System.Diagnostics;
using Lorralor.Assemble.Model.Common;
using System.IO;
using System.IO.Ports;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    public abstract class ConnectRS485Base
    {
        /// <summary>
        /// Failed-validation thresholds for the public SendAndReceive. Reaching RetriesUntilError
        /// failures (three by default) returns a command error. Between RetriesUntilWarning and
        /// RetriesUntilError failures, the success time is still refreshed once a later attempt
        /// ends the loop.
        /// </summary>
        public static int RetriesUntilWarning = 1;
        public static int RetriesUntilError = 3;
        private string _portName;
        private bool _trace;
        /// <summary>
        /// Ticks of the last validated reply or successful reopen. It starts at 0, so if no reply
        /// ever validated, the 60 second window in HandleCommunicationFailure already counts as
        /// exceeded.
        /// </summary>
        private long _lastGoodCommunicationTicks;
        /// <summary>
        /// Counts consecutive failures; GoodCommunicationCheck resets it to 0, and
        /// HandleCommunicationFailure stops incrementing it at 50.
        /// </summary>
        private int _communicationFailureCount;
        private SerialPort _serialPortInstance;

        protected TraceLockObject LockObject = new TraceLockObject("ConnectRS485");
        protected DateTime _lastSuccessFullCommand = DateTime.UtcNow;
        protected int _receiveCounter = 0;
        protected int _sendLength = 0;
        protected ulong CountCommands = 0;
        protected ulong CountErrors = 0;
        /// <summary>
        /// When set, SendAndReceive disposes the port on exit and the next call rebuilds it from
        /// _portName; only a successful reopen clears it.
        /// </summary>
        bool recreateConnection;
        protected byte[] _buffer = new byte[1];
        /// <summary>
        /// 522 bytes; the data overload of GetSendBuffer writes a 10-byte header plus payload, so
        /// payloads up to 512 bytes fit.
        /// </summary>
        protected byte[] _sendBuffer = new byte[2 * 258 + 6];
        protected int _baudRate = 9600;
        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }

        /// <summary>
        /// Virtual so a derived class can supply its own port storage; every access in this class
        /// goes through this property.
        /// </summary>
        protected virtual SerialPort _serialPort
        {
            get { return _serialPortInstance; }
            set { _serialPortInstance = value; }
        }

        public bool HasSerial
        {
            get { return _serialPort != null; }
        }

        protected ConnectRS485Base()
        {
        }

        /// <summary>
        /// Takes the lock so the port is not disposed mid-exchange; the finally clears the
        /// reference even if Dispose throws, so HasSerial then reports false.
        /// </summary>
        public virtual void Dispose()
        {
            MonitorExt.Enter(LockObject);
            try
            {
                if (_serialPort != null) _serialPort.Dispose();
            }
            finally
            {
                _serialPort = null;
                MonitorExt.Exit(LockObject);
            }
        }
        /// <summary>
        /// Any previous port is closed and replaced under the lock; the method returns true
        /// whenever it does not throw.
        /// </summary>
        public virtual bool SetSerial(string portname, SerialPort serialPort)
        {
            MonitorExt.Enter(LockObject);

            try
            {
                _portName = portname;
                if (_serialPort != null)
                {
                    GlobalsMfc.SafeClose(_serialPort, true);
                    _serialPort = null;
                }

                _serialPort = serialPort;

            }
            finally
            {
                MonitorExt.Exit(LockObject);
            }
            return true;
        }
        #region SendBuffer
        /// <summary>
        /// Frame: 'M', 0, 0, command, id, length high byte, length low byte, a three-byte checksum,
        /// then the data from offset 10. The checksum is 'M' plus both length bytes, command, id
        /// and every data byte.
        /// </summary>
        protected void GetSendBuffer(int id, int command, byte[] data)
        {
            int i;
            int ost = data.Length / 256;
            int len = data.Length % 256;
            int checksum = 'M' + ost + len + command + id;

            for (i = 0; i < data.Length; i++)
            {
                _sendBuffer[10 + i] = data[i];
                checksum += data[i];
            }
            // Splits the checksum into bytes, high first; e.g. 70000 gives ch3 1, remainder 4464,
            // ch2 17, ch1 112.
            int ch3 = checksum / 65536;
            checksum -= 65536 * ch3;
            int ch2 = checksum / 256;
            checksum -= 256 * ch2;
            int ch1 = checksum;
            _sendBuffer[0] = (byte)'M';
            _sendBuffer[1] = 0;
            _sendBuffer[2] = 0;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)id;
            _sendBuffer[5] = (byte)ost;
            _sendBuffer[6] = (byte)len;
            _sendBuffer[7] = (byte)ch3;
            _sendBuffer[8] = (byte)ch2;
            _sendBuffer[9] = (byte)ch1;
            _sendLength = 10 + data.Length;
        }
        /// <summary>
        /// Header-only frame. Unlike the data overload, byte 5 is 0, the length bytes sit at 6 and
        /// 7, and the checksum takes two bytes. Example: id 2, command 4, length 300 gives ost 1,
        /// len 44, checksum 77+1+44+4+2=128, so bytes 8 and 9 are 0 and 128.
        /// </summary>
        protected void GetSendBuffer(int id, int command, int length)
        {
            int ost = length / 256;
            int len = length % 256;
            int checksum = 'M' + ost + len + command + id;
            int ch2 = checksum / 256;
            int ch1 = checksum % 256;
            _sendBuffer[0] = (byte)'M';
            _sendBuffer[1] = 0;
            _sendBuffer[2] = 0;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)id;
            _sendBuffer[5] = 0;
            _sendBuffer[6] = (byte)ost;
            _sendBuffer[7] = (byte)len;
            _sendBuffer[8] = (byte)ch2;
            _sendBuffer[9] = (byte)ch1;
            _sendLength = 10;
        }

        /// <summary>
        /// Frame: 'M', module high byte, module low byte, command, p1, p2, the extra values, then a
        /// two-byte checksum over all of them. Example: module 5, command 32, p1 0, p2 1 gives
        /// checksum 77+0+5+32+0+1=115 and the frame M,0,5,32,0,1,0,115.
        /// </summary>
        protected void GetSendBuffer(ulong modulnummer, int command, int p1, int p2, params int[] p)
        {
            // Command 251 is sent as the bare bytes 'M', 251, with no address or checksum.
            if (command == 251)
            {
                _sendBuffer[0] = (byte)'M';
                _sendBuffer[1] = (byte)command;
                _sendLength = 2;
                return;
            }
            int i = (int)modulnummer / 256;
            int l = (int)modulnummer % 256;
            int checksum = 'M' + i + l + command + p1 + p2;
            if ((p != null && p.Length > 0))
            {
                foreach (int Wert in p)
                {
                    checksum += Wert;
                }
            }
            int ch2 = checksum / 256;
            int ch1 = checksum % 256;

            // Eight fixed bytes plus one per extra value; the checksum always occupies the last
            // two positions of that length.
            _sendLength = 8 + p.Length;
            _sendBuffer[0] = (byte)'M';
            _sendBuffer[1] = (byte)i;
            _sendBuffer[2] = (byte)l;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)p1;
            _sendBuffer[5] = (byte)p2;
            if ((p != null && (p.Length > 0)))
            {
                int j = 0;
                foreach (int w in p)
                {
                    _sendBuffer[6 + j] = (byte)p[j];
                    j++;
                }
            }
            _sendBuffer[(_sendLength - 2)] = (byte)ch2;
            _sendBuffer[(_sendLength - 1)] = (byte)ch1;
        }
        /// <summary>
        /// Same layout without p1 and p2, so the extra values start at offset 4. Example: module 5,
        /// command 32, no values gives checksum 114 and the frame M,0,5,32,0,114.
        /// </summary>
        protected void GetSendBuffer(ulong modulnummer, int command, params int[] p)
        {
            if (command == 251)
            {
                _sendBuffer[0] = (byte)'M';
                _sendBuffer[1] = (byte)command;
                _sendLength = 2;
                return;
            }
            int i = (int)modulnummer / 256;
            int l = (int)modulnummer % 256;
            int checksum = 'M' + i + l + command;
            if ((p != null && p.Length > 0))
            {
                foreach (int Wert in p)
                {
                    checksum += Wert;
                }
            }
            int ch2 = checksum / 256;
            int ch1 = checksum % 256;

            _sendLength = 6 + p.Length;
            _sendBuffer[0] = (byte)'M';
            _sendBuffer[1] = (byte)i;
            _sendBuffer[2] = (byte)l;
            _sendBuffer[3] = (byte)command;
            if ((p != null && (p.Length > 0)))
            {
                int j = 0;
                foreach (int w in p)
                {
                    _sendBuffer[4 + j] = (byte)p[j];
                    j++;
                }
            }
            _sendBuffer[(_sendLength - 2)] = (byte)ch2;
            _sendBuffer[(_sendLength - 1)] = (byte)ch1;
        }

        #endregion
        #region ReceiveBuffer
        /// <summary>
        /// A valid reply starts with 'S' and 0, has the expected module in byte 2, has a byte 3
        /// other than 63, and ends with a matching checksum.
        /// </summary>
        protected bool IsCorrectAnswer(byte[] answer, ulong modulnummer, ushort length)
        {
            if (answer[0] == 'S' && answer[1] == 0)
            {
                // Only a one-byte module number can equal answer[2]; 65535 accepts a reply from
                // any module.
                if (answer[2] == modulnummer || modulnummer == 65535ul)
                {
                    if (answer[3] != 63)
                    {
                        // The last two bytes hold the checksum high byte first; e.g. length 6 with
                        // S,0,5,3 sums to 83+0+5+3=91, so the last bytes must be 0 and 91.
                        if (GetAnswerCheckSum(answer, length) == answer[length - 2] * 256 + answer[length - 1])
                            return true;
                        else
                            return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same check for replies addressed with 255, 255 in bytes 1 and 2 instead of a module
        /// number.
        /// </summary>
        protected bool IsCorrectAnswerPIC(byte[] answer, ushort length)
        {
            if (answer[0] == 'S' && answer[1] == 255 && answer[2] == 255)
            {
                if (answer[3] != 63)
                {
                    if (GetAnswerCheckSum(answer, length) == answer[length - 2] * 256 + answer[length - 1])
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums the bytes before the two checksum bytes; length must be at least 2 and no larger
        /// than answer.
        /// </summary>
        protected int GetAnswerCheckSum(byte[] answer, ushort length)
        {
            int checksum = 0;
            for (int i = 0; i < length - 2; i++)
            {
                checksum += answer[i];
            }
            return checksum;
        }

        #endregion
        public DateTime LastSuccessFullCommand
        {
            get { return _lastSuccessFullCommand; }
        }
        /// <summary>
        /// The counters reset only while Trace is on; with Trace off, CountCommands keeps growing
        /// and CountErrors stays unchanged.
        /// </summary>
        protected void CheckCommandCount(object sender)
        {
            if (Trace)
            {
                if (CountCommands >= 100000)
                {
                    MsgMfc.SendTraceMessage(sender, "Kommunikationsdiagnose: " + CountCommands.ToString() + " Kommandos, Davon " + CountErrors.ToString());
                    CountCommands = 0;
                    CountErrors = 0;
                }
            }
        }
        /// <summary>
        /// Builds the frame once, then makes up to RetriesUntilError attempts. The first attempt
        /// uses iTimeout and later ones use iTimeoutRetry. The loop stops at the first valid reply
        /// or at the first exception.
        /// </summary>
        public ResultInfo SendAndReceive(object sender, bool trace, ulong modulnummer, int code, int valueHigh, int valueLow,
                                         byte[] recvBuffer, ushort recvLength, int iTimeout, int iTimeoutRetry, params int[] values)
        {
            // Runs before the lock is taken and only acts while a rebuild is pending; a failed
            // rebuild returns an error without sending.
            if (!TryGetSerialPortFromFile())
                return new ResultInfo(new Exception("Invalidu Serial Port"), "Invaliud Serial Port ");

            MonitorExt.Enter(LockObject);
            try
            {
                GetSendBuffer(modulnummer, code, valueHigh, valueLow, values);
                int error = 0;
                ResultInfo functionReturn = ResultInfo.OK;
                for (int rep = 0; rep < RetriesUntilError; rep++)
                {
                    CheckCommandCount(sender);
                    CountCommands++;
                    if (rep < 1)
                        functionReturn = SendAndReceive(sender, trace, recvBuffer, recvLength, iTimeout);
                    else
                        functionReturn = SendAndReceive(sender, trace, recvBuffer, recvLength, iTimeoutRetry);

                    // An exception ends the loop without retrying and without incrementing error,
                    // so the exception is returned to the caller unchanged.
                    if (functionReturn != null && functionReturn.Exception != null)
                    {
                        HandleCommunicationFailure("Com: ");
                        if (functionReturn.Exception.Message.Contains("Fehler beim \u00d6ffnen der Schnittstelle"))
                        {
                            recreateConnection = true;
                            break;
                        }
                        break;
                    }
                    // For these two commands the reply is checked against a different module
                    // number: valueLow for 0x41, module 1 for 0xfa. The changed number also
                    // appears in the error text below.
                    if (code == 0x41)
                    {
                        modulnummer = (ushort)valueLow;
                    }
                    if (code == 0xfa)
                    {
                        modulnummer = 1;
                    }
                    if (IsCorrectAnswer(recvBuffer, modulnummer, recvLength))
                    {
                        GoodCommunicationCheck();
                        break;
                    }
                    HandleCommunicationFailure("Com: Can only repeat broken messages");
                    error++;
                    if ((Trace || trace))
                    {
                        MsgMfc.SendTraceMessage(sender, "Kommunikationsfehler in Versuch " + error.ToString());
                        if (Trace) CountErrors++;
                    }
                }
                // Three failed validations replace the result with a command error. One or two
                // failures followed by a loop exit still refresh the success time, as does a clean
                // first attempt.
                if (error >= RetriesUntilWarning)
                {
                    if (error < RetriesUntilError)
                        _lastSuccessFullCommand = DateTime.UtcNow;
                    else
                        functionReturn = new ResultInfo(SystemMessageId.ComPortCommandError, "Kommando " + code + " an Modul " + modulnummer, true);
                }
                else if (functionReturn == null || functionReturn.Exception == null)
                    _lastSuccessFullCommand = DateTime.UtcNow;
                return functionReturn;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, "Cannot transceive");
            }
            finally
            {
                MonitorExt.Exit(LockObject);
                // Dispose takes the lock itself, so it runs after the release. It only drops the
                // port when a rebuild was flagged during this or an earlier call.
                DisposeIfRecreate();
            }
        }

        private void DisposeIfRecreate()
        {
            try
            {
                if (recreateConnection)
                {
                    Dispose();
                }
            }
            catch (Exception exc)
            {
                LogMfc.Debug("serialPort.Dispose() " + exc.Message);
            }
        }

        /// <summary>
        /// Rebuilds the port only when recreateConnection is set. It returns false if the path is
        /// missing or any step throws, and otherwise returns true.
        /// </summary>
        private bool TryGetSerialPortFromFile()
        {
            try
            {
                if (!recreateConnection)
                    return true;

                LogMfc.Debug("Restore Com mf: " + _portName);

                // _portName is checked as a file path, so a missing device path aborts the
                // rebuild.
                if (!File.Exists(_portName))
                {
                    LogMfc.Debug("Abort Restore Com:no File Exists " + _portName);
                    return false;
                }

                SetSerial(_portName, new SerialPort(_portName, _baudRate, Parity.None));

                // The flag is cleared and failure tracking reset only here; if the new port
                // already reports open, recreateConnection stays set.
                if (!IsOpen)
                {
                    Open();
                    recreateConnection = false;
                    GoodCommunicationCheck();
                }

                return true;

            }
            catch (Exception exc)
            {
                LogMfc.Debug("Abort Restore Com : Start Com " + _portName + " " + _baudRate + " " + exc.Message);
                return false;
            }
        }

        private void GoodCommunicationCheck()
        {
            _communicationFailureCount = 0;
            _lastGoodCommunicationTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// More than 10 consecutive failures with no good exchange for 60 seconds flag a rebuild.
        /// From 50 failures on, every further failure flags one while a port is set.
        /// </summary>
        private void HandleCommunicationFailure(string msg)
        {
            if(_communicationFailureCount<50)
            {
                _communicationFailureCount++;

                if (_communicationFailureCount > 10)
                {
                    // 60000 * 1000 * 10 = 600,000,000 ticks of 100 ns each, which is 60 seconds.
                    if (_lastGoodCommunicationTicks + 60000 * 1000L * 10 < DateTime.UtcNow.Ticks)
                    {
                        LogMfc.Debug(_portName + " Communication Failed : " + msg + " Timeout elapsed Recreate Connection");
                        recreateConnection = true;
                    }
                }
            }
            else if (_serialPort != null && _serialPort != null)
            {
                LogMfc.Debug(_portName + " Communication Failed : " + msg + " ami > 50 Recreate Connection");
                recreateConnection = true;
            }
        }

        public abstract bool IsOpen { get; }
        public abstract void Open();
        public abstract void Close();
        /// <summary>
        /// Performs one exchange with the given timeout and fills recvBuffer; a result carrying an
        /// Exception ends the retry loop in the public SendAndReceive.
        /// </summary>
        protected abstract ResultInfo SendAndReceive(object sender, bool trace, byte[] recvBuffer, ushort recvLength, int iTimeout);
    }
}
