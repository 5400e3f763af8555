using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// BACnet/IP: each request goes in a BVLC Original-Unicast-NPDU over UDP from a local port of
    /// its own to the device's IP and port; the answer with the same invoke ID is awaited.
    /// </summary>
    public class ConnectBacnetIP : ConnectBacnetBase
    {
        private const int DefaultTimeout = 2000;

        private CommunicationInterface FConnectInfo;
        private int FPort;
        private int FSendTimeout;
        private int FReceiveTimeout;
        private UdpClient FUdp;
        private byte FInvokeId;
        private readonly object FLock = new object();

        /// <param name="port">UDP port of devices whose module sets none (0)</param>
        /// <param name="sendTimeout">ms; 0 or less (setting absent) gives 2000</param>
        public ConnectBacnetIP(CommunicationInterface connectInfo, ushort deviceId, uint network, int port, int sendTimeout, int receiveTimeout)
        {
            FConnectInfo = connectInfo;
            FPort = port;
            FSendTimeout = sendTimeout > 0 ? sendTimeout : DefaultTimeout;
            FReceiveTimeout = receiveTimeout > 0 ? receiveTimeout : DefaultTimeout;
        }

        public override void Connect()
        {
            Disconnect();
            FUdp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            FUdp.Client.SendTimeout = FSendTimeout;
            FUdp.Client.ReceiveTimeout = FReceiveTimeout;
        }

        public override void Disconnect()
        {
            FUdp?.Close();
            FUdp = null;
        }

        public override bool IsConnected()
        {
            return FUdp != null;
        }

        protected override byte[] SendConfirmedRequest(string ip, int udpPort, List<byte> apdu, bool trace)
        {
            lock (FLock)
            {
                byte invokeId = FInvokeId++;
                apdu[2] = invokeId;
                byte[] frame = new byte[] { 0x81, 0x0A, 0, 0, 0x01, 0x04 }.Concat(apdu).ToArray();
                frame[2] = (byte)(frame.Length >> 8);
                frame[3] = (byte)frame.Length;
                IPEndPoint device = new IPEndPoint(IPAddress.Parse(ip), udpPort > 0 ? udpPort : FPort);
                if (trace)
                    LogMfc.Debug("Bacnet send to " + device + ": " + BitConverter.ToString(frame));
                FUdp.Send(frame, frame.Length, device);
                DateTime end = DateTime.UtcNow.AddMilliseconds(FReceiveTimeout);
                while (DateTime.UtcNow < end)
                {
                    IPEndPoint from = null;
                    byte[] answer;
                    try
                    {
                        answer = FUdp.Receive(ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        break;
                    }
                    if (trace)
                        LogMfc.Debug("Bacnet received from " + from + ": " + BitConverter.ToString(answer));
                    // BVLC (4 bytes), NPDU version and control, then the source address if the
                    // control says so (0x08), then the APDU.
                    if (answer.Length < 9 || answer[0] != 0x81 || !from.Equals(device))
                        continue;
                    int pos = 6 + ((answer[5] & 0x08) != 0 ? 3 + answer[8] : 0);
                    if (answer.Length > pos + 1 && (answer[pos] & 0xF0) >= 0x20 && answer[pos + 1] == invokeId)
                        return answer.Skip(pos).ToArray();
                }
                throw new TimeoutException("No Bacnet answer from " + device);
            }
        }
    }
}
