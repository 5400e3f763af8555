// Stand-in for Beckhoff's TwinCAT.Ads and TwinCAT.Ads.TcpRouter libraries (not served here): only the
// members BeckhoffAdsManager calls. The router keeps the routes (AMS NetId -> IP address); AdsClient
// speaks AMS/TCP (port 48898) to the routed address and sends ADS Read (command 2) and ADS Write
// (command 3) requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.TcpRouter;

namespace TwinCAT.Ads
{
    public class AmsNetId
    {
        internal readonly byte[] Bytes;

        public AmsNetId(string netId)
        {
            Bytes = netId.Split('.').Select(byte.Parse).ToArray();
            if (Bytes.Length != 6)
                throw new FormatException("AmsNetId needs 6 parts: " + netId);
        }

        public override string ToString() { return string.Join(".", Bytes); }
    }

    public class AdsClient : IDisposable
    {
        public const int AmsTcpPort = 48898;
        static int nextSourcePort = 32905;
        static int nextInvokeId;

        TcpClient tcp;
        NetworkStream stream;
        AmsNetId target;
        int targetPort;
        int sourcePort = Interlocked.Increment(ref nextSourcePort);

        public bool IsConnected { get { return tcp != null; } }
        public bool IsDisposed { get; private set; }

        /// <summary>Opens the AMS/TCP link to the address the router holds for this NetId.</summary>
        public void Connect(AmsNetId netId, int port)
        {
            Route route = AmsTcpIpRouter.Find(netId);
            if (route == null)
                throw new InvalidOperationException("No route to " + netId);
            target = netId;
            targetPort = port;
            tcp = new TcpClient();
            if (!tcp.ConnectAsync(route.Address, AmsTcpPort).Wait(5000))
            {
                tcp.Dispose();
                tcp = null;
                throw new TimeoutException("AMS/TCP connect timed out: " + route.Address);
            }
            tcp.ReceiveTimeout = tcp.SendTimeout = 5000;
            stream = tcp.GetStream();
        }

        public int Read(uint indexGroup, uint indexOffset, Memory<byte> buffer)
        {
            byte[] request = new byte[12];
            BitConverter.TryWriteBytes(request.AsSpan(0), indexGroup);
            BitConverter.TryWriteBytes(request.AsSpan(4), indexOffset);
            BitConverter.TryWriteBytes(request.AsSpan(8), (uint)buffer.Length);
            byte[] reply = Request(2, request);
            int length = Math.Min((int)BitConverter.ToUInt32(reply, 4), buffer.Length);
            reply.AsSpan(8, length).CopyTo(buffer.Span);
            return length;
        }

        public void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> data)
        {
            byte[] request = new byte[12 + data.Length];
            BitConverter.TryWriteBytes(request.AsSpan(0), indexGroup);
            BitConverter.TryWriteBytes(request.AsSpan(4), indexOffset);
            BitConverter.TryWriteBytes(request.AsSpan(8), (uint)data.Length);
            data.Span.CopyTo(request.AsSpan(12));
            Request(3, request);
        }

        /// <summary>Sends one AMS request and returns the data of its response, result code checked.</summary>
        byte[] Request(ushort command, byte[] data)
        {
            if (stream == null)
                throw new InvalidOperationException("AdsClient is not connected");
            uint invokeId = (uint)Interlocked.Increment(ref nextInvokeId);
            byte[] frame = new byte[6 + 32 + data.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(2), (uint)(32 + data.Length));
            target.Bytes.CopyTo(frame, 6);
            BitConverter.TryWriteBytes(frame.AsSpan(12), (ushort)targetPort);
            AmsTcpIpRouter.LocalNetId.Bytes.CopyTo(frame, 14);
            BitConverter.TryWriteBytes(frame.AsSpan(20), (ushort)sourcePort);
            BitConverter.TryWriteBytes(frame.AsSpan(22), command);
            BitConverter.TryWriteBytes(frame.AsSpan(24), (ushort)0x0004); // request, ADS command
            BitConverter.TryWriteBytes(frame.AsSpan(26), (uint)data.Length);
            BitConverter.TryWriteBytes(frame.AsSpan(34), invokeId);
            data.CopyTo(frame, 38);
            try
            {
                stream.Write(frame, 0, frame.Length);
                while (true)
                {
                    byte[] head = ReadExactly(6 + 32);
                    byte[] body = ReadExactly((int)BitConverter.ToUInt32(head, 2) - 32);
                    if (BitConverter.ToUInt32(head, 34) != invokeId)
                        continue;
                    uint error = BitConverter.ToUInt32(head, 30);
                    if (error == 0 && body.Length >= 4)
                        error = BitConverter.ToUInt32(body, 0);
                    if (error != 0)
                        throw new InvalidOperationException("ADS error 0x" + error.ToString("X"));
                    return body;
                }
            }
            catch (IOException)
            {
                Disconnect();
                throw;
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        public void Disconnect()
        {
            stream = null;
            tcp?.Dispose();
            tcp = null;
        }

        public void Dispose()
        {
            Disconnect();
            IsDisposed = true;
        }
    }
}

namespace TwinCAT.Ads.TcpRouter
{
    public enum RouterStatus { Stopped, Starting, Started, Stopping }

    public class Route
    {
        public Route(string name, AmsNetId netId, string address)
        {
            Name = name;
            NetId = netId;
            Address = address;
        }

        public string Name { get; }
        public AmsNetId NetId { get; }
        public string Address { get; }
    }

    /// <summary>The local AMS router: its own NetId and the routes to the targets.</summary>
    public class AmsTcpIpRouter
    {
        static readonly List<Route> routes = new List<Route>();
        internal static AmsNetId LocalNetId;

        public AmsTcpIpRouter(AmsNetId localNetId)
        {
            LocalNetId = localNetId;
        }

        public RouterStatus RouterStatus { get; private set; }

        public void AddRoute(Route route)
        {
            lock (routes)
                routes.Add(route);
        }

        /// <summary>
        /// Nothing listens in this stub and the token is ignored. The status is Started at once and
        /// the task is already complete, unlike TwinCAT's router, whose task runs until it is
        /// cancelled.
        /// </summary>
        public Task StartAsync(CancellationToken cancel)
        {
            RouterStatus = RouterStatus.Started;
            return Task.CompletedTask;
        }

        internal static Route Find(AmsNetId netId)
        {
            lock (routes)
                return LocalNetId == null ? null : routes.LastOrDefault(r => r.NetId.ToString() == netId.ToString());
        }
    }
}
