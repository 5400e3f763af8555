/*
 * Maps a list of file-backed pins onto port connectors and keeps them in step with a
 * FileConnectionDriver. A FilePortConfig holds one FilePinHandle per pin, and it can be loaded
 * from bytes, set directly or deserialized. InitFilePortConfig resets ConnectorCount, and the
 * count-change handler then rebuilds MultiInputs so that entry i matches config item i and carries
 * ConID 32 + i. Pins are allocated with the driver on port initialization and when FreigabeEuI
 * turns true. They are released when it turns false, when the schema stops and on Dispose. Changed
 * input connectors are written to the driver, and GetPortValue reads output connectors back to
 * drive the boolean Current connector.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Serializable list of pin handles; Array hands Items to the ISerializableList contract, and
    /// the position of a handle in Items is the pin index FilePortMfc uses everywhere.
    /// </summary>
    public class FilePortConfig : ISerializableList
    {
        /// <summary>
        /// Starts as an empty array rather than null, so loops over Items see zero pins before any
        /// config is created.
        /// </summary>
        public FilePinHandle[] Items = new FilePinHandle[0];

        public void Create(int iCount)
        {
            // Replaces the whole array, dropping handles from any earlier Create; every slot gets
            // a fresh FilePinHandle, so no entry is null.
            Items = new FilePinHandle[iCount];
            for (var i = 0; i < Items.Length; i++) { Items[i] = new FilePinHandle();}
        }

        public Array Array
        {
            get { return Items; }
        }

    }

    public class FilePortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable, ITimedGetValue
    {
       
        private FilePortConfig _pconfig;
        /// <summary>
        /// One driver per port, created with the port and used for every allocate, release, read
        /// and write; its Trace flag follows the port's.
        /// </summary>
        private FileConnectionDriver _driver = new FileConnectionDriver();
        /// <summary>
        /// Rebuilt through ManageMultiPortConnector whenever ConnectorCount changes; entry i is
        /// paired with _pconfig.Items[i].
        /// </summary>
        public PortConnector[] MultiInputs = new PortConnector[0];
        /// <summary>
        /// Format version written first by Serialize; DeSerialize rejects any other value.
        /// </summary>
        private byte CURRENTVERSION = 1;

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            /// <summary>
            /// Base ConID for pin connectors. Pin i gets ConID 32 + i, so pin 3 is ConID 35, and
            /// ConnectorValueChanged subtracts 32 to find the pin again.
            /// </summary>
            MultiInputs = 32, 
        }
         
        public FilePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.File)
        {
            Init();
        }

        public FilePortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            Init();
        }

        public override bool Trace
        {
            get { return base.Trace; }
            set
            {
                // Both the port and its driver are switched, so driver-level trace output follows
                // the port setting.
                base.Trace = value;
                _driver.Trace = value;

            }
        }

        public FilePortConfig Config
        {
            get { return _pconfig; }
        }

        private void Init()
        {
            CanChangeConfig = false;

            // Current is the single boolean result connector and stays at Min until GetPortValue
            // computes a value. It is added before any pin connectors exist.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, 
                PortConnectorValueTypes.Boolean);
            Current.CanChangeLimits = false; // because we have boolean only
            Current.Value = Current.Min;
            Current.CanSend2Flash = false;

            ConnectorList.Add(Current);

            // The handler is subscribed before the count is set, so every later count change
            // rebuilds the pin connectors. No config exists yet, so the count starts at zero.
            ConnectorCountChanged += OnConnectorCountChanged;
            ConnectorCount = 0;
        }

        /// <summary>
        /// Allocation runs inside the port monitor, so it cannot interleave with reads, writes or
        /// enable changes that take the same monitor.
        /// </summary>
        public override void OnInitializePort()
        {
            base.OnInitializePort();
            PortMonitorEnter();
            try
            {
                AllocateRessources();
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Does nothing until a config is present; otherwise asks the driver to allocate every
        /// configured pin in order.
        /// </summary>
        private void AllocateRessources()
        {
            // allocate 
            if (_pconfig == null) return;
            for (int i = 0; i < _pconfig.Items.Length; i++)
            {
                _driver.AllocatePin(_pconfig.Items[i]);
            }
        }

        public override void SchemaStopping()
        {
            ReleaseRessources();
        }

        /// <summary>
        /// Counterpart of AllocateRessources: it releases every configured pin and does nothing
        /// without a config.
        /// </summary>
        private void ReleaseRessources()
        {
            // release
            if (_pconfig == null) return;
            for (int i = 0; i < _pconfig.Items.Length; i++)
            {
                _driver.ReleasePin(_pconfig.Items[i]);
            }
        }

        public override void Dispose()
        {
            // The count handler is detached first, so disposing connectors cannot trigger a
            // rebuild. Pins are released last, after the base port is disposed.
            ConnectorCountChanged -= OnConnectorCountChanged;
            DisposeConnectors(MultiInputs);
            base.Dispose();
            ReleaseRessources();
        }

        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();
            try
            {
                base.OnFreigabeChanged();
                // The enable state decides whether the pins are held: true allocates them and
                // false releases them, both under the monitor.
                if (FreigabeEuI) AllocateRessources(); else ReleaseRessources();
            }
            finally
            {
                PortMonitorExit();
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                // A disabled port, or one without a config, ignores the change entirely, including
                // the base handling.
                if (!FreigabeEuI || _pconfig == null) return;
                base.ConnectorValueChanged(connector);
                if (connector.IsInput)
                {
                    // Only pin connectors (ConID 32 and up) are written to the driver; Current and
                    // other lower IDs get the base handling only.
                    if (connector.ConID >= (byte)Connectors.MultiInputs)
                    {
                        var index = connector.ConID - (byte)Connectors.MultiInputs;
                        PortMonitorEnter();
                        try
                        {
                            // A failing write for one pin is reported for that connector and
                            // traced with the pin name; it does not reach the outer handler.
                            try
                            {
                                _driver.SetPortConnectorValue(connector, _pconfig.Items[index]);
                            }
                            catch (Exception e)
                            {
                                MsgMfc.SendCVCException(connector, e);
                                MsgMfc.SendTraceMessage(this, Text._144 + _pconfig.Items[index].Name + Text._145 + e.Message);
                            }
                        }
                        finally
                        {
                            PortMonitorExit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-pin write, such as in the base handling, and
                // reports them against the connector instead of throwing.
                MsgMfc.SendCVCException(connector, e);
            }
        }

        public override bool GetPortValue()
        {
            PortMonitorEnter();
            try
            {
                // Returns false without touching Current when the port is disabled or has no
                // config.
                if (!FreigabeEuI || _pconfig == null) return false;
                // b starts true and each readable pin overwrites it, so Current reflects the last
                // output connector read. Reading true and then false gives Min, and with no output
                // connectors Current is set to Max.
                bool b = true;

                for (var i = 0; i < MultiInputs.Length; i++)
                {
                    var input = MultiInputs[i];
                    if (input.IsOutput)
                    {
                        try
                        {
                            b = _driver.GetPortConnectorValue(input, _pconfig.Items[i]);
                            if (Trace) MsgMfc.SendTraceMessage(this, Text._144 + _pconfig.Items[i].Name + (b ? Text._160 : Text._161));
                        }
                        catch (Exception e)
                        {
                            // A failed read counts as false for that pin and is reported, and the
                            // loop goes on to the next pin.
                            b = false;
                            MsgMfc.SendCRException(this,e);
                            MsgMfc.SendTraceMessage(this, Text._144 + _pconfig.Items[i].Name + Text._164 + e.Message);
                        }
                    }
                }
                // The result is published only through Current; the method returns false on every
                // path.
                Current.Value = b ? Current.Max : Current.Min;
                return false;
            }
            catch (Exception e)
            {
                // Any failure outside the per-pin reads forces Current to Min and reports the
                // exception.
                if (Trace) MsgMfc.SendTraceMessage(this, Text._148 + e.Message);
                Current.Value = Current.Min;
                MsgMfc.SendCRException(this, e);
                return false;
            }
            finally
            {
                PortMonitorExit();
            }
        }

        private void OnConnectorCountChanged(object sender)
        {
            // Recreates MultiInputs for the new count, building each entry with
            // CreateMultiPortConnector.
            ManageMultiPortConnector(ref MultiInputs, CreateMultiPortConnector);
        }

        private PortConnector  CreateMultiPortConnector(int index)
        {
            // Needs _pconfig to hold at least index + 1 items. The pin's Direction picks the
            // connector flags: Output sets the third argument, Input the fourth, and InputOutput
            // and IOSync set both.
            FilePinHandle fp = _pconfig.Items[index];

            // Values including all value types for a regular port connector
            PortConnector newConnector = new PortConnector(
                this, (byte)((byte)Connectors.MultiInputs + index), 
                ((fp.Direction == PinDirection.Output) || (fp.Direction == PinDirection.InputOutput) || (fp.Direction == PinDirection.IOSync)),
                (fp.Direction == PinDirection.Input) || (fp.Direction == PinDirection.InputOutput) || (fp.Direction == PinDirection.IOSync),
                PortConnectorValueTypes.Number);

            newConnector.CanChangeLimits = false;

                // MultiConfig fixes the value type. GPIO and Boolean become Boolean with 0..100,
                // and String becomes String with 0..200. Anything else becomes Number with the
                // pin's own Min, Max and DecimalPlaces, and AlternateValueTypes holds only that
                // one type.
                if (fp.MultiConfig == MultiPinConfig.GPIO || fp.MultiConfig == MultiPinConfig.Boolean)
                {
                    // overrides default values
                    newConnector.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                    newConnector.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
                }
                else if (fp.MultiConfig == MultiPinConfig.String)
                {
                    // overrides default values
                    newConnector.SetValueTypeOrLimits(PortConnectorValueTypes.String, 0, 200, 0, true);
                    newConnector.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.String };
                }
                else
                {
                    // overrides default values
                    newConnector.SetValueTypeOrLimits(PortConnectorValueTypes.Number, fp.Min, fp.Max, fp.DecimalPlaces, true);
                    newConnector.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number};
                }

            return newConnector; 
        }

        /// <summary>
        /// Keeps a reference to the given config object and rebuilds the connectors from it.
        /// </summary>
        public void LoadFilePortConfig(FilePortConfig config)
        {
            _pconfig = config;
            InitFilePortConfig();
        }

        public override void LoadConfig(byte[] pConfig)
        {
            FilePortConfig config = new FilePortConfig();
            // The stream is disposed even if deserialization throws; in that case _pconfig is left
            // unchanged and no rebuild happens.
            MemoryStream ms = new MemoryStream(pConfig);
            try
            {
                FunctionBlock.Serializer.DeSerialize(ms, config);
            }
            finally
            {
                ms.Dispose();
            }
            _pconfig = config;
            InitFilePortConfig();
        }

        private void InitFilePortConfig()
        {
            // Notifys the MFC to destry all open inputs, outpus
            ConnectorCount = 0;
            // Setting zero first forces a change event even when the new length equals the old
            // count. With a non-empty config, the second assignment therefore always rebuilds
            // connectors from the new items.
            ConnectorCount = (ushort)_pconfig.Items.Length;
        }

        /// <summary>
        /// Re-applies type and limits to the existing connectors without recreating them, pairing
        /// MultiInputs[i] with Items[i]. GPIO and Boolean pins get Boolean, and every other config
        /// gets Number limits from the pin.
        /// </summary>
        public void UpdateConnectors()
        {
            for (var i = 0; i < MultiInputs.Length; i++)
            {
                PortConnector pc = MultiInputs[i];
                FilePinHandle fp = _pconfig.Items[i];

                if (fp.MultiConfig == MultiPinConfig.GPIO || fp.MultiConfig == MultiPinConfig.Boolean)
                {
                    // overrides default values
                    pc.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                    pc.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
                }
                else
                {
                    // overrides default values
                    pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, fp.Min, fp.Max, fp.DecimalPlaces, true);
                    pc.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
                }
            }

        }

        public override ushort ConnectorCount
        {
            get { return base.ConnectorCount; }
            set
            {
                // Compares against the backing field and signals only on a real change, so
                // assigning the same count twice raises nothing.
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }

        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Layout is the version byte, then the config, then the base port data; DeSerialize
            // reads them in the same order.
            stream.WriteByte(CURRENTVERSION);
            serializer.Serialize(stream, _pconfig);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which casts to 255 and is rejected like any
            // unknown version.
            byte version = (byte)stream.ReadByte();
            if (version == CURRENTVERSION)
            {
                // Only the config is replaced here; this method does not call InitFilePortConfig,
                // so it does not rebuild connectors.
                _pconfig = new FilePortConfig();
                serializer.DeSerialize(stream, _pconfig);
                base.DeSerialize(serializer, stream);  // deserialize also base class
            }
            else
            {
                throw new NotSupportedException(Text._320 + version);
            }
        }
    }
}
