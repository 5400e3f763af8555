using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Modbus
{
    /// <summary>
    /// Small Modbus slave for the tests: 100 coils, discrete inputs, holding and input registers;
    /// an address past them gets exception 02. Served over TCP on 127.0.0.1 or as RTU on a
    /// serial device.
    /// </summary>
    public class ModbusTestSlave : IDisposable
    {
        /// <summary>
        /// Each table holds addresses 0 to 99; Handle rejects any request that reaches past 99.
        /// </summary>
        public readonly bool[] Coils = new bool[100];
        public readonly bool[] Inputs = new bool[100];
        public readonly ushort[] Holding = new ushort[100];
        public readonly ushort[] InputRegisters = new ushort[100];
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private SerialPort _serial;
        private volatile bool _stopped;
        /// <summary>Sends RTU replies with a wrong CRC.</summary>
        public volatile bool BadCrc;

        /// <summary>
        /// Only valid after StartTcp.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void StartTcp(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Dispose stops the listener, so AcceptTcpClient throws; the empty catch then
                    // ends this thread.
                    while (!_stopped)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        // Dispose closes the connections kept here, which ends their ServeTcp
                        // threads.
                        lock (_clients) _clients.Add(client);
                        new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private void ServeTcp(TcpClient client)
        {
            using (client)
            {
                NetworkStream s = client.GetStream();
                // MBAP header: transaction id (2 bytes), protocol id (2), length (2), unit id (1).
                byte[] head = new byte[7];
                try
                {
                    // The loop ends when the client closes the connection, since ReadAll then
                    // returns false.
                    while (!_stopped && ReadAll(s, head, 7))
                    {
                        // The length field counts the unit id and the PDU, so the PDU is one byte
                        // shorter. A read request has length 6, giving a PDU of 5.
                        byte[] pdu = new byte[(head[4] << 8 | head[5]) - 1];
                        if (!ReadAll(s, pdu, pdu.Length)) return;
                        byte[] reply = Handle(pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        // The transaction and protocol ids are echoed so the client can match the
                        // reply to its request.
                        Array.Copy(head, frame, 4);
                        // The big-endian length is the reply plus the unit id byte.
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = head[6];
                        reply.CopyTo(frame, 7);
                        s.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until n bytes are in. It
        /// returns false when the stream ends early.
        /// </summary>
        private static bool ReadAll(Stream s, byte[] buf, int n)
        {
            for (int pos = 0; pos < n;)
            {
                int r = s.Read(buf, pos, n - pos);
                if (r <= 0) return false;
                pos += r;
            }
            return true;
        }

        /// <summary>
        /// Answers RTU requests for the given unit address on a serial device.
        /// </summary>
        public void StartRtu(string device, byte unit)
        {
            // The 200 ms read timeout lets the loop see _stopped while the line is idle.
            _serial = new SerialPort(device, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            _serial.Open();
            new Thread(() =>
            {
                byte[] buf = new byte[260];
                while (!_stopped)
                {
                    try
                    {
                        int n = 0;
                        buf[n++] = (byte)_serial.ReadByte();
                        buf[n++] = (byte)_serial.ReadByte();
                        // Functions 15 and 16 carry a byte count at offset 6, so only 7 bytes are
                        // read first. Every other request is 8 bytes: unit, function, four bytes
                        // of address and quantity or value, and the CRC.
                        int len = buf[1] == 15 || buf[1] == 16 ? 7 : 8;
                        while (n < len) buf[n++] = (byte)_serial.ReadByte();
                        // Length is 7 header bytes, then the data, then 2 CRC bytes. Writing 2
                        // registers with function 16 has a count of 4, giving a 13-byte frame.
                        if (len == 7) { len = 9 + buf[6]; while (n < len) buf[n++] = (byte)_serial.ReadByte(); }
                        // Frames for another unit, or with a CRC that does not match, get no
                        // reply. The CRC is stored low byte first.
                        if (buf[0] != unit || Crc(buf, len - 2) != (buf[len - 2] | buf[len - 1] << 8)) continue;
                        // The unit byte and the two CRC bytes are dropped.
                        byte[] pdu = new byte[len - 3];
                        Array.Copy(buf, 1, pdu, 0, pdu.Length);
                        byte[] reply = Handle(pdu);
                        byte[] frame = new byte[reply.Length + 3];
                        frame[0] = unit;
                        reply.CopyTo(frame, 1);
                        ushort crc = Crc(frame, frame.Length - 2);
                        // With BadCrc only the low byte is inverted; the high byte stays correct.
                        frame[frame.Length - 2] = (byte)(BadCrc ? ~crc : crc);
                        frame[frame.Length - 1] = (byte)(crc >> 8);
                        _serial.Write(frame, 0, frame.Length);
                    }
                    catch (TimeoutException) { }
                    catch (Exception) { if (!_stopped) Thread.Sleep(10); }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Modbus RTU CRC-16: starts at 0xFFFF and uses the reflected polynomial 0xA001, one bit at
        /// a time.
        /// </summary>
        public static ushort Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        private byte[] Handle(byte[] pdu)
        {
            byte fn = pdu[0];
            // Address and quantity are big-endian. For functions 5 and 6 the second field is the
            // value to write, not a quantity.
            int start = pdu[1] << 8 | pdu[2];
            int qty = pdu[3] << 8 | pdu[4];
            // TCP connections and the RTU thread run on separate threads; this lets only one
            // request touch the tables at a time.
            lock (this)
            {
                switch (fn)
                {
                    case 1:
                    case 2:
                        // An out-of-range request breaks to exception 02 below.
                        if (start + qty > 100) break;
                        // Bits are packed eight per byte: 10 coils need (10 + 7) / 8 = 2 data
                        // bytes.
                        byte[] bits = new byte[2 + (qty + 7) / 8];
                        bits[0] = fn;
                        bits[1] = (byte)(bits.Length - 2);
                        for (int i = 0; i < qty; i++)
                            if ((fn == 1 ? Coils : Inputs)[start + i]) bits[2 + i / 8] |= (byte)(1 << (i % 8));
                        return bits;
                    case 3:
                    case 4:
                        if (start + qty > 100) break;
                        byte[] regs = new byte[2 + 2 * qty];
                        regs[0] = fn;
                        regs[1] = (byte)(2 * qty);
                        for (int i = 0; i < qty; i++)
                        {
                            ushort v = (fn == 3 ? Holding : InputRegisters)[start + i];
                            regs[2 + 2 * i] = (byte)(v >> 8);
                            regs[3 + 2 * i] = (byte)v;
                        }
                        return regs;
                    case 5:
                        if (start >= 100) break;
                        // Only 0xFF00 switches the coil on; any other value switches it off.
                        Coils[start] = qty == 0xFF00;
                        // Single writes are answered with an echo of the request.
                        return (byte[])pdu.Clone();
                    case 6:
                        if (start >= 100) break;
                        Holding[start] = (ushort)qty;
                        return (byte[])pdu.Clone();
                    case 15:
                        if (start + qty > 100) break;
                        // Data starts at PDU byte 6, after function, address, quantity and byte
                        // count.
                        for (int i = 0; i < qty; i++) Coils[start + i] = (pdu[6 + i / 8] >> (i % 8) & 1) != 0;
                        // Multiple writes are answered with function, address and quantity.
                        return new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
                    case 16:
                        if (start + qty > 100) break;
                        for (int i = 0; i < qty; i++) Holding[start + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                        return new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
                    default:
                        // An unknown function gets exception 01.
                        return new byte[] { (byte)(fn | 0x80), 1 };
                }
                return new byte[] { (byte)(fn | 0x80), 2 };
            }
        }

        public void Dispose()
        {
            // _stopped is set first, so the threads treat the errors from closing below as
            // shutdown.
            _stopped = true;
            _listener?.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
            _serial?.Dispose();
        }
    }
}
