using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Modbus values of a device; the port's module address is the slave address. Each item of
    /// ModbusConfig has a connector with ConID 32 + item index. Current (ConID 1) is the port's
    /// own: behind an AXL serial module it is 100 while the device answers, else 0.
    /// An item with a read function is read from the device into its connector, an item with only
    /// a write function writes the value the logic gives it. Items from one with MultiReadBegin
    /// to one with MultiReadEnd form a group that the first of them reads in one request.
    /// </summary>
    public class ModbusPortMfc : BasicPortBaseMfc, IModbusPortConfig, ISerializeMfc
    {
        public const byte FirstConID = 32;
        private const byte CURRENTVERSION = 1;
        private ModbusPortConfig _config = new ModbusPortConfig();
        private PortConnector[] _readConnectors = new PortConnector[0];

        public ModbusPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Modbus)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
        }

        public ModbusPortConfig ModbusConfig
        {
            get { return _config; }
        }

        /// <summary>
        /// The connectors the interface's polling reads: each item with a read function outside a
        /// group and the first item of each group.
        /// </summary>
        public PortConnector[] ReadConnectors
        {
            get { return _readConnectors; }
        }

        /// <summary>
        /// Takes the items and builds their connectors anew.
        /// </summary>
        public void LoadModbusConfig(ModbusPortConfig config)
        {
            _config = config;
            foreach (PortConnectorEntry entry in ConnectorList.Values.Take(ConnectorList.Count).ToArray())
            {
                if (entry.Connector.ConID >= FirstConID)
                {
                    PortConnector old = entry.Connector;
                    DisposeConnector(ref old);
                }
            }
            ModbusPortConfigItem group = null;
            List<PortConnector> reads = new List<PortConnector>();
            for (int i = 0; i < _config.Items.Length; i++)
            {
                ModbusPortConfigItem item = _config.Items[i];
                ModbusPortConnector connector = new ModbusPortConnector(this, (byte)(FirstConID + i), item);
                ConnectorList.Add(connector);
                item.AssignedConnector = connector;
                item.MultiConfigs.Clear();
                if (item.MultiReadBegin)
                {
                    group = item;
                }
                if (group != null)
                {
                    group.MultiConfigs.Add(item);
                }
                if (item.FunctionRead != ReadFunctions.None && (group == null || group == item))
                {
                    reads.Add(connector);
                }
                if (item.MultiReadEnd)
                {
                    group = null;
                }
            }
            _readConnectors = reads.ToArray();
        }

        /// <summary>
        /// An item connector that the logic sets is written to the device.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            base.ConnectorValueChanged(connector);
            if (connector is ModbusPortConnector && connector != Current && connector.IsInput && FreigabeEuI && Modul != null && Modul.ComPort != null
                && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
            {
                Modul.ComPort.SetPortValue(this, connector);
            }
        }

        /// <summary>
        /// A failed reconnect of the interface is reported and leaves the read values empty.
        /// </summary>
        public void ProcessReconnectResult(ResultInfo result)
        {
            if (result.CanContinue || result.MessageID == SystemMessageId.ConnectSkipped)
            {
                return;
            }
            MsgMfc.SendResult(this, result);
            foreach (ModbusPortConfigItem item in _config.Items)
            {
                if (item.FunctionRead != ReadFunctions.None && item.AssignedConnector != null)
                {
                    item.AssignedConnector.SetValueFromPin(NullReasons.CommunicationFault, ReadBeforeWrite, true);
                }
            }
        }

        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The items come first, so that DeSerialize has built their connectors before the
            // base reads the connector values.
            stream.WriteByte(CURRENTVERSION);
            serializer.Serialize(stream, _config);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("ModbusPortMfc - Version: " + version.ToString());
            }
            ModbusPortConfig config = new ModbusPortConfig();
            serializer.DeSerialize(stream, config);
            LoadModbusConfig(config);
            base.DeSerialize(serializer, stream);
        }

        /// <summary>
        /// The connector of one item, limited to the item's range.
        /// </summary>
        public class ModbusPortConnector : PortConnector
        {
            public ModbusPortConnector(ModbusPortMfc port, byte conID, ModbusPortConfigItem config)
                : base(port, conID, config.FunctionRead == ReadFunctions.None && config.FunctionWrite != WriteFunctions.None, config.FunctionRead != ReadFunctions.None, PortConnectorValueTypes.Number)
            {
                Config = config;
                SetValueTypeOrLimits(PortConnectorValueTypes.Number, config.Min, config.Max, config.DecimalPlaces, false);
            }

            public ModbusPortConfigItem Config { get; }

            /// <summary>
            /// A read that failed is reported with the port.
            /// </summary>
            public void ProcessGetValueResult(ModbusPortMfc port, ResultInfo result)
            {
                if (!result.CanContinue)
                {
                    MsgMfc.SendResult(port, result);
                }
            }

            /// <summary>
            /// A write that failed is reported with the port; the command processor retries it.
            /// </summary>
            public void ProcessSetValueResult(ModbusPortMfc port, ResultInfo result)
            {
                if (!result.CanContinue)
                {
                    MsgMfc.SendResult(port, result);
                }
            }
        }
    }
}
