// A Codesys controller on this machine for the tests. It sends its network-variable telegram
// (identity 00 2D 53 33, COB-ID, items, length, counter, data) every 250 ms to 127.0.0.1:1202 and
// sees the telegrams sent to its own address 127.0.0.2:1202 through a raw socket (root), since
// the runtime's driver holds UDP port 1202 on every local address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tests.Drivers7
{
    public sealed class CodesysPeer : IDisposable
    {
        public readonly List<byte[]> Received = new List<byte[]>();
        readonly Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
        readonly UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public CodesysPeer(ushort cobId, ushort items, byte[] data)
        {
            raw.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            byte[] telegram = new byte[] { 0x00, 0x2D, 0x53, 0x33, 0, 0, 0, 0 }
                .Concat(BitConverter.GetBytes(cobId)).Concat(BitConverter.GetBytes((ushort)0))
                .Concat(BitConverter.GetBytes(items)).Concat(BitConverter.GetBytes((ushort)(20 + data.Length)))
                .Concat(new byte[4]).Concat(data).ToArray();
            Task.Run(async () =>
            {
                for (ushort counter = 1; !stop.IsCancellationRequested; counter++)
                {
                    BitConverter.TryWriteBytes(telegram.AsSpan(16), counter);
                    sender.Send(telegram, telegram.Length, new IPEndPoint(IPAddress.Loopback, 1202));
                    await Task.Delay(250);
                }
            });
            Task.Run(() =>
            {
                byte[] packet = new byte[2048];
                while (!stop.IsCancellationRequested)
                {
                    int n = raw.Receive(packet);
                    int udp = (packet[0] & 0x0F) * 4;
                    if ((packet[udp + 2] << 8 | packet[udp + 3]) == 1202)
                        lock (Received)
                            Received.Add(packet.Skip(udp + 8).Take(n - udp - 8).ToArray());
                }
            });
        }

        public void Dispose()
        {
            stop.Cancel();
            raw.Dispose();
            sender.Dispose();
        }
    }
}
