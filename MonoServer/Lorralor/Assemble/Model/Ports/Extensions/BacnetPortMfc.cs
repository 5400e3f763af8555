using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Objects of a BACnet device as one port: config item i is connector 32 + i, an input pin
    /// for objects written to the device (outputs and values), an output pin for those only read.
    /// Current is the first object and goes with the interface's polling; the others are read
    /// every GetValueInterval and written when their value changes.
    /// </summary>
    public class BacnetPortMfc : BasicPortBaseMfc, ISerializeMfc, ITimedGetValue
    {
        /// <summary>
        /// Connectors from 32 upward belong to config items, so fixed connectors must stay below
        /// 32.
        /// </summary>
        public const byte FirstConID = 32;
        private const byte CURRENTVERSION = 1;
        private BacnetPortConfig _config = new BacnetPortConfig();

        public BacnetPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Bacnet)
        {
        }

        public BacnetPortConfig Config
        {
            get { return _config; }
            set
            {
                _config = value;
                // Setting Config rebuilds the connectors; assigning _config directly would leave
                // them out of step.
                CreateConnectors();
            }
        }

        private void CreateConnectors()
        {
            // Removes connectors from 32 upward until the first missing number; those built below
            // are always consecutive.
            for (PortConnector old = FindConnector(FirstConID); old != null; old = FindConnector((byte)(old.ConID + 1)))
            {
                ConnectorList.Remove(old);
                old.Dispose();
            }
            // Reset so the first new connector becomes Current; an empty config leaves Current
            // null.
            Current = null;
            for (int i = 0; i < _config.Items.Length; i++)
            {
                BacnetPortConfigItem item = _config.Items[i];
                PortConnector connector = new PortConnector(this, (byte)(FirstConID + i), item.IsOutput, !item.IsOutput,
                    item.IsBoolean ? PortConnectorValueTypes.Boolean : PortConnectorValueTypes.Number);
                if (!item.IsBoolean)
                {
                    // Boolean items keep the default limits; only numbers take the item's range
                    // and decimal places.
                    connector.SetValueTypeOrLimits(PortConnectorValueTypes.Number, item.Min, item.Max, item.DecimalPlaces, false);
                }
                ConnectorList.Add(connector);
                Current = Current ?? connector;
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            base.ConnectorValueChanged(connector);
            // Current is skipped because it goes with the interface's polling; only inputs are
            // written, and only while the schema runs.
            if (connector != Current && connector.ConID >= FirstConID && connector.IsInput && FreigabeEuI && Modul != null && Modul.ComPort != null && FunctionBlock.Schema.IsRunning)
            {
                Modul.ComPort.SetPortValue(this, connector);
            }
        }

        public override bool TimedGetValue()
        {
            if (!FreigabeEuI || Modul == null || Modul.ComPort == null)
            {
                return false;
            }
            // Starts at 1 to skip Current; every item has a connector because CreateConnectors
            // built them from the same config.
            for (int i = 1; i < _config.Items.Length; i++)
            {
                PortConnector connector = FindConnector((byte)(FirstConID + i));
                if (connector.IsOutput)
                {
                    Modul.ComPort.GetPortValue(this, connector);
                }
            }
            return true;
        }

        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(CURRENTVERSION);
            serializer.Serialize(stream, _config);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("BacnetPortMfc - Version: " + version);
            }
            BacnetPortConfig config = new BacnetPortConfig();
            serializer.DeSerialize(stream, config);
            // The connectors are rebuilt from the read config before the base data is read.
            Config = config;
            base.DeSerialize(serializer, stream);
        }
    }
}
