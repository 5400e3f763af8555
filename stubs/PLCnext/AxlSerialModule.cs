// Stand-in for an AXL serial module (RS-485, RS-232 or M-Bus) of a PLCnext controller, behind the
// process data "<address>/Modul/OutputData/ProcessData/OutputData" and ".../InputData/ProcessData/
// InputData" of the stand-in ArpPlcAnsiC. Its line is the serial device file "AXL-COM-<address>"
// in the working folder, when there is one. A command in byte 0 of the output data is answered in
// the input data with the same byte 0: 0x00 status; 0x10/0x50 send byte 2 bytes from byte 3 on;
// 0x30/0x70 read up to 17 received bytes (byte 2 = count, + 0x80 when more wait). Byte 1 of an
// answer is the status: 0x01 when received bytes wait.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace MonoServer.Model.PHOENIX.PLCnext
{
    internal class AxlSerialModule
    {
        private const int DataSize = 20;
        private readonly IntPtr output;
        private readonly IntPtr input;
        private readonly SerialPort line;
        private readonly Queue<byte> received = new Queue<byte>();
        private byte[] lastCommand = new byte[DataSize];

        public AxlSerialModule(IntPtr output, IntPtr input, string device)
        {
            this.output = output;
            this.input = input;
            if (!File.Exists(device))
            {
                return;
            }
            line = new SerialPort(device, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
            line.Open();
            new Thread(Receive) { IsBackground = true, Name = "AXL serial " + device }.Start();
        }

        private void Receive()
        {
            while (line.IsOpen)
            {
                try
                {
                    int b = line.ReadByte();
                    lock (received)
                    {
                        received.Enqueue((byte)b);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Answers the command in the output data once (a repeated status request again).
        /// </summary>
        public void Process()
        {
            byte[] command = new byte[DataSize];
            Marshal.Copy(output, command, 0, DataSize);
            if (command[0] != 0 && command.AsSpan().SequenceEqual(lastCommand))
            {
                return;
            }
            lastCommand = command;
            byte[] answer = new byte[DataSize];
            answer[0] = command[0];
            lock (received)
            {
                switch (command[0] & 0xBF)
                {
                    case 0x10:
                        line?.Write(command, 3, Math.Min((int)command[2], DataSize - 3));
                        break;
                    case 0x30:
                        int count = Math.Min(received.Count, DataSize - 3);
                        for (int i = 0; i < count; i++)
                        {
                            answer[3 + i] = received.Dequeue();
                        }
                        answer[2] = (byte)(count | (received.Count > 0 ? 0x80 : 0));
                        break;
                }
                answer[1] = (byte)(received.Count > 0 ? 0x01 : 0);
            }
            Marshal.Copy(answer, 0, input, DataSize);
        }
    }
}
