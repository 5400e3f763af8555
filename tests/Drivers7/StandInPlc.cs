// A PLC on this machine for the ADS tests: answers AMS/TCP ADS Read and Write requests from byte
// images keyed by index group (unknown group: ADS error 0x702).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests.Drivers7
{
    public sealed class StandInPlc : IDisposable
    {
        /// <summary>
        /// Tests fill the images while client tasks read them, so every access locks the
        /// dictionary.
        /// </summary>
        public readonly Dictionary<uint, byte[]> Images = new Dictionary<uint, byte[]>();
        readonly TcpListener listener;

        public StandInPlc(string ip)
        {
            // 48898 is the AMS/TCP port; binding to the given address lets each test use its own.
            listener = new TcpListener(IPAddress.Parse(ip), 48898);
            // Lets a new instance bind the same address while the previous test's sockets are
            // still closing.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task.Run(Accept);
        }

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Each connection gets its own task, so one slow client does not block the
                    // others.
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        // 6-byte AMS/TCP header plus 32-byte AMS header.
                        byte[] head = new byte[38];
                        s.ReadExactly(head);
                        // The length at offset 2 counts the AMS header and the data, so 32 is
                        // taken off.
                        byte[] data = new byte[BitConverter.ToUInt32(head, 2) - 32];
                        s.ReadExactly(data);
                        byte[] reply = Answer(BitConverter.ToUInt16(head, 22), data);
                        byte[] frame = new byte[38 + reply.Length];
                        Array.Copy(head, frame, 38);
                        BitConverter.TryWriteBytes(frame.AsSpan(2), (uint)(32 + reply.Length));
                        Array.Copy(head, 14, frame, 6, 8); // answer goes back to the sender
                        Array.Copy(head, 6, frame, 14, 8);
                        // State flags of an ADS response.
                        BitConverter.TryWriteBytes(frame.AsSpan(24), (ushort)0x0005);
                        BitConverter.TryWriteBytes(frame.AsSpan(26), (uint)reply.Length);
                        reply.CopyTo(frame, 38);
                        s.Write(frame);
                    }
                }
                catch (Exception) { }
            }
        }

        byte[] Answer(ushort command, byte[] data)
        {
            uint group = BitConverter.ToUInt32(data, 0), offset = BitConverter.ToUInt32(data, 4);
            int length = (int)BitConverter.ToUInt32(data, 8);
            lock (Images)
            {
                // An index range past the end of the image gets the same error as an unknown
                // group. The reply is then only the 4-byte result.
                if (!Images.TryGetValue(group, out byte[] image) || offset + length > image.Length)
                    return BitConverter.GetBytes(0x702u);
                // Command 3 is Write, whose data follows at offset 12. Any other command is
                // answered as a Read.
                if (command == 3)
                {
                    Array.Copy(data, 12, image, offset, length);
                    return new byte[4];
                }
                // Read reply: a zero result, the length, then the bytes.
                byte[] reply = new byte[8 + length];
                BitConverter.TryWriteBytes(reply.AsSpan(4), (uint)length);
                Array.Copy(image, offset, reply, 8, length);
                return reply;
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
