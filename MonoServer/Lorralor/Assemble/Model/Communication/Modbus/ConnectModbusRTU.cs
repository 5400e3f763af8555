using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Modbus RTU master on a serial line. The port name is a device file (on this runtime the
    /// COM setting gives "COM-n", a link in the working folder). Each exchange holds the
    /// interface's lock, waits SleepTime ms of bus silence, sends the frame and reads the reply,
    /// whose length follows from its function code; a reply with a wrong CRC-16 throws a
    /// CRCException, a missing one a TimeoutException.
    /// </summary>
    public class ConnectModbusRTU : ConnectModbusBase
    {
        private SerialPort _serialPort;
        private readonly string _portName;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly StopBits _stopBits;
        private readonly Parity _parity;
        private readonly int _sleepTime;
        /// <summary>
        /// These defaults in ms apply when the constructor gets int.MinValue.
        /// </summary>
        private readonly int m_sendTimeOut = 1000;
        private readonly int m_receiveTimeOut = 2000;

        public ConnectModbusRTU(CommunicationInterface ci, string comPort, int baudRate, int dataBits, StopBits stopBits, Parity parity, int sleepTime, int sendTimeout, int receiveTimeout)
            : base(ci)
        {
            _portName = comPort;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _parity = parity;
            _sleepTime = sleepTime;
            // int.MinValue means "not given", as for the TCP link.
            if (sendTimeout != int.MinValue)
                m_sendTimeOut = sendTimeout;
            if (receiveTimeout != int.MinValue)
                m_receiveTimeOut = receiveTimeout;
        }

        /// <summary>
        /// Drives RTS high while sending and low afterwards, for RS-485 transceivers switched by
        /// RTS.
        /// </summary>
        public bool ManualRTS { get; set; }

        protected override byte FrameType => 1;

        public override void Connect()
        {
            // Exchange also calls Connect, with this lock already held.
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                // A reconnect first disposes the previous port, so only one handle to the device
                // stays open.
                Close();
                LogMfc.Debug(_portName + ": Connecting...");
                _serialPort = new SerialPort(_portName, _baudRate, _parity, _dataBits, _stopBits);
                _serialPort.ReadTimeout = m_receiveTimeOut;
                _serialPort.WriteTimeout = m_sendTimeOut;
                _serialPort.Open();
            }
            catch (Exception err)
            {
                Close();
                // Every open failure, such as an unknown port or denied access, reaches the caller
                // as TimeoutException and leaves _serialPort null.
                throw new TimeoutException(_portName + ": " + err.Message);
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        public override bool IsOpen()
        {
            return _serialPort != null && _serialPort.IsOpen;
        }

        public override void Disconnect()
        {
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                LogMfc.Debug(_portName + ": Disconnect...");
                Close();
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        private void Close()
        {
            try
            {
                // Dispose errors are only logged. The field is cleared anyway, so IsOpen is false
                // afterwards.
                _serialPort?.Dispose();
            }
            catch (Exception err)
            {
                LogMfc.DebugExc(_portName + ": Disconnect error!", err);
            }
            _serialPort = null;
        }

        /// <summary>
        /// Sends the request in _write_message and reads the reply into _response_message; returns
        /// the reply length. The caller holds the lock.
        /// </summary>
        private int Exchange(uint length, bool trace)
        {
            if (!IsOpen())
            {
                // A TimeoutException from Connect reaches the caller of Read or Write.
                Connect();
            }
            // Discarding drops stale bytes, such as a late reply to an earlier timed-out request,
            // so they are not taken as this reply.
            _serialPort.DiscardInBuffer();
            Thread.Sleep(_sleepTime);
            if (ManualRTS)
            {
                _serialPort.RtsEnable = true;
            }
            _serialPort.Write(_write_message, 0, (int)length);
            if (ManualRTS)
            {
                // About 11 bit times per byte must pass before the transceiver may turn round.
                Thread.Sleep((int)(length * 11000 / _baudRate) + 1);
                _serialPort.RtsEnable = false;
            }
            if (trace)
            {
                LogMfc.TraceBytes(_write_message, (int)length, "Snd");
            }
            // Address, function and a third byte are enough to know the total length. For reads
            // the third byte is the byte count.
            ReadBytes(0, 3);
            byte function = _response_message[1];
            // Exception replies are 5 bytes, reads 5 plus their byte count, writes 8.
            int total = (function & 0x80) != 0 ? 5 : function <= 4 ? 5 + _response_message[2] : 8;
            ReadBytes(3, total - 3);
            if (trace)
            {
                LogMfc.TraceBytes(_response_message, total, "Rcv");
            }
            // The CRC compares low byte first. A mismatch throws instead of returning a value.
            if (Crc16(_response_message, total - 2) != (_response_message[total - 2] | _response_message[total - 1] << 8))
            {
                throw new CRCException(_portName + ": CRC error");
            }
            return total;
        }

        private void ReadBytes(int offset, int count)
        {
            while (count > 0)
            {
                // SerialPort.Read may return fewer bytes than asked, so the loop repeats.
                // ReadTimeout applies to each call, so a slow trickle can take longer than the
                // timeout in total.
                int read = _serialPort.Read(_response_message, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// True when the reply is the request's own, without the exception bit.
        /// </summary>
        private bool ReplyOk(int length, bool trace)
        {
            // Comparing the function byte exactly rejects the exception replies that
            // ResponseMatchRequest accepts.
            return ResponseMatchRequest(_write_message, _response_message, length, trace) && _response_message[1] == _write_message[1];
        }

        public override DoubleN Read(byte address, ModbusPortConfigItem config, bool trace)
        {
            return Read(address, config.RegisterID, config.FunctionRead, config.Quantity, trace, config.DataType, config.Signed, config.ByteOrder);
        }

        public override DoubleN ReadDouble(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
        {
            // On RTU this is the same request as Read.
            return Read(address, registerID, function, count, trace, dataType, signed, order);
        }

        public override DoubleN Read(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
        {
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                FormatModbusMessage(1, address, registerID, (byte)function, count, _write_message, out uint length);
                int received = Exchange(length, trace);
                if (!ReplyOk(received, trace))
                {
                    // A foreign or exception reply yields a value. CRC errors and timeouts throw
                    // instead.
                    return (DoubleN)NullReasons.SlaveResponseFault;
                }
                return DecodeValue(_response_message, received, 1, address, function, count, dataType, signed, order, trace);
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        public override DoubleN[] ReadMulti(byte address, ModbusPortConfigItem config, bool trace)
        {
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                // From the first item's register to the end of the last item, as on TCP.
                ModbusPortConfigItem last = config.MultiConfigs.Last();
                // Items at 100 (quantity 2) and 104 (quantity 2) give 104 - 100 + 2 = 6 registers.
                // Decoding measures from the first item, so config.RegisterID is expected to be
                // that item's register.
                ushort count = (ushort)(last.RegisterID - config.MultiConfigs.First().RegisterID + last.Quantity);
                FormatModbusMessage(1, address, config.RegisterID, (byte)config.FunctionRead, count, _write_message, out uint length);
                int received = Exchange(length, trace);
                if (!ReplyOk(received, trace))
                {
                    return CreateMultiCommunicationError(config);
                }
                return DecodeMultiValue(_response_message, received, 1, address, config, count);
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        public override DoubleN[] ReadMulti(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace)
        {
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                FormatModbusMessage(1, address, startRegister, (byte)function, quantity, _write_message, out uint length);
                int received = Exchange(length, trace);
                if (!ReplyOk(received, trace))
                {
                    return CreateMultiCommunicationError(quantity);
                }
                return DecodeMultiValue(_response_message, received, 1, address, (byte)function, quantity);
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        /// <summary>
        /// Sends the write request built by build and tells whether the device accepted it;
        /// errorResponse is set for an exception reply.
        /// </summary>
        private bool WriteFrame(Func<uint> build, bool trace, out bool errorResponse)
        {
            MonitorExt.Enter(ComInterface.LockObject);
            try
            {
                // build runs inside the lock because it fills the shared _write_message.
                int received = Exchange(build(), trace);
                // This is true only for the device's own reply with the exception bit. A foreign
                // reply leaves both results false.
                errorResponse = ResponseMatchRequest(_write_message, _response_message, received, trace) && (_response_message[1] & 0x80) != 0;
                return ReplyOk(received, trace);
            }
            finally
            {
                MonitorExt.Exit(ComInterface.LockObject);
            }
        }

        public override bool Write(byte address, ModbusPortConfigItem config, double value, bool trace)
        {
            return WriteFrame(() => { SetMessageBase(1, address, config, value, trace, _write_message, out uint length); return length; }, trace, out _);
        }

        public override bool WriteCoil(byte address, ushort registerId, bool value, bool trace, out bool errorResponse)
        {
            return WriteFrame(() => { SetMessageBase(1, address, registerId, value, _write_message, out uint length); return length; }, trace, out errorResponse);
        }

        public override bool WriteRegister(byte address, ushort registerId, ushort value, bool trace, out bool errorResponse)
        {
            return WriteFrame(() => { SetMessageBase(1, address, registerId, value, _write_message, out uint length); return length; }, trace, out errorResponse);
        }

        public override bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace)
        {
            // On RTU this is a plain single-register write.
            return WriteRegister(address, registerId, value, trace, out _);
        }

        public override bool WriteMultiRegister(byte address, ushort registerId, ushort[] value, bool trace)
        {
            return WriteFrame(() => { SetMessageBase(1, address, registerId, value, _write_message, out uint length); return length; }, trace, out _);
        }
    }
}
