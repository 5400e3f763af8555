using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// The network variables of one Codesys telegram (COB-ID = module address) as one port:
    /// config item i is MultiInputs[i], connector 32 + i, an input pin for variables sent to
    /// Codesys, an output pin for those received. Current (read only) goes with the interface's
    /// polling, which receives the telegram; a changed input sends it.
    /// </summary>
    public class CodesysPortMfc : BasicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// Connector IDs from 32 on belong to config items; ID 1 is Current, so item i never
        /// collides with it.
        /// </summary>
        public const byte FirstConID = 32;
        private const byte CURRENTVERSION = 1;
        private CodesysPortConfig _config = new CodesysPortConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        public CodesysPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Codesys)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
            ConnectorList.Add(Current);
        }

        public CodesysPortConfig Config
        {
            get { return _config; }
            set
            {
                _config = value;
                // The connectors of the previous config are removed and disposed first, so none of
                // their IDs stay in ConnectorList next to the new ones.
                foreach (PortConnector old in MultiInputs)
                {
                    ConnectorList.Remove(old);
                    old.Dispose();
                }
                // An empty Items array leaves the port with Current only.
                MultiInputs = new PortConnector[_config.Items.Length];
                for (int i = 0; i < MultiInputs.Length; i++)
                {
                    CodesysPortConfigItem item = _config.Items[i];
                    MultiInputs[i] = new PortConnector(this, (byte)(FirstConID + i), item.IsInput, item.IsOutput,
                        item.IsBoolean ? PortConnectorValueTypes.Boolean : PortConnectorValueTypes.Number);
                    if (!item.IsBoolean)
                    {
                        // Number items take the item's Min..Max and 2 decimal places.
                        MultiInputs[i].SetValueTypeOrLimits(PortConnectorValueTypes.Number, item.Min, item.Max, 2, false);
                    }
                    ConnectorList.Add(MultiInputs[i]);
                }
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            base.ConnectorValueChanged(connector);
            // Only an input item connector sends, and only with FreigabeEuI set, a module and
            // ComPort present and the schema running; Current and output items never send.
            if (connector.ConID >= FirstConID && connector.IsInput && FreigabeEuI && Modul != null && Modul.ComPort != null && FunctionBlock.Schema.IsRunning)
            {
                Modul.ComPort.SetPortValue(this);
            }
        }

        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(CURRENTVERSION);
            serializer.Serialize(stream, _config);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte gives -1, which the cast turns into 255, so a truncated
            // stream also throws here.
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("CodesysPortMfc - Version: " + version);
            }
            CodesysPortConfig config = new CodesysPortConfig();
            serializer.DeSerialize(stream, config);
            // Assigning Config builds the item connectors before base.DeSerialize reads the
            // connector values.
            Config = config;
            base.DeSerialize(serializer, stream);
        }
    }
}
