/*
 * Runs a BACnet/IP device over UDP and exposes the ports of a function-block tree as BACnet
 * objects through the native library reached by the bt alias. Start registers callbacks with that
 * library, binds the socket, and builds BacnetConfigs by walking the block tree and numbering
 * objects with static per-type counters. It then registers each object and launches a thread that
 * runs Receive. Receive reassembles framed messages per sender and hands them to the library. The
 * library replies through SendUDPMessage and reads or writes port values through the
 * GetDeviceValue, GetDeviceString and UpdateValue callbacks, which all look objects up by the
 * GenerateInstance key.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using bt = BacnetTests.Bacnet;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{

    public partial class BacnetServer
    {
        protected const ushort MAXIMUM_BACNET_MESSAGE = 1528;
        private Model.Compatibility.TraceLockObject _lock = new Model.Compatibility.TraceLockObject(cy.yq(-1704809188));
        private bool _bTrace = false;
        /// <summary>
        /// Holds one trace record per object key, using the same key as BacnetConfigs. TrackChange
        /// fills it lazily, and its TryAdd/TryGetValue pattern copes with two callers adding the
        /// same key at once.
        /// </summary>
        private ConcurrentDictionary<ulong, TraceSheetClass> _traceSheetList = new ConcurrentDictionary<ulong, TraceSheetClass>();
        protected SchemaMfc _schema;
        private UdpClient _udpClient = null;
        /// <summary>
        /// Passed by ref to UdpClient.Receive, so after each datagram it holds that sender's
        /// address and port. Receive reads it to key the parse state and to build the sender bytes
        /// for the library.
        /// </summary>
        private IPEndPoint _ep;
        /// <summary>
        /// 47808 (0xBAC0) is the standard BACnet/IP UDP port. It is used both to bind the socket
        /// and for the receive endpoint.
        /// </summary>
        public const ushort DEFAULT_PORT = 47808;
        /// <summary>
        /// Every native call is compared against this value, and anything else counts as a failure.
        /// </summary>
        protected const ushort API_SUCCESS = 0x01;
        /// <summary>
        /// Loop condition of Receive. Clearing it makes the thread leave its loop after the current
        /// pass, and the thread then closes the socket itself.
        /// </summary>
        private bool _bListen = false;
        /// <summary>
        /// Set by Receive while its loop runs and cleared when it stops. Start checks it together
        /// with _listenThread to decide whether an old thread must be stopped.
        /// </summary>
        private bool _threadRunning = false;
        private Thread _listenThread = null;
        /// <summary>
        /// These static counters hold the last object id handed out for each object type, shared by
        /// every server instance. The Generate methods pre-increment them, so the first id after a
        /// reset is 1. CreateObjectList raises them to the highest id already configured, so new
        /// ids come after existing ones.
        /// </summary>
        private static uint _analogInputId;
        private static uint _binaryInputId;
        private static uint _analogValueId;
        private static uint _binaryValueId;
        private static uint _analogOutputId;
        private static uint _binaryOutputId;


        /// <summary>
        /// Maps GenerateInstance(objectId, objectType) to the port behind that object. Start
        /// replaces it wholesale, and every callback resolves its object through it.
        /// </summary>
        protected Dictionary<ulong, PortBaseMfc> BacnetConfigs = new Dictionary<ulong, PortBaseMfc>() { };

        /// <summary>
        /// The delegates handed to the native library are kept in fields so they stay reachable. A
        /// delegate passed to native code only as a temporary could be collected while the library
        /// still holds its function pointer.
        /// </summary>
        private bt.SendUDPMessage m_SendUDPMessage;
        private bt.GetDeviceValueR m_DeviceValue;
        private bt.SetDeviceValueR m_SetDeviceValue;
        private bt.GetDeviceString m_DeviceString;
        private bt.GetDevicePriority m_SetDeviceValuePriority;
        private bt.DeviceValueNotification m_DeviceValueNotification;
        private bt.GetDevicesValueU m_AllDeviceValues;
        private bt.SetDevicesValueU m_SetAllDeviceValues;
        private bt.IncomingString m_IncomingString;
        private bt.IncomingUnsigned_Long m_IncomingUnsigned_Long;


        /// <summary>
        /// Resetting here clears the static counters for all instances, not just this one.
        /// </summary>
        public BacnetServer()
        {
            ResetIds();
        }

        public bool Trace { get => _bTrace; set => _bTrace = value; }

        /// <summary>
        /// The order is: stop any old thread, register callbacks, bind the socket, set the device
        /// id, build and register objects, then start the listener. All of it runs under _lock. Any
        /// exception is only logged, so the caller gets no signal that startup failed.
        /// </summary>
        public void Start(SchemaMfc schema)
        {
            MonitorExt.Enter(_lock);
            try
            {
                LogMfc.Debug(string.Format(cy.yq(-1704809207), bt.SdkVersion()));
                LogMfc.Debug(string.Format(cy.yq(-1704809132), bt.BacnetLibraryVersion(), bt.DataTable_Enable(), bt.DataTable_ObjectPointerTable_Enable()));

                _schema = schema;
                // The old thread closes and nulls _udpClient as it exits. StopThread joins it, so
                // the port is free again before the new UdpClient binds to it.
                if (_listenThread != null || _threadRunning)
                {
                    LogMfc.Debug(cy.yq(-1704809050));
                    StopThread();
                }

                // On a failed registration, the method returns before the socket is opened, and
                // _bListen stays false.
                if (!InitCallbacks())
                {
                    Console.WriteLine(cy.yq(-1704808974));
                    return;
                }

                // Binds to the port on all local addresses. A bind failure, such as the port
                // already in use, throws and is caught and logged below.
                _udpClient = new UdpClient(DEFAULT_PORT);
                _ep = new IPEndPoint(IPAddress.Any, DEFAULT_PORT);

                bt.SetNetworkNumber(_schema.BacnetNetworkId);

                // A failure here is only logged. Startup still registers the objects under the
                // schema's device id.
                if (bt.SetDeviceID(_schema.BacnetDeviceId) != API_SUCCESS)
                {
                    LogMfc.Debug(cy.yq(-1704808912) + _schema.BacnetDeviceId.ToString());
                }
                else
                {
                    LogMfc.Debug(cy.yq(-1704808858) +
                        schema.BacnetDeviceId.ToString() + cy.yq(-1704808769) + _schema.BacnetNetworkId.ToString());
                }

                // Built before the objects are registered and before the listener starts, so
                // callbacks arriving with the first frames can find their ports.
                BacnetConfigs = GenerateObjects(_schema.FunctionBlock);


                // Each object is registered under the device id. A failure for one is logged and
                // the loop continues with the rest.
                foreach (PortBaseMfc pb in BacnetConfigs.Values)
                {
                    BacnetObjectConfig pc = pb.BacnetConfig;
                    if (bt.InitBacnetObject(_schema.BacnetDeviceId, (uint)pc.ObjectType, pc.ObjectID) != API_SUCCESS)
                    {
                        LogMfc.Debug(string.Format(cy.yq(-1704808788), schema.BacnetDeviceId, pc.ObjectType, pc.ObjectID));
                    }
                }

                // Types 0x02 and 0x05 are logged on failure as Analog_Value and Binary_Value. The
                // other two arguments are passed as they stand.
                if (bt.InitControlDevice(_schema.BacnetDeviceId, 0x02, 0x55, 4) != API_SUCCESS)
                {
                    LogMfc.Debug(string.Format(cy.yq(-1704808655), schema.BacnetDeviceId, BacnetObjectType.Analog_Value));
                }

                if (bt.InitControlDevice(_schema.BacnetDeviceId, 0x05, 0x55, 4) != API_SUCCESS)
                {
                    LogMfc.Debug(string.Format(cy.yq(-1704808655), schema.BacnetDeviceId, BacnetObjectType.Binary_Value));
                }

                // Must be set before StartListenThread, which only creates the thread while the
                // flag is true. The new thread also loops on this flag.
                _bListen = true;

                StartListenThread();
            }
            catch (Exception ex)
            {
                LogMfc.Debug(cy.yq(-1704808634) + ex.Message);
            }
            finally
            {
                MonitorExt.Exit(_lock);
            }
        }


        /// <summary>
        /// Only clears the flag and resets the counters. Receive notices the flag after its current
        /// pass and closes the socket itself. The thread is not joined, so it may still be running
        /// briefly when this returns.
        /// </summary>
        public void Stop()
        {
            MonitorExt.Enter(_lock);
            try
            {
                LogMfc.Debug(cy.yq(-1704808549) + _schema.BacnetDeviceId.ToString() +
                cy.yq(-1704808769) + _schema.BacnetNetworkId.ToString());
                _bListen = false;

                ResetIds();
            }
            catch (Exception ex)
            {
                LogMfc.Debug(cy.yq(-1704808469) + ex.Message);
            }
            finally
            {
                MonitorExt.Exit(_lock);
            }
        }


        /// <summary>
        /// Static, so a reset affects every server instance and any later CreateObjectList call.
        /// </summary>
        public static void ResetIds()
        {
            _analogInputId = 0;
            _binaryInputId = 0;
            _analogValueId = 0;
            _binaryValueId = 0;
            _analogOutputId = 0;
            _binaryOutputId = 0;
        }

        #region === Main Thread ===

        /// <summary>
        /// Both flags are cleared first, so the loop ends once Interrupt wakes the thread out of
        /// Thread.Sleep. Join then waits until Receive has closed the socket. Any exception,
        /// including from a null _listenThread, is swallowed.
        /// </summary>
        private void StopThread()
        {
            try
            {
                _threadRunning = false;
                _bListen = false;
                if (_listenThread.IsAlive)
                {
                    _listenThread.Interrupt();
                    if (_listenThread.IsAlive)
                    {
                        _listenThread.Join();
                    }
                }
                _listenThread = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the thread only while _bListen is true. Otherwise it logs and leaves
        /// _listenThread unchanged.
        /// </summary>
        void StartListenThread()
        {
            try
            {
                if (_bListen)
                {
                    _listenThread = new Thread(new ThreadStart(Receive));
                    _listenThread.Name = cy.yq(-1704812494);
                    _listenThread.Start();
                }
                else
                {
                    LogMfc.Debug(cy.yq(-1704812498));
                }
            }
            catch (Exception ex)
            {
                if (_bListen)
                {
                    LogMfc.DebugExc(cy.yq(-1704812448), ex);
                }
            }
        }

        /// <summary>
        /// Thread body. It polls the socket every 10 ms, drains all queued datagrams and feeds each
        /// byte to a per-sender state machine. A frame is a marker byte 0x81, a function byte, then
        /// a two-byte big-endian length that counts the whole frame including those four bytes.
        /// State lives in MessageContext across datagrams, so a frame split over several datagrams
        /// is reassembled.
        /// </summary>
        public void Receive()
        {
            LogMfc.Debug(cy.yq(-1704812380));

            _threadRunning = true;

            // Keyed by the sender's endpoint text, so each sender has its own parse state. The
            // dictionary is local to this thread, so it needs no locking.
            Dictionary<string, MessageContext> messageContexts = new Dictionary<string, MessageContext>();

            while (_bListen)
            {
                try
                {
                    // Returning here ends the thread without running the socket cleanup after the
                    // loop.
                    if (_udpClient == null)
                    {
                        LogMfc.Debug(cy.yq(-1704812401));
                        return;
                    }

                    int result = 0;

                    // Drains every queued datagram before the next sleep.
                    while (_udpClient.Available > 0)
                    {
                        int position = 0;
                        // Available > 0 means a datagram is ready, so this call returns
                        // immediately. It also overwrites _ep with the sender's address.
                        byte[] udpdata = _udpClient.Receive(ref _ep);

                        string msgId = _ep.ToString();

                        if (_schema.TraceComPorts)
                        {
                            LogMfc.Debug(string.Format(cy.yq(-1704812349), udpdata.Length, _ep.ToString()));
                        }

                        // Builds the sender's address bytes followed by the port bytes in
                        // BitConverter order. For IPv4 that is six bytes, with the low port byte
                        // first on a little-endian host, which is the layout SendUDPMessage
                        // decodes.
                        byte[] addressBytes = _ep.Address.GetAddressBytes();
                        byte[] portBytes = BitConverter.GetBytes((ushort)_ep.Port);
                        byte[] ipBytes = new byte[addressBytes.Length + portBytes.Length];
                        Buffer.BlockCopy(addressBytes, 0, ipBytes, 0, addressBytes.Length);
                        Buffer.BlockCopy(portBytes, 0, ipBytes, addressBytes.Length, portBytes.Length);


                        if (!messageContexts.ContainsKey(msgId))
                        {
                            messageContexts.Add(msgId, new MessageContext());
                        }

                        MessageContext tsc = messageContexts[msgId];

                        // If no datagram has come from this sender within the last second, any
                        // half-read frame is dropped, so the next 0x81 starts cleanly.
                        if (tsc.TimeoutTicks < DateTime.UtcNow.Ticks)
                        {
                            if (tsc.Started)
                            {
                                tsc.Started = false;
                                LogMfc.Debug(string.Format(cy.yq(-1704812257), _ep.ToString()));
                            }
                        }

                        // The one-second deadline is renewed on every datagram from this sender.
                        tsc.TimeoutTicks = DateTime.UtcNow.Ticks + TimeSpan.TicksPerSecond;

                        for (; position < udpdata.Length; position++)
                        {

                            if (tsc.Started)
                            {
                                // The three bytes after the marker are the function byte, then the
                                // length high byte, then the length low byte.
                                if (tsc.HdrPos < 3)
                                {
                                    tsc.Header[tsc.HdrPos] = udpdata[position];
                                    tsc.HdrPos++;
                                    if (tsc.HdrPos == 3)
                                    {
                                        bool UseFilter = (tsc.Header[0] == 0x0a || tsc.Header[0] == 0x0b ||
                                            tsc.Header[0] == 0x04 || tsc.Header[0] == 0x05);

                                        // Example: header bytes 0A 00 18 give 0x0018 = 24, meaning
                                        // a 24-byte frame with a 4-byte header and 20 body bytes.
                                        result = (tsc.Header[1] << 8) | tsc.Header[2];

                                        // Logs when the function byte is none of the four listed
                                        // codes, or when the length exceeds 100.
                                        if (!UseFilter || (result > 100))
                                        {
                                            LogMfc.Debug(string.Format(cy.yq(-1704812191), result, _ep.ToString(), tsc.Header[0], udpdata.Length));
                                        }

                                        // A length below 4 cannot even hold the header, so the
                                        // frame is dropped. continue moves to the next byte, which
                                        // is then tested as a possible marker.
                                        if (result < 4)
                                        {
                                            LogMfc.Debug(string.Format(cy.yq(-1704812191), result, _ep.ToString(), tsc.Header[0], udpdata.Length));
                                            tsc.Started = false;
                                            tsc.MsgLen = null;
                                            continue;
                                        }

                                        // Rebuilds the four header bytes at the front so the
                                        // library receives the full frame including the marker.
                                        // Body bytes are then written from index 4.
                                        tsc.MsgLen = result;
                                        tsc.MsgPos = 4;
                                        tsc.MsgBytes = new byte[tsc.MsgLen.Value];
                                        tsc.MsgBytes[0] = 0x81;
                                        tsc.MsgBytes[1] = tsc.Header[0];
                                        tsc.MsgBytes[2] = tsc.Header[1];
                                        tsc.MsgBytes[3] = tsc.Header[2];
                                    }
                                }
                                else
                                {
                                    if (tsc.MsgLen != null)
                                    {
                                        // Copies body bytes until the buffer is full. Bytes left
                                        // in the same datagram after completion go back to the
                                        // marker scan.
                                        if (tsc.MsgPos < tsc.MsgLen)
                                        {
                                            tsc.MsgBytes[tsc.MsgPos] = udpdata[position];
                                            tsc.MsgPos++;
                                            if (tsc.MsgPos == tsc.MsgLen)
                                            {
                                                if (_schema.TraceComPorts || (tsc.MsgLen > 100))
                                                {
                                                    LogMfc.Debug($"Message received: length = {(ushort)tsc.MsgLen}, IP = {_ep.ToString()}, code = {tsc.Header[0]}.");
                                                }

                                                // The completed frame goes to the library with the
                                                // sender bytes. The state then resets, so the next
                                                // byte must be 0x81 again.
                                                bt.SendIncomingPacket(tsc.MsgBytes, (ushort)tsc.MsgLen, ipBytes, (byte)ipBytes.Length);
                                                tsc.Started = false;
                                                tsc.MsgLen = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached when a frame is marked as started but no length
                                        // has been set. The byte is logged and ignored.
                                        LogMfc.Debug(string.Format(cy.yq(-1704812051), _ep.ToString()));
                                    }
                                }
                            }
                            else
                            {
                                // Outside a frame, only 0x81 starts a new one. Any other byte is
                                // logged and skipped, one byte at a time.
                                if (udpdata[position] == 0x81)
                                {
                                    tsc.HdrPos = 0;
                                    tsc.Started = true;
                                }
                                else
                                {
                                    LogMfc.Debug(string.Format(cy.yq(-1704812012), udpdata[position], _ep.ToString()));
                                }
                            }

                        }
                    }

                    // A context is removed when it has no frame in progress and its deadline (last
                    // datagram plus one second) is over an hour old. This keeps the dictionary
                    // from growing with every sender ever seen.
                    long oneHourAgo = DateTime.UtcNow.Ticks - TimeSpan.TicksPerHour;


                    // ToArray takes a snapshot, so removing entries while iterating is allowed.
                    foreach (string ips in messageContexts.Where(p => p.Value.Started == false && p.Value.TimeoutTicks < oneHourAgo).Select(p => p.Key).ToArray())
                    {
                        messageContexts.Remove(ips);
                        LogMfc.Debug(string.Format(cy.yq(-1704811931), ips));
                    }


                    // Sets the 10 ms polling interval. It is also where an Interrupt from
                    // StopThread normally lands.
                    Thread.Sleep(10);
                }
                catch (ThreadInterruptedException)
                {
                    LogMfc.Debug(cy.yq(-1704811842));
                    // The loop repeats only if _bListen is still true. StopThread clears it before
                    // interrupting, so the thread then falls through to cleanup.
                    _threadRunning = false;
                }
                catch (Exception ex)
                {

                    // Other exceptions are logged and the loop continues, so one bad datagram does
                    // not end the thread.
                    LogMfc.DebugExc(cy.yq(-1704811876), ex);
                }
            }

            try
            {
                // This thread owns the socket and closes it on exit. Errors from closing are
                // ignored.
                _udpClient.Close();
                _udpClient = null;
            }
            catch (Exception)
            {
            }

            _threadRunning = false;
            _listenThread = null;
            LogMfc.Debug(cy.yq(-1704811824));
        }

        #endregion

        #region === Help region ===

        /// <summary>
        /// Parses the XML text, selects nodes with a fixed XPath expression and logs the first
        /// match's value when TraceComPorts is on. Malformed XML throws while the XPathDocument is
        /// built, which is outside the try. Only errors during selection are swallowed.
        /// </summary>
        void GetDocoment(string xml)
        {
            using (System.IO.StringReader sr = new System.IO.StringReader(xml))
            using (XmlReader reader = XmlReader.Create(sr))
            {
                XPathDocument doc = new XPathDocument(reader);
                XPathNavigator nav = doc.CreateNavigator();
                try
                {
                    XPathNodeIterator iterator = nav.Select(cy.yq(-1704811719));
                    if (iterator.MoveNext())
                    {
                        if (_schema.TraceComPorts)
                        {
                            LogMfc.Debug(cy.yq(-1704811697) + iterator.Current.Value + cy.yq(-1704811592));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// For schema versions above 19, the counters restart at zero, so ids do not carry over
        /// from an earlier build. For older versions they continue from their previous values.
        /// </summary>
        private Dictionary<ulong, PortBaseMfc> GenerateObjects(FunctionBlockMfc fb)
        {
            if (fb.Schema.VersionNumber > 19)
            {
                ResetIds();
            }

            Dictionary<ulong, PortBaseMfc> objectList = new Dictionary<ulong, PortBaseMfc>() { };
            CreateObjectList(fb, objectList);

            return objectList;
        }

        /// <summary>
        /// Recurses depth-first, handling a block's ports before each child block, and fills one
        /// shared dictionary. A visible port keeps an existing config, which raises the counter for
        /// its type, or gets a new one. Parameter ports and ports that are both input and output
        /// become Value objects, input ports become Output objects, and output ports become Input
        /// objects. For BasicPortBaseMfc, IsInput is tested first, so a port that is both becomes
        /// an Output object.
        /// </summary>
        public static void CreateObjectList(FunctionBlockMfc fb, Dictionary<ulong, PortBaseMfc> objectList)
        {
            // OrderBy on a bool sorts false before true, so ports with a non-empty DescendingOrder
            // come first. Otherwise the sort keeps the existing order. It applies only from
            // version 20 on.
            IList<PortBaseMfc> portMfcs = fb.PortListMfc.Values.OrderBy(pb => string.IsNullOrEmpty(pb.DescendingOrder)).ToList();
            if (fb.Schema.VersionNumber < 20)
            {
                portMfcs = fb.PortListMfc.Values;
            }

            foreach (PortBaseMfc pb in portMfcs)
            {
                if (pb.VisibleBacnet)
                {
                    if (pb.BacnetConfig == null)
                    {
                        if (pb.PortType == PortTypes.Parameter)
                        {
                            pb.BacnetConfig = GenerateInOut(pb.Current);
                        }
                        else if (pb is BasicPortBaseMfc)
                        {
                            if (pb.Current.IsInput)
                            {
                                pb.BacnetConfig = GenerateOutput(pb.Current);
                            }
                            else if (pb.Current.IsOutput)
                            {
                                pb.BacnetConfig = GenerateInput(pb.Current);
                            }
                        }
                        else if (pb.Current.IsOutput && pb.Current.IsInput)
                        {
                            pb.BacnetConfig = GenerateInOut(pb.Current);
                        }
                        else if (pb.Current.IsOutput)
                        {
                            pb.BacnetConfig = GenerateInput(pb.Current);
                        }
                        else if (pb.Current.IsInput)
                        {
                            pb.BacnetConfig = GenerateOutput(pb.Current);
                        }
                    }
                    else
                    {
                        // An existing id lifts its type's counter to the maximum, so later
                        // generated ids follow it. Example: counter 2 and an existing Analog_Input
                        // with id 5 set the counter to 5, and the next generated Analog_Input gets
                        // 6.
                        switch (pb.BacnetConfig.ObjectType)
                        {
                            case BacnetObjectType.Analog_Input:
                                {
                                    _analogInputId = (pb.BacnetConfig.ObjectID > _analogInputId) ? pb.BacnetConfig.ObjectID : _analogInputId;
                                    break;
                                }
                            case BacnetObjectType.Analog_Output:
                                {
                                    _analogOutputId = (pb.BacnetConfig.ObjectID > _analogOutputId) ? pb.BacnetConfig.ObjectID : _analogOutputId;
                                    break;
                                }
                            case BacnetObjectType.Analog_Value:
                                {
                                    _analogValueId = (pb.BacnetConfig.ObjectID > _analogValueId) ? pb.BacnetConfig.ObjectID : _analogValueId;
                                    break;
                                }
                            case BacnetObjectType.Binary_Input:
                                {
                                    _binaryInputId = (pb.BacnetConfig.ObjectID > _binaryInputId) ? pb.BacnetConfig.ObjectID : _binaryInputId;
                                    break;
                                }
                            case BacnetObjectType.Binary_Output:
                                {
                                    _binaryOutputId = (pb.BacnetConfig.ObjectID > _binaryOutputId) ? pb.BacnetConfig.ObjectID : _binaryOutputId;
                                    break;
                                }
                            case BacnetObjectType.Binary_Value:
                                {
                                    _binaryValueId = (pb.BacnetConfig.ObjectID > _binaryValueId) ? pb.BacnetConfig.ObjectID : _binaryValueId;
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }
                    }
                    // Every visible port is added, whether its config is new or existing.
                    AddToObjectList(pb, objectList);
                }
            }

            foreach (FunctionBlockMfc child in fb.FunctionBlockList.Values)
            {
                CreateObjectList(child, objectList);
            }
        }

        /// <summary>
        /// The first port with a given key is kept. Any later port with the same key is logged and
        /// skipped. A null dictionary does nothing.
        /// </summary>
        private static void AddToObjectList(PortBaseMfc pc, Dictionary<ulong, PortBaseMfc> objectList)
        {
            if (objectList != null)
            {
                ulong instance = GenerateInstance(pc.BacnetConfig.ObjectID, (uint)pc.BacnetConfig.ObjectType);
                if (!objectList.ContainsKey(instance))
                {

                    LogMfc.Debug(cy.yq(-1704811616) + pc.BacnetConfig.ObjectID.ToString() +
                        cy.yq(-1704811527) + pc.BacnetConfig.ObjectType.ToString() + cy.yq(-1704811566) + pc.Name + cy.yq(-1704819282));
                    objectList.Add(instance, pc);
                }
                else
                {
                    LogMfc.Debug(cy.yq(-1704811581) + instance.ToString() + cy.yq(-1704811566) + pc.Name + cy.yq(-1704819282));
                }
            }
        }

        /// <summary>
        /// Combines the id and type into one key. Example: id 3 with type 2 gives 3002. Keys stay
        /// distinct while type values are below 1000.
        /// </summary>
        private static ulong GenerateInstance(uint objectId, uint objectType)
        {
            return ((ulong)objectId * 1000) + objectType;
        }


        /// <summary>
        /// Copies the scaling fields. Boolean ports become binary objects and all others analog,
        /// each taking the next id for its type.
        /// </summary>
        private static BacnetObjectConfig GenerateOutput(PortConnector value)
        {
            BacnetObjectConfig poc = new BacnetObjectConfig();
            poc.DecimalPlaces = value.DecimalPlaces;
            poc.Max = value.Max;
            poc.Min = value.Min;

            if (value.ValueType == PortConnectorValueTypes.Boolean)
            {
                _binaryOutputId++;
                poc.ObjectType = BacnetObjectType.Binary_Output;
                poc.ObjectID = _binaryOutputId;
            }
            else
            {
                _analogOutputId++;
                poc.ObjectType = BacnetObjectType.Analog_Output;
                poc.ObjectID = _analogOutputId;
            }

            return poc;
        }
        /// <summary>
        /// Same as GenerateOutput, but builds Input objects from the input counters.
        /// </summary>
        private static BacnetObjectConfig GenerateInput(PortConnector value)
        {
            BacnetObjectConfig poc = new BacnetObjectConfig();
            poc.DecimalPlaces = value.DecimalPlaces;
            poc.Max = value.Max;
            poc.Min = value.Min;

            if (value.ValueType == PortConnectorValueTypes.Boolean)
            {
                _binaryInputId++;
                poc.ObjectType = BacnetObjectType.Binary_Input;
                poc.ObjectID = _binaryInputId;
            }
            else
            {
                _analogInputId++;
                poc.ObjectType = BacnetObjectType.Analog_Input;
                poc.ObjectID = _analogInputId;
            }
            return poc;
        }

        /// <summary>
        /// Same as GenerateOutput, but builds Value objects from the value counters. Used for
        /// parameter ports and for ports that are both input and output.
        /// </summary>
        private static BacnetObjectConfig GenerateInOut(PortConnector value)
        {
            BacnetObjectConfig poc = new BacnetObjectConfig();
            poc.DecimalPlaces = value.DecimalPlaces;
            poc.Max = value.Max;
            poc.Min = value.Min;

            if (value.ValueType == PortConnectorValueTypes.Boolean)
            {
                _binaryValueId++;
                poc.ObjectType = BacnetObjectType.Binary_Value;
                poc.ObjectID = _binaryValueId;
            }
            else
            {
                _analogValueId++;
                poc.ObjectType = BacnetObjectType.Analog_Value;
                poc.ObjectID = _analogValueId;
            }
            return poc;
        }
        #endregion


        #region === Callbacks ===

        /// <summary>
        /// Registers the callbacks one after another and returns false at the first failure,
        /// leaving the earlier ones registered. For each GetDeviceValue or UpdateValue assignment,
        /// the compiler picks the overload that matches that delegate type.
        /// </summary>
        private unsafe bool InitCallbacks()
        {
            m_SendUDPMessage = SendUDPMessage;
            if (bt.SetSendPacketFunction(m_SendUDPMessage) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811504));
                return false;
            }

            m_IncomingUnsigned_Long = UpdateValue;
            if (bt.OnIncomingUnsigned_Long(m_IncomingUnsigned_Long) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811409));
                return false;
            }

            m_DeviceValue = GetDeviceValue;
            if (bt.GetAnalogValuePresentValueR(m_DeviceValue) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811360));
                return false;
            }

            m_SetDeviceValue = UpdateValue;
            if (bt.SetAnalogValuePresentValueR(m_SetDeviceValue) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811281));
                return false;
            }

            m_SetDeviceValuePriority = GetDeviceValue;
            if (bt.OnSetAnalogValuePresentPriorityValueR(m_SetDeviceValuePriority) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811232));
                return false;
            }

            m_DeviceString = GetDeviceString;
            if (bt.OnDeviceObjectName(m_DeviceString) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811167));
                return false;
            }

            m_IncomingString = UpdateValue;
            if (bt.OnIncomingString(m_IncomingString) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811097));
                return false;
            }

            m_DeviceValueNotification = GetDeviceValue;
            if (bt.OnObjectPropertyValue(m_DeviceValueNotification) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704811016));
                return false;
            }

            m_AllDeviceValues = GetDeviceValue;
            if (bt.OnGetDevicesValueU(m_AllDeviceValues) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704810969));
                return false;
            }

            m_SetAllDeviceValues = UpdateValue;
            if (bt.OnSetDevicesValueU(m_SetAllDeviceValues) != API_SUCCESS)
            {
                LogMfc.Debug(cy.yq(-1704810888));
                return false;
            }

            return true;
        }
        #endregion

        #region === Callback Functions ===

        /// <summary>
        /// Returns null when the device id differs, in which case it logs and sets instance to 0.
        /// It also returns null when no object has the key, though instance is still computed then.
        /// </summary>
        private PortBaseMfc GetPortBaseMfc(uint deviceId, uint objType, uint objInstance, out ulong instance)
        {
            if (deviceId == _schema.BacnetDeviceId)
            {
                instance = GenerateInstance(objInstance, objType);
                if (BacnetConfigs.ContainsKey(instance))
                {
                    return BacnetConfigs[instance];
                }
            }
            else
            {
                instance = 0;
                LogMfc.Debug(cy.yq(-1704810823) + deviceId.ToString() +
                    cy.yq(-1704810761) + _schema.BacnetDeviceId.ToString());
            }
            return null;
        }

        /// <summary>
        /// Called by the native library to send a frame. connectionString holds four IPv4 bytes,
        /// then the port low byte first. Example: bytes 4 and 5 equal to C0 and BA give 0xBAC0 =
        /// 47808. It returns true only when the whole payload was sent, and logs and returns false
        /// for a null payload.
        /// </summary>
        public unsafe bool SendUDPMessage(IntPtr ingore, byte* connectionString, byte connectionStringLength,
                        byte* payload, ushort iPayloadSize, bool broadcast)
        {
            if (connectionString == null)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704810756), iPayloadSize));
                return false;
            }

            //数据结构为 Ip[4] Port[2]
            string ip = string.Format(cy.yq(-1704810712), connectionString[0],
                                connectionString[1], connectionString[2], connectionString[3]);
            IPAddress ipaddress;
            IPAddress.TryParse(ip, out ipaddress);
            ushort port = (ushort)((connectionString[5] << 8) + connectionString[4]);

            IPEndPoint target = new IPEndPoint(ipaddress, port);

            if (payload != null && (IntPtr)payload != IntPtr.Zero)
            {
                if (_schema.TraceComPorts)
                {
                    LogMfc.Debug(string.Format(cy.yq(-1704810750), iPayloadSize, target.ToString()));
                }

                // Copies the native buffer into a managed array, because UdpClient.Send takes a
                // byte array.
                byte[] data = new byte[iPayloadSize];
                Marshal.Copy((IntPtr)payload, data, 0, iPayloadSize);

                if (_udpClient.Send(data, data.Length, target) == iPayloadSize)
                {
                    return true;
                }
            }
            else
            {
                LogMfc.Debug(string.Format(cy.yq(-1704810683), iPayloadSize, target.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Answers only properties 85 and 87, and only when the port holds a value. Number ports
        /// are narrowed to float. Boolean ports give 1 or 0 by HasValueGT0, so a binary written as
        /// 100 by UpdateValue reads back as 1.0f.
        /// </summary>
        private unsafe bool GetDeviceValue(uint objType, uint objInstance, uint propertyId, uint deviceId, float* value)
        {
            if (value == null)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704810611)));
                return false;
            }

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceId, objType, objInstance, out instance);

            if (pb != null)
            {
                if (propertyId == 85 || propertyId == 87)
                {
                    if (pb.Current.Value.HasValue)
                    {
                        if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = (float)pb.Current.Value.Value;
                            return true;
                        }
                        else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (pb.Current.Value.HasValueGT0)
                            {
                                *value = 1.0f;
                            }
                            else
                            {
                                *value = 0.0f;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Same as the float overload but without narrowing. Number ports are passed through as
        /// double.
        /// </summary>
        private unsafe bool GetDeviceValue(uint objType, uint objInstance, uint propertyId, uint deviceId, double* value)
        {
            if (value == null)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704806346)));
                return false;
            }

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceId, objType, objInstance, out instance);

            if (pb != null)
            {
                if (propertyId == 85 || propertyId == 87)
                {
                    if (pb.Current.Value.HasValue)
                    {
                        if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = pb.Current.Value.Value;
                            return true;
                        }
                        else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (pb.Current.Value.HasValueGT0)
                            {
                                *value = 1.0;
                            }
                            else
                            {
                                *value = 0.0;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Answers only Boolean ports, using HasValueGT0 directly without the HasValue check the
        /// other overloads make. Number ports return false.
        /// </summary>
        private unsafe bool GetDeviceValue(uint objType, uint objInstance, uint propertyId, uint deviceId, bool* value)
        {
            if (value == null)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704806275)));
                return false;
            }

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceId, objType, objInstance, out instance);

            if (pb != null)
            {
                if (propertyId == 85 || propertyId == 87)
                {
                    if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        *value = pb.Current.Value.HasValueGT0;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same rules as the float overload, but the cast to uint drops the fraction. Example: 3.7
        /// is reported as 3.
        /// </summary>
        private unsafe bool GetDeviceValue(uint objType, uint objInstance, uint propertyId, uint deviceId, uint* value)
        {
            if (value == null)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704806234)));
                return false;
            }

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceId, objType, objInstance, out instance);

            if (pb != null)
            {
                if (propertyId == 85 || propertyId == 87)
                {
                    if (pb.Current.Value.HasValue)
                    {
                        if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = (uint)pb.Current.Value.Value;
                            return true;
                        }
                        else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (pb.Current.Value.HasValueGT0)
                            {
                                *value = 1;
                            }
                            else
                            {
                                *value = 0;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only property 77 is answered, with the port's name. The name is encoded with
        /// Encoding.Default and cut to the buffer size given in *maxLength, and the real count is
        /// written back. Example: a 12-byte name with *maxLength 8 copies 8 bytes and leaves 8. No
        /// terminator is added, and an empty name returns false.
        /// </summary>
        private unsafe bool GetDeviceString(uint objType, uint objInstance, uint propertyId, uint deviceId, IntPtr value, ushort* maxLength)
        {

            if (maxLength == null || value == IntPtr.Zero)
            {
                LogMfc.Debug(string.Format(cy.yq(-1704806161)));
                return false;
            }

            string text = string.Empty;

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceId, objType, objInstance, out instance);

            if (pb != null)
            {
                if (propertyId == 77)
                {
                    text = pb.Name;
                }
            }

            if (text.Length > 0)
            {
                byte[] data = System.Text.Encoding.Default.GetBytes(text);
                int count = Math.Min(data.Length, *maxLength);
                *maxLength = (ushort)count;
                Marshal.Copy(data, 0, value, count);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Must run before the new value is stored, because it compares against the old one. An
        /// unchanged value does nothing. Otherwise it makes sure a trace record exists for the key
        /// and calls SetSchema on it. If TryAdd loses a race, it uses the record the other caller
        /// added.
        /// </summary>
        private void TrackChange(ulong instance, PortBaseMfc pb, double value)
        {
            DoubleN pvn = pb.Current.Value;
            if (pvn.HasValue && pvn.Value == value)
            {
                return;
            }

            TraceSheetClass tsc;
            if (!_traceSheetList.TryGetValue(instance, out tsc))
            {
                tsc = new TraceSheetClass();
                if (!_traceSheetList.TryAdd(instance, tsc))
                {
                    _traceSheetList.TryGetValue(instance, out tsc);
                }
            }

            if (tsc != null)
            {
                tsc.SetSchema(instance, pb.Name);
            }
        }

        /// <summary>
        /// Handles writes of float values. For object types 0x02 and 0x05, the port must be
        /// IsExternChangeable or the write is refused. Only property 85 is written. Number ports
        /// store the widened value. Boolean ports store 100 when the value is above 0 and 0
        /// otherwise, so 0.5f becomes 100.
        /// </summary>
        private bool UpdateValue(uint objectType, uint objectInstance, uint propertyIdentifier, uint deviceInstance, byte priority, uint arrayIndex, float value)
        {
            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceInstance, objectType, objectInstance, out instance);

            if (pb != null)
            {
                // Not Revisable
                if (objectType == 0x05 || objectType == 0x02)
                {
                    if (pb.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }

                if (propertyIdentifier == 85)
                {
                    if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        TrackChange(instance, pb, value);

                        pb.Current.Value = (double)value;
                        return true;
                    }
                    else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        double real;
                        if (value > 0.0f)
                        {
                            real = 100.0;
                        }
                        else
                        {
                            real = 0.0;
                        }

                        TrackChange(instance, pb, real);

                        pb.Current.Value = real;
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Same rules as the float overload, applied to a double. real starts at 0 and becomes 100
        /// only for values above 0.
        /// </summary>
        private bool UpdateValue(uint objectType, uint objectInstance, uint propertyIdentifier, uint deviceInstance, byte priority, uint arrayIndex, double value)
        {
            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceInstance, objectType, objectInstance, out instance);

            if (pb != null)
            {
                // Not Revisable
                if (objectType == 0x05 || objectType == 0x02)
                {
                    if (pb.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }

                if (propertyIdentifier == 85)
                {
                    if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        TrackChange(instance, pb, value);

                        pb.Current.Value = (double)value;
                        return true;
                    }
                    else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        double real = 0;
                        if (value > 0.0)
                        {
                            real = 100.0;
                        }

                        TrackChange(instance, pb, real);

                        pb.Current.Value = real;
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Accepts writes only to Boolean ports, storing true as 100 and false as 0. Number ports
        /// return false.
        /// </summary>
        private bool UpdateValue(uint objectType, uint objectInstance, uint propertyIdentifier, uint deviceInstance, byte priority, uint arrayIndex, bool value)
        {

            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceInstance, objectType, objectInstance, out instance);

            if (pb != null)
            {
                // Not Revisable
                if (objectType == 0x05 || objectType == 0x02)
                {
                    if (pb.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }

                if (propertyIdentifier == 85)
                {
                    if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        double real;
                        if (value)
                        {
                            real = 100.0;
                        }
                        else
                        {
                            real = 0.0;
                        }

                        TrackChange(instance, pb, real);

                        pb.Current.Value = real;
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Same rules as the float overload. A Number port stores the integer as a double, so 7
        /// becomes 7.0, and for a Boolean port any nonzero value becomes 100.
        /// </summary>
        private unsafe bool UpdateValue(uint objectType, uint objectInstance, uint propertyIdentifier, uint deviceInstance, byte priority, uint* arrayIndex, uint value)
        {
            ulong instance;
            PortBaseMfc pb = GetPortBaseMfc(deviceInstance, objectType, objectInstance, out instance);

            if (pb != null)
            {
                // Not Revisable
                if (objectType == 0x05 || objectType == 0x02)
                {
                    if (pb.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }

                if (propertyIdentifier == 85)
                {
                    if (pb.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        TrackChange(instance, pb, value);

                        pb.Current.Value = value;
                        return true;
                    }
                    else if (pb.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        double real;
                        if (value > 0)
                        {
                            real = 100.0;
                        }
                        else
                        {
                            real = 0.0;
                        }

                        TrackChange(instance, pb, real);

                        pb.Current.Value = real;
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        private sealed partial class TraceSheetClass
        {
            /// <summary>
            /// Construction time in UTC ticks, which is the base for the other timestamps.
            /// </summary>
            private long _startTicks;
            private long _lastChangeTicks;
            private long _lastPollTicks;
            private long _lastReportTicks;
            /// <summary>
            /// Event counters. They start at zero and the constructor leaves them unchanged.
            /// </summary>
            private long _changeCount;
            private long _pollCount;
            private long _reportCount;
            private long _pollingTicks;

            /// <summary>
            /// Sets the last change, poll and report times equal to the start time, so every
            /// interval is first measured from construction.
            /// </summary>
            public TraceSheetClass()
            {
                SetStartTicks(DateTime.UtcNow.Ticks);
                SetLastChangeTicks(GetStartTicks());
                SetLastPollTicks(GetStartTicks());
                SetLastReportTicks(GetStartTicks());
            }
        }
    }
}
