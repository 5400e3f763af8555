// A BACnet/IP device on this machine for the tests: answers ReadProperty (present value) and
// WriteProperty of its objects over UDP; unknown objects get Error (object, unknown-object).
// Its frames are written here byte by byte, apart from the runtime's own encoder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests.Drivers7
{
    public sealed class BacnetPeer : IDisposable
    {
        /// <summary>Present values by (object type, instance); binary objects hold 0/1.</summary>
        public readonly Dictionary<(uint, uint), float> Objects = new Dictionary<(uint, uint), float>();
        /// <summary>Writes received: (type, instance, value, priority).</summary>
        public readonly List<(uint, uint, float, int)> Writes = new List<(uint, uint, float, int)>();
        readonly UdpClient udp;

        public BacnetPeer(string ip, int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
            Task.Run(Serve);
        }

        async Task Serve()
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult r = await udp.ReceiveAsync();
                    byte[] answer = Answer(r.Buffer);
                    await udp.SendAsync(answer, answer.Length, r.RemoteEndPoint);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Request: 81 0A len(2) | 01 04 | 00 05 invoke service | 0C objid(4) | 19 55 | [3E value 3F 49 prio].</summary>
        byte[] Answer(byte[] q)
        {
            byte invoke = q[8], service = q[9];
            uint objectId = (uint)(q[11] << 24 | q[12] << 16 | q[13] << 8 | q[14]);
            (uint, uint) key = (objectId >> 22, objectId & 0x3FFFFF);
            List<byte> apdu;
            lock (Objects)
            {
                if (!Objects.ContainsKey(key))
                    apdu = new List<byte> { 0x50, invoke, service, 0x91, 0x01, 0x91, 0x1F };
                else if (service == 12)
                {
                    apdu = new List<byte> { 0x30, invoke, 12 };
                    apdu.AddRange(q.Skip(10).Take(7));
                    apdu.Add(0x3E);
                    if (key.Item1 >= 3 && key.Item1 <= 5)
                        apdu.AddRange(new byte[] { 0x91, (byte)Objects[key] });
                    else
                    {
                        apdu.Add(0x44);
                        apdu.AddRange(BitConverter.GetBytes(Objects[key]).Reverse());
                    }
                    apdu.Add(0x3F);
                }
                else
                {
                    // 3E then REAL (44 + 4) or ENUMERATED (91 + 1), 3F, optional 49 priority
                    float value = q[18] == 0x44 ? BitConverter.ToSingle(q.Skip(19).Take(4).Reverse().ToArray(), 0) : q[19];
                    int end = q[18] == 0x44 ? 24 : 21;
                    Objects[key] = value;
                    Writes.Add((key.Item1, key.Item2, value, q.Length > end + 1 && q[end] == 0x49 ? q[end + 1] : 0));
                    apdu = new List<byte> { 0x20, invoke, 15 };
                }
            }
            byte[] frame = new byte[] { 0x81, 0x0A, 0, 0, 0x01, 0x00 }.Concat(apdu).ToArray();
            frame[3] = (byte)frame.Length;
            return frame;
        }

        public void Dispose() { udp.Dispose(); }
    }
}
