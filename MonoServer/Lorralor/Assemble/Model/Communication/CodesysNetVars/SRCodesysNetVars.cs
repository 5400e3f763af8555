/*
 * Exchanges typed port values with a remote peer as UDP datagrams, each with a 20-byte header
 * followed by packed values. CalculateFragCnt lays the configured items out in 256-byte blocks.
 * SendAPdu and ReceiveAPdu both use that layout to decide which items belong in which numbered
 * fragment. SendAPdu opens a throwaway broadcast-enabled socket per call and sends one datagram
 * per fragment. ReceiveAPdu reads through the UdpClient opened by Connect until an in-order run of
 * fragments for CobID, starting at fragment 0, has filled the whole array. sendCounter carries
 * over between sends, and TelegramReceive is replaced by every datagram read.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CodesysNetVars
{
    public class SRCodesysNetVars
    {
        /// <summary>
        /// Receive-side client bound to local Port by Connect; null means closed, and ReceiveAPdu
        /// opens it on demand.
        /// </summary>
        private UdpClient udpClient;

        /// <summary>
        /// Passed by ref to Receive, which overwrites it with the sender of each datagram; SendAPdu
        /// builds its own endpoint and does not use this one.
        /// </summary>
        private IPEndPoint remoteEndPoint;

        /// <summary>
        /// Written into the header Index field when sending, and used to pick out matching
        /// datagrams when receiving.
        /// </summary>
        private int _CobID;

        private int port;

        private string ip;

        /// <summary>
        /// Header and payload of the latest datagram of at least 20 bytes read by ReceiveAPdu,
        /// whatever its CobID.
        /// </summary>
        private CTelegram telegramrec;

        /// <summary>
        /// Header Counter value, stepped before every datagram and kept across SendAPdu calls; the
        /// sequence runs 65534, 65535, 0, 1.
        /// </summary>
        private ushort sendCounter;

        public int CobID
        {
            get
            {
                return this._CobID;
            }
            set
            {
                this._CobID = value;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        public string IpAddress
        {
            get
            {
                return this.ip;
            }
            set
            {
                this.ip = value;
            }
        }

        /// <summary>
        /// A new CTelegram is created per datagram, so a reference taken earlier keeps showing the
        /// older datagram.
        /// </summary>
        public CTelegram TelegramReceive
        {
            get
            {
                return this.telegramrec;
            }
        }

        private void SetTelegramReceive(CTelegram value)
        {
            this.telegramrec = value;
        }

        /// <summary>
        /// Defaults: CobID 1, port 1202 on the loopback address.
        /// </summary>
        public SRCodesysNetVars()
        {
            this.CobID = 1;
            this.Port = 1202;
            this.IpAddress = "127.0.0.1";
        }

        /// <summary>
        /// Reflects only the receiving client; SendAPdu works whether or not this is true.
        /// </summary>
        public bool IsOpen()
        {
            return this.udpClient != null;
        }

        /// <summary>
        /// Does nothing when already closed, so it may be called repeatedly.
        /// </summary>
        public void Disconnect()
        {
            if (this.udpClient != null)
            {
                this.udpClient.Close();
                this.udpClient = null;
                this.remoteEndPoint = null;
            }
        }

        /// <summary>
        /// Binds the local port to the same number as the remote Port. Receive then waits at most
        /// 5000 ms before throwing. IPAddress.Parse throws if IpAddress is not a valid address.
        /// </summary>
        public void Connect()
        {
            this.udpClient = new UdpClient(this.Port);
            this.udpClient.Client.ReceiveTimeout = 5000;
            this.remoteEndPoint = new IPEndPoint(IPAddress.Parse(this.IpAddress), this.Port);
        }

        /// <summary>
        /// Returns the zero-based 256-byte block that holds the last of the first pCount items, so
        /// CalculateFragCnt(pPorts.Length, pPorts) + 1 is the fragment count. One-byte types take 1
        /// byte whatever their Size, and any other item that would straddle a block boundary is
        /// moved to the start of the next block. A pCount of 0 gives 0.
        /// </summary>
        private int CalculateFragCnt(int pCount, CodesysPortConfigItem[] pPorts)
        {
            int _size = 0;
            for (int i = 0; i < pPorts.Length && i < pCount; i++)
            {
                var e = pPorts[i];
                int lastsize = _size;

                if (e.DataType == CodesysDataTypes.Bool || e.DataType == CodesysDataTypes.Byte || e.DataType == CodesysDataTypes.Sint || e.DataType == CodesysDataTypes.Usint)
                {
                    _size += 1;
                }
                else
                {
                    _size += e.Size;
                    // The offset within the block did not grow, so the item crossed a boundary;
                    // ending exactly on a multiple of 256 is allowed. Example: lastsize 254 plus a
                    // 4-byte item gives 258, and 2 <= 254, so _size becomes 256 + 4 = 260.
                    if ((_size % 256) <= (lastsize % 256) && (_size % 256) != 0)
                    {
                        _size = (int)(256d * Math.Ceiling((double)(lastsize / 256f))) + e.Size;
                    }
                }
            }

            // A total that ends exactly on a boundary belongs to the block it fills. Example: 64
            // four-byte items give 256, floor 1, lowered to block 0; a 65th item gives 260 and
            // block 1.
            int frag_cnt = (int)Math.Floor((double)(_size / 256f));
            if ((_size & 0xff) == 0 && frag_cnt > 0)
            {
                frag_cnt -= 1;
            }
            return frag_cnt;
        }

        /// <summary>
        /// Bytes an item takes in a received payload, which ReceiveAPdu uses to stop before reading
        /// past the datagram; strings take their configured Size and unknown types 0.
        /// </summary>
        private static int GetReceiveSize(CodesysPortConfigItem pItem)
        {
            switch (pItem.DataType)
            {
                case CodesysDataTypes.Bool:
                case CodesysDataTypes.Byte:
                case CodesysDataTypes.Sint:
                case CodesysDataTypes.Usint:
                    return 1;
                case CodesysDataTypes.Word:
                case CodesysDataTypes.Int:
                case CodesysDataTypes.Uint:
                    return 2;
                case CodesysDataTypes.Dword:
                case CodesysDataTypes.Udint:
                case CodesysDataTypes.Dint:
                case CodesysDataTypes.Real:
                    return 4;
                case CodesysDataTypes.Lreal:
                    return 8;
                case CodesysDataTypes.String:
                    return pItem.Size;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Sends pMfcPorts in array order as consecutive fragments, numbered from 0 in SubIndex,
        /// each as its own datagram to IpAddress:Port. PinValue is converted according to DataType.
        /// pPort only receives trace messages, and only when pTraceEnabled is set.
        /// </summary>
        internal void SendAPdu(PortBaseMfc pPort, CodesysPortConfigItem[] pMfcPorts, bool pTraceEnabled)
        {
            using (Socket _UdpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Sending to a broadcast address fails unless this option is set on the socket.
                _UdpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                // dataoffset is the exclusive end index of the items placed so far, and nextsize
                // is the fragment number being built; both persist from one fragment to the next.
                int size = 0;
                int nextsize = 0;
                int dataoffset = 0;
                CodesysPortConfigItem _bMfc;
                CTelegram _TelegramSend = new CTelegram();
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(this.IpAddress), this.Port);
                _UdpSocket.EnableBroadcast = true;

                // The fragment count is recomputed from the whole array on every pass.
                for (int n = 0; n < this.CalculateFragCnt(pMfcPorts.Length, pMfcPorts) + 1; n++)
                {
                    // Stepped before building each datagram, so the first datagram after
                    // construction carries 1.
                    if (this.sendCounter >= 65535)
                    {
                        this.sendCounter = 0;
                    }
                    else
                    {
                        this.sendCounter += 1;
                    }

                    // Grows the fragment one item at a time while the next item still lands in
                    // block nextsize. Example with two 200-byte strings: CalculateFragCnt(1) is 0
                    // and CalculateFragCnt(2) is 1, so fragment 0 takes item 0 and fragment 1
                    // takes item 1.
                    size = 0;
                    dataoffset += 1;
                    size += 1;
                    while (CalculateFragCnt(dataoffset, pMfcPorts) == nextsize && dataoffset != pMfcPorts.Length)
                    {
                        size += 1;
                        dataoffset += 1;
                    }
                    // The loop stepped one item into the next block; back it out so that item
                    // opens the next datagram instead.
                    if (CalculateFragCnt(dataoffset, pMfcPorts) > nextsize)
                    {
                        dataoffset -= 1;
                        size -= 1;
                    }

                    // Header layout: Identity 0-3, ID 4-7, Index 8-9, SubIndex 10-11, Items 12-13,
                    // Length 14-15 (filled once the payload is known), Counter 16-17, Flags 18,
                    // Checksum 19. The one-element arrays let Buffer.BlockCopy copy each value's
                    // in-memory bytes in the host's byte order.
                    byte[] data = new byte[20];
                    uint[] nUint = new uint[1];
                    int[] nInt = new int[1];
                    ushort[] nUShort = new ushort[1];
                    short[] nShort = new short[1];
                    sbyte[] nsByte = new sbyte[1];
                    float[] nDouble32 = new float[1];
                    double[] nDouble64 = new double[1];

                    // Identity, ID, Flags and Checksum are taken unchanged from the CTelegram
                    // created above.
                    Buffer.BlockCopy(_TelegramSend.Identity, 0, data, 0, 4);
                    nUint[0] = _TelegramSend.ID;
                    Buffer.BlockCopy(nUint, 0, data, 4, 4);
                    _TelegramSend.Index = (ushort)this.CobID;
                    nUShort[0] = _TelegramSend.Index;
                    Buffer.BlockCopy(nUShort, 0, data, 8, 2);
                    _TelegramSend.SubIndex = (ushort)nextsize;
                    nUShort[0] = _TelegramSend.SubIndex;
                    Buffer.BlockCopy(nUShort, 0, data, 10, 2);
                    _TelegramSend.Items = (ushort)size;
                    nUShort[0] = _TelegramSend.Items;
                    Buffer.BlockCopy(nUShort, 0, data, 12, 2);
                    _TelegramSend.Counter = this.sendCounter;
                    nUShort[0] = _TelegramSend.Counter;
                    Buffer.BlockCopy(nUShort, 0, data, 16, 2);
                    data[18] = _TelegramSend.Flags;
                    data[19] = _TelegramSend.Checksum;

                    int dataIndex = 0;

                    // Writes items pMfcPorts[dataoffset - size] to pMfcPorts[dataoffset - 1]. Each
                    // one grows data by its Size with zero-filled bytes, and dataIndex advances by
                    // that Size after the value is written.
                    for (int i = 0; i < size; dataIndex += _bMfc.Size, i++)
                    {
                        _bMfc = pMfcPorts[dataoffset - size + i];

                        Array.Resize(ref data, data.Length + _bMfc.Size);

                        if (pTraceEnabled)
                        {
                            MsgMfc.SendTraceMessage(pPort, "Type of data at pos " + i.ToString() + ": " + _bMfc.DataType.ToString() + ", Size: " + _bMfc.Size.ToString());
                        }

                        switch (_bMfc.DataType)
                        {
                            case CodesysDataTypes.Bool:
                                {
                                    // Only a PinValue of exactly 100 encodes true; any other value
                                    // sends 0.
                                    data[20 + dataIndex] = Convert.ToByte(_bMfc.PinValue == 100);
                                    break;
                                }

                            case CodesysDataTypes.Byte:
                                {
                                    data[20 + dataIndex] = Convert.ToByte(_bMfc.PinValue);
                                    break;
                                }

                            case CodesysDataTypes.Word:
                                {
                                    nUShort[0] = Convert.ToUInt16(_bMfc.PinValue);
                                    // BlockCopy copies _bMfc.Size bytes from a 2-byte source, so
                                    // Size must not exceed the type's width or the copy throws;
                                    // the same holds for the cases below.
                                    Buffer.BlockCopy(nUShort, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Dword:
                                {
                                    nUint[0] = Convert.ToUInt32(_bMfc.PinValue);
                                    Buffer.BlockCopy(nUint, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Sint:
                                {
                                    nsByte[0] = Convert.ToSByte(_bMfc.PinValue);
                                    Buffer.BlockCopy(nsByte, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Usint:
                                {
                                    data[20 + dataIndex] = Convert.ToByte(_bMfc.PinValue);
                                    break;
                                }

                            case CodesysDataTypes.Int:
                                {
                                    nShort[0] = Convert.ToInt16(_bMfc.PinValue);
                                    Buffer.BlockCopy(nShort, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Uint:
                                {
                                    nUShort[0] = Convert.ToUInt16(_bMfc.PinValue);
                                    Buffer.BlockCopy(nUShort, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Dint:
                                {
                                    nInt[0] = Convert.ToInt32(_bMfc.PinValue);
                                    Buffer.BlockCopy(nInt, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Udint:
                                {
                                    nUint[0] = Convert.ToUInt32(_bMfc.PinValue);
                                    Buffer.BlockCopy(nUint, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Real:
                                {
                                    // Narrowed to float, so any precision beyond single is lost.
                                    nDouble32[0] = (float)Convert.ToDouble(_bMfc.PinValue);
                                    Buffer.BlockCopy(nDouble32, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }

                            case CodesysDataTypes.Lreal:
                                {
                                    nDouble64[0] = Convert.ToDouble(_bMfc.PinValue);
                                    Buffer.BlockCopy(nDouble64, 0, data, 20 + dataIndex, _bMfc.Size);
                                    break;
                                }
                            case CodesysDataTypes.String:
                                {
                                    // The text fills exactly Size bytes. Shorter text is
                                    // zero-padded with a terminator right after it, and longer
                                    // text is cut with its last kept byte replaced by the
                                    // terminator. Example with Size 5: "AB" becomes A B 0 0 0 and
                                    // "HELLOWORLD" becomes H E L L 0. Each char is cast to its low
                                    // byte.
                                    char[] cArray = new Char[_bMfc.Size];
                                    byte[] nByteArray = new byte[_bMfc.Size];
                                    cArray = Convert.ToString(_bMfc.PinValue).ToCharArray();
                                    int lastIndex = Math.Min(cArray.Length, _bMfc.Size - 1);
                                    if (cArray.Length != _bMfc.Size)
                                    {
                                        Array.Resize(ref cArray, _bMfc.Size);
                                    }
                                    cArray[lastIndex] = '\0';
                                    for (int j = 0; j < cArray.Length; j++)
                                    {
                                        nByteArray[j] = (byte)cArray[j];
                                    }
                                    Buffer.BlockCopy(nByteArray, 0, data, 20 + dataIndex, nByteArray.Length);
                                    break;
                                }

                            // Unsupported types still take their Size bytes, left zero, and still
                            // count in Items.
                            default:

                                {
                                    if (pTraceEnabled)
                                    {
                                        MsgMfc.SendTraceMessage(pPort, "Datentyp wird von CODESYS NET VAR nicht unterst\x00FCtzt");
                                    }
                                    break;
                                }
                        }
                    }
                    // Length covers the whole datagram including the 20-byte header. It is written
                    // into its reserved slot only now that the payload is complete.
                    _TelegramSend.Length = (ushort)data.Length;
                    nUShort[0] = _TelegramSend.Length;
                    Buffer.BlockCopy(nUShort, 0, data, 14, 2);

                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Einer der gesendeten Frames hatte ExtNummer: " + nextsize.ToString() + " Und Telegrammgr\x00F6\x00dfe: " + _TelegramSend.Length.ToString());
                    }
                    _UdpSocket.SendTo(data, endPoint);
                    // Advances to the next fragment number for the following pass.
                    nextsize += 1;

                }
                _UdpSocket.Close();
            }
        }

        /// <summary>
        /// Blocks until datagrams for CobID have filled every item of pMfcPorts from fragment 0
        /// onward, writing decoded values into PinValue. Datagrams shorter than 20 bytes or with
        /// another CobID are read and dropped. Throws after 10 s in total (100,000,000 ticks of 100
        /// ns), but that is checked only between datagrams, so each Receive can also fail on its
        /// own 5 s socket timeout.
        /// </summary>
        internal void ReceiveAPdu(PortBaseMfc pPort, CodesysPortConfigItem[] pMfcPorts, bool pTraceEnabled)
        {
            CodesysPortConfigItem _m;
            byte[] _receivedData;
            int _index = 0;
            int _portOffset;
            ushort[] nUShort = new ushort[1];
            bool _portOffsetTrue;
            int _lastExtValue;
            bool _readio;
            DateTime start = DateTime.Now;

            // A zeroed 12-byte placeholder lets the loop condition read byte 8 before any datagram
            // has arrived.
            _receivedData = new byte[12];
            // _portOffsetTrue marks a run that started at fragment 0 and is still valid. _readio
            // stays true until the last expected fragment is seen. _lastExtValue holds the last
            // SubIndex received for CobID.
            _portOffsetTrue = false;
            _readio = true;
            _lastExtValue = 0;
            ushort _itemcounter = 1;
            if (udpClient == null)
                Connect();
            _portOffset = 0;
            // Reads on until the last datagram matched CobID in byte 8 (the low byte of Index),
            // the last fragment has been seen, the run is valid and _portOffset has reached the
            // end of the array.
            while (_receivedData[8] != CobID | _receivedData == null | _readio | !_portOffsetTrue | _portOffset != pMfcPorts.Length)
            {
                if (DateTime.Now.Ticks - start.Ticks > 100000000)
                {
                    throw (new Exception("Timeout while reading telegram"));
                }

                // Receive replaces remoteEndPoint with the sender's address.
                byte[] datagram = udpClient.Receive(ref this.remoteEndPoint);
                if (datagram.Length < 20)
                {
                    continue;
                }
                _receivedData = datagram;

                // Values start right after the 20-byte header.
                _index = 20;

                if (pTraceEnabled)
                {
                    MsgMfc.SendTraceMessage(pPort, "Es wurde die folgende Anzahl von Bytes empfangen: " + _receivedData.Length.ToString());
                }

                SetTelegramReceive(new CTelegram());
                Buffer.BlockCopy(_receivedData, 0, TelegramReceive.Identity, 0, 4);
                uint[] nUint;
                nUint = new uint[1];
                Buffer.BlockCopy(_receivedData, 4, nUint, 0, 4);
                TelegramReceive.ID = nUint[0];
                Buffer.BlockCopy(_receivedData, 8, nUShort, 0, 2);
                TelegramReceive.Index = nUShort[0];
                Buffer.BlockCopy(_receivedData, 10, nUShort, 0, 2);
                TelegramReceive.SubIndex = nUShort[0];
                _itemcounter = TelegramReceive.SubIndex;
                Buffer.BlockCopy(_receivedData, 12, nUShort, 0, 2);
                TelegramReceive.Items = nUShort[0];
                Buffer.BlockCopy(_receivedData, 14, nUShort, 0, 2);
                TelegramReceive.Length = nUShort[0];
                Buffer.BlockCopy(_receivedData, 16, nUShort, 0, 2);
                TelegramReceive.Counter = nUShort[0];
                byte[] newNUShort;
                newNUShort = new byte[1];
                Buffer.BlockCopy(_receivedData, 18, newNUShort, 0, 1);
                TelegramReceive.Flags = newNUShort[0];
                Buffer.BlockCopy(_receivedData, 19, newNUShort, 0, 1);
                TelegramReceive.Checksum = newNUShort[0];
                TelegramReceive.Data = new byte[_receivedData.Length - 20];
                Buffer.BlockCopy(_receivedData, 20, TelegramReceive.Data, 0, TelegramReceive.Data.Length);


                // Fragment 0 for CobID starts a fresh run and discards any partial fill.
                if (TelegramReceive.SubIndex == 0 & _receivedData[8] == CobID)
                {

                    _portOffsetTrue = true;
                    _portOffset = 0;
                    _lastExtValue = 0;

                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Die Telegramme wird von vorne angefangen einzulesen");
                    }
                }

                // A repeated or skipped fragment number after fragment 1 drops the run until the
                // next fragment 0. Example: SubIndex 3 arriving after 1 fails 1 + 1 == 3. After
                // fragment 0 _lastExtValue is 0, so this check is skipped and the next one covers
                // it.
                if (!(_lastExtValue + 1 == TelegramReceive.SubIndex) & _lastExtValue != 0 & _receivedData[8] == CobID)
                {
                    _portOffsetTrue = false;
                    _portOffset = 0;
                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Die Telegramme wird von vorne angefangen einzulesen");
                    }
                }

                // Compares the full 16-bit Index here, unlike the byte-8 checks.
                if (CobID == TelegramReceive.Index)
                    _lastExtValue = TelegramReceive.SubIndex;

                // Cross-checks against the local layout: the items decoded so far must end in the
                // block just before this fragment. Example with two 200-byte strings: after
                // fragment 0, _portOffset is 1 and CalculateFragCnt(1) + 1 = 1, which matches
                // SubIndex 1. A fragment 2 arriving right after 0 fails and restarts the run.
                if (!(_lastExtValue == CalculateFragCnt(_portOffset, pMfcPorts) + 1) & _lastExtValue != 0 & _receivedData[8] == CobID)
                {
                    _portOffsetTrue = false;
                    _portOffset = 0;
                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Anderes Array, also von vorne anfangen Index: " + CalculateFragCnt(_portOffset, pMfcPorts).ToString() + " statt Index: " + (_lastExtValue - 1).ToString());
                    }
                }

                if (_receivedData[8] == CobID && _portOffsetTrue)
                {
                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Items: " + TelegramReceive.Items.ToString());
                    }

                    // _portOffset carries over between fragments, so each fragment continues where
                    // the previous one stopped. Decoding stops early at the end of the array or
                    // when the next value would read past the datagram.
                    for (int i = 0; i < TelegramReceive.Items; _portOffset++, i++)
                    {
                        if (_portOffset >= pMfcPorts.Length)
                        {
                            break;
                        }

                        _m = pMfcPorts[_portOffset];
                        int _valueSize = GetReceiveSize(_m);
                        if (_valueSize < 0 || _index + _valueSize > _receivedData.Length)
                        {
                            break;
                        }
                        if (pTraceEnabled)
                        {
                            MsgMfc.SendTraceMessage(pPort, "Typ von Wert an " + i.ToString() + " Stelle: " + _m.DataType.ToString());
                        }
                        switch (_m.DataType)
                        {
                            case CodesysDataTypes.Bool:
                                {
                                    // Any nonzero byte becomes 100, the same encoding of true that
                                    // SendAPdu uses.
                                    if (Convert.ToBoolean(_receivedData[_index]))
                                    {
                                        pMfcPorts[_portOffset].PinValue = 100;
                                    }
                                    else
                                    {
                                        pMfcPorts[_portOffset].PinValue = 0;
                                    }

                                    _index += 1;
                                    break;
                                }

                            case CodesysDataTypes.Byte:
                                {
                                    pMfcPorts[_portOffset].PinValue = _receivedData[_index];
                                    _index += 1;
                                    break;
                                }

                            case CodesysDataTypes.Word:
                                {
                                    // Word, Dword, Uint and Udint are assembled explicitly as
                                    // little-endian, while Int, Dint, Real and Lreal below use
                                    // BitConverter in host byte order.
                                    pMfcPorts[_portOffset].PinValue = Convert.ToUInt16((_receivedData[_index + 0] | (_receivedData[_index + 1] << 8)));
                                    _index += 2;
                                    break;
                                }

                            case CodesysDataTypes.Dword:
                                {
                                    pMfcPorts[_portOffset].PinValue = (UInt32)(_receivedData[_index + 0] | (_receivedData[_index + 1] << 8) | (_receivedData[_index + 2] << 16) | (_receivedData[_index + 3] << 24));
                                    _index += 4;
                                    break;
                                }

                            case CodesysDataTypes.Sint:
                                {
                                    // Reinterpreted as signed, so 0xFF gives -1.
                                    pMfcPorts[_portOffset].PinValue = (SByte)_receivedData[_index];
                                    _index += 1;
                                    break;
                                }

                            case CodesysDataTypes.Usint:
                                {
                                    pMfcPorts[_portOffset].PinValue = _receivedData[_index];
                                    _index += 1;
                                    break;
                                }

                            case CodesysDataTypes.Int:
                                {
                                    pMfcPorts[_portOffset].PinValue = BitConverter.ToInt16(_receivedData, _index);
                                    _index += 2;
                                    break;
                                }

                            case CodesysDataTypes.Uint:
                                {
                                    pMfcPorts[_portOffset].PinValue = Convert.ToUInt16((_receivedData[_index + 0] | (_receivedData[_index + 1] << 8)));
                                    _index += 2;
                                    break;
                                }

                            case CodesysDataTypes.Udint:
                                {
                                    pMfcPorts[_portOffset].PinValue = (UInt32)(_receivedData[_index + 0] | (_receivedData[_index + 1] << 8) | (_receivedData[_index + 2] << 16) | (_receivedData[_index + 3] << 24));
                                    _index += 4;
                                    break;
                                }

                            case CodesysDataTypes.Dint:
                                {
                                    pMfcPorts[_portOffset].PinValue = BitConverter.ToInt32(_receivedData, _index);
                                    _index += 4;
                                    break;
                                }

                            case CodesysDataTypes.Real:
                                {
                                    pMfcPorts[_portOffset].PinValue = BitConverter.ToSingle(_receivedData, _index);
                                    _index += 4;
                                    break;
                                }

                            case CodesysDataTypes.Lreal:
                                {
                                    pMfcPorts[_portOffset].PinValue = BitConverter.ToDouble(_receivedData, _index);
                                    _index += 8;
                                    break;
                                }

                            case CodesysDataTypes.String:
                                {
                                    string nString;
                                    // Decodes Size bytes as UTF-8, cuts them at the first zero
                                    // byte and parses the result as a number; text that does not
                                    // parse stores double.MinValue. Example: the bytes '1' '2' '.'
                                    // '5' 0 give 12.5.
                                    nString = System.Text.Encoding.UTF8.GetString(_receivedData, _index, _m.Size);
                                    int temp;
                                    temp = nString.Length;
                                    for (int j = 0; j < nString.Length; j++)
                                    {
                                        if (_receivedData[_index + j] == 0)
                                        {
                                            temp = j;
                                            break;
                                        }
                                    }
                                    nString = nString.Substring(0, temp);
                                    if (!ConvertMfc.TryParseAnyDouble(nString, out pMfcPorts[_portOffset].PinValue))
                                    {
                                        pMfcPorts[_portOffset].PinValue = double.MinValue;
                                    }
                                    _index += _m.Size;
                                    break;
                                }

                            // _index is not advanced, so the next item reads from the same
                            // position.
                            default:
                                {
                                    if (pTraceEnabled)
                                    {
                                        MsgMfc.SendTraceMessage(pPort, "Datentyp wird von CODESYS NET VAR nicht unterst\x00FCtzt");
                                    }
                                    break;
                                }
                        }
                    }
                }

                // The fragment just handled is the last one the local layout expects, or beyond
                // it, so no more are awaited. The loop still continues until _portOffset reaches
                // the end of the array, and _readio is never set back to true.
                if (CalculateFragCnt(pMfcPorts.Length, pMfcPorts) <= _itemcounter & _portOffsetTrue & _receivedData[8] == CobID)
                {
                    _readio = false;

                    if (pTraceEnabled)
                    {
                        MsgMfc.SendTraceMessage(pPort, "Schleife kann beendet werden");
                    }
                }
            }
        }
    }
}
