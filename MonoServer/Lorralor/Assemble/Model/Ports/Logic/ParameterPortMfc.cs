/*
 * A logic port holding one settable value on Current, as a number or a boolean. Optional LimitMin
 * and LimitMax connectors reset Current's limits and clamp its value. The limit connectors are
 * created for schemas at version 28 or later, or when SetSerializeCompatiblity targets a format
 * that includes them. Serialization writes a version byte, then an external ID string for version
 * 2, then the base data, and DeSerialize reads them back in that order. Enable changes are
 * ignored.
 */
using System;

using Lorralor.Assemble.Model.Connect;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class ParameterPortMfc : LogicPortBaseMfc, ISerializeMfc, IExternalID
    {
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            LimitMin = 11,
            LimitMax = 12
        }

        public ParameterPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Parameter)
        {
            // Current can switch between number and boolean, and is flagged Send2Flash.
            Current = new PortConnector(this, (byte)Connectors.Current, true, true, PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean);
            Current.Send2Flash = true;
            Current.AlternateValueTypes = new PortConnectorValueTypes[2] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            // FreigabeIntern is taken out of ConnectorList here and put back in Dispose before
            // base disposal.
            ConnectorList.Remove(FreigabeIntern);
            ConnectorList.Add(Current);
            // With no FunctionBlock or Schema, or a schema version below 28, no limit connectors
            // are created here.
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 28)
            {
                CreateLimitPorts();
                ConnectorList.Add(m_LimitMin);
                ConnectorList.Add(m_LimitMax);
            }
        }
        /// <summary>
        /// Empty until set through IExternalID; only serialization version 2 stores it.
        /// </summary>
        private string m_serializedExtID = string.Empty;
        string IExternalID.ExternalID
        {
            get { return m_serializedExtID; }
            set { m_serializedExtID = value; }
        }
        PortConnector m_LimitMin;
        PortConnector m_LimitMax;
        /// <summary>
        /// Creates only the missing connectors, so repeated calls from SetSerializeCompatiblity
        /// keep the existing instances.
        /// </summary>
        void CreateLimitPorts()
        {
            if (m_LimitMin == null)
            {
                m_LimitMin = new PortConnector(this, (byte)Connectors.LimitMin, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, Int32.MinValue, Int32.MaxValue));
                m_LimitMin.CanChangeLimits = true;
            }
            if (m_LimitMax == null)
            {
                m_LimitMax = new PortConnector(this, (byte)Connectors.LimitMax, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, Int32.MinValue, Int32.MaxValue));
                m_LimitMax.CanChangeLimits = true;
            }
        }
        public override void Dispose()
        {
            ConnectorList.Add(FreigabeIntern);
            DisposeConnector(ref m_LimitMin);
            DisposeConnector(ref m_LimitMax);
            base.Dispose();
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                base.ConnectorValueChanged(connector);
                if (Trace)
                    MsgMfc.SendTraceMessage(this, "Parameter changed: " + connector.Value.ToString());

                // Only the limit connectors trigger relimiting. While they are null, neither
                // comparison matches a real connector.
                if (connector == m_LimitMin || connector == m_LimitMax)
                    LimitChanged(connector);
            }
            catch (Exception ee)
            {
                MsgMfc.SendCVCException(connector, ee);
            }
        }
        /// <summary>
        /// Example: Current 50, LimitMin 10, LimitMax 40. Current's limits become 10–40, the value
        /// is clamped to 40 and limitChanged is set, so LastModifiedTicks is not stamped. If
        /// Current were 30, nothing is clamped and the timestamp is stamped instead.
        /// </summary>
        void LimitChanged(object sender)
        {
            // Eingabewerte prüfen
            if (Current.ValueType == PortConnectorValueTypes.Boolean)
            {
                // A boolean Current ignores the limit connectors and is fixed to 0–100.
                Current.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                return;
            }

            // An empty limit connector keeps Current's existing bound on that side.
            double min = Current.Min;
            double max = Current.Max;

            if (m_LimitMax.Value.HasValue)
                max = m_LimitMax.Value.Value;
            if (m_LimitMin.Value.HasValue)
                min = m_LimitMin.Value.Value;

            Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, min, max, Current.DecimalPlaces, true);

            bool limitChanged = false;
            if (Current.Value.HasValue)
            {
                if (m_LimitMax.Value.HasValue)
                    if (Current.Value.Value > m_LimitMax.Value.Value)
                    {
                        Current.Value = m_LimitMax.Value;
                        limitChanged = true;
                    }

                if (m_LimitMin.Value.HasValue)
                    if (Current.Value.Value < m_LimitMin.Value.Value)
                    {
                        Current.Value = m_LimitMin.Value;
                        limitChanged = true;
                    }
            }
            if (!limitChanged)
                Current.LastModifiedTicks = DateTime.UtcNow.Ticks;      //set modifydate if only limits changed
        }
        /// <summary>
        /// Enable changes have no effect on this port.
        /// </summary>
        public override void OnFreigabeChanged()
        { }
        /// <summary>
        /// Starts at 2; SetSerializeCompatiblity lowers it to 1 for older targets.
        /// </summary>
        byte serializeVersion = 2;
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            switch (version)//serialize limits or not
            {
                // Targets up to V521 get format 1 without limit connectors; V530–V540 keep the
                // limit connectors but still use format 1; V541 and any unlisted version use
                // format 2.
                case SerializeVersion.V312:
                case SerializeVersion.V32x:
                case SerializeVersion.V33x:
                case SerializeVersion.V400:
                case SerializeVersion.V410:
                case SerializeVersion.V420:
                case SerializeVersion.V500:
                case SerializeVersion.V501:
                case SerializeVersion.V502:
                case SerializeVersion.V510:
                case SerializeVersion.V511:
                case SerializeVersion.V520:
                case SerializeVersion.V521:
                    serializeVersion = 1;
                    RemoveNewFeatureConnector(ref m_LimitMin);
                    RemoveNewFeatureConnector(ref m_LimitMax);
                    break;
                case SerializeVersion.V530:
                case SerializeVersion.V531:
                case SerializeVersion.V533:
                case SerializeVersion.V534:
                case SerializeVersion.V540:
                    serializeVersion = 1;
                    CreateLimitPorts();
                    // The lookup by connector ID keeps the constructor or an earlier call from
                    // adding the same connector twice.
                    if (ConnectorList.FindConnectorByConID((byte)Connectors.LimitMin) == null)
                        ConnectorList.Add(m_LimitMin);
                    if (ConnectorList.FindConnectorByConID((byte)Connectors.LimitMax) == null)
                        ConnectorList.Add(m_LimitMax);
                    break;
                case SerializeVersion.V541:
                default:
                    serializeVersion = 2;
                    CreateLimitPorts();
                    if (ConnectorList.FindConnectorByConID((byte)Connectors.LimitMin) == null)
                        ConnectorList.Add(m_LimitMin);
                    if (ConnectorList.FindConnectorByConID((byte)Connectors.LimitMax) == null)
                        ConnectorList.Add(m_LimitMax);
                    break;
            }
        }
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(serializeVersion);
            // The external ID is written only for version 2, matching case 2 in DeSerialize.
            if (serializeVersion > 1)
                stream.Write(serializer.SerializeString(m_serializedExtID));
            base.Serialize(serializer, stream);
        }
        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Version 1 carries no external ID, so m_serializedExtID keeps its current value; any
            // other byte throws.
            byte ver = (byte)stream.ReadByte();
            switch (ver)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                case 2:
                    m_serializedExtID = serializer.DeSerializeString(stream);
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new System.NotSupportedException("ParameterPort serialization version " + ver.ToString());
            }
        }
    }
}
