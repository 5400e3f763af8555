using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Port of an M-Bus meter at MAddress: MultiInputs[i] (ConID 32 + i) receives the value of
    /// Config.Items[i]; Current is 100 while the meter answers, else 0.
    /// </summary>
    public class MBusPortMfc : BasicPortBaseMfc, ISerializeMfc
    {
        public const byte FirstConID = 32;
        private const byte CURRENTVERSION = 1;
        public MBusPortConfig Config = new MBusPortConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        public MBusPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.MBus)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
        }

        /// <summary>
        /// Takes the items and builds their connectors anew.
        /// </summary>
        public void LoadConfig(MBusPortConfig config)
        {
            Config = config;
            DisposeConnectors(MultiInputs);
            MultiInputs = new PortConnector[config.Items.Length];
            for (int i = 0; i < MultiInputs.Length; i++)
            {
                MultiInputs[i] = new PortConnector(this, (byte)(FirstConID + i), false, true, PortConnectorValueTypes.Number);
                ConnectorList.Add(MultiInputs[i]);
            }
        }

        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The items come first, so that DeSerialize has built their connectors before the
            // base reads the connector values.
            stream.WriteByte(CURRENTVERSION);
            serializer.Serialize(stream, Config);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("MBusPortMfc - Version: " + version.ToString());
            }
            MBusPortConfig config = new MBusPortConfig();
            serializer.DeSerialize(stream, config);
            LoadConfig(config);
            base.DeSerialize(serializer, stream);
        }
    }
}
