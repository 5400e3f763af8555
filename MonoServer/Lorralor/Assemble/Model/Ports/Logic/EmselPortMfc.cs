/*
 * Selects one of several inputs by priority: input i has a Boolean select connector, and Current
 * follows the input with the lowest index whose select is true. When no select is true, Current
 * gets a NoValue null reason. The connector count handler rebuilds both arrays through the
 * factories and rescans. Value changes are routed by connector ID, either forwarding the selected
 * input or re-evaluating the selection. Enabling rescans from index 0, and disabling sets Current
 * to a NotAllowed null reason.
 */
using System;
using System.IO;
using cy = Lorralor.Diagnostics.StackTracMfc;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class EmselPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        public enum Connectors : byte
        {
            Current = 1,
            MultiSelect = 32,
            MultiInputs = 48
        }
        /// <summary>
        /// int.MaxValue means no input is selected, so any select turning true has a lower index
        /// and takes over.
        /// </summary>
        int selectedConId = int.MaxValue;
        int selectedIndex = int.MaxValue;
        /// <summary>
        /// Arrays indexed by input position; SelectFirstActive indexes selectConnectors by
        /// inputConnectors' length, so both must hold the same count.
        /// </summary>
        PortConnector[] selectConnectors = new PortConnector[0];
        PortConnector[] inputConnectors = new PortConnector[0];

        public EmselPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress): base(fb,iFBAddress, PortTypes.Emsel)
        {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            // String values are allowed only for schema versions above 10.
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[]
                {
                    PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                };
            }
            else
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[]
                {
                    PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
                };
            }
            Current.SinkConnectionListRequired = true;
            Current.IsImportantForLogic = true;
            ConnectorList.Add(Current);
            // The handler is attached before ConnectorCount is set, so the initial count of 2
            // already builds the connector arrays.
            ConnectorCountChanged += EmselPortMfc_ConnectorCountChanged;
            ConnectorCount = 2;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= EmselPortMfc_ConnectorCountChanged;
            DisposeConnectors(inputConnectors);
            DisposeConnectors(selectConnectors);
            base.Dispose();
        }
        private void EmselPortMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref inputConnectors, ref selectConnectors,
                EmselPortMfc_CreateMultiInput, EmselPortMfc_CreateMultiSelect);
            SelectFirstActive(0);
        }

        private PortConnector EmselPortMfc_CreateMultiSelect(int index)
        {
            // Select IDs are 32 + index, and they stay below the input range starting at 48 only
            // for up to 16 pairs.
            return new PortConnector(this, (byte)((byte)Connectors.MultiSelect + index), false, false, PortConnectorValueTypes.Boolean) { IsImportantForLogic = true };
        }

        private PortConnector EmselPortMfc_CreateMultiInput(int index)
        {
            // Input IDs are 48 + index, e.g. index 2 is ConID 50; ConnectorValueChanged tells the
            // kinds apart by these ranges.
            PortConnector result = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + index), true, false, PortConnectorValueTypes.Number);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                result.AlternateValueTypes = new PortConnectorValueTypes[]
                    {
                        PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                    };
            }
            else
            {
                result.AlternateValueTypes = new PortConnectorValueTypes[]
                    {
                        PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
                    };
            }
            return result;
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            PortMonitorEnter();
            try
            {
                base.ConnectorValueChanged(connector);
                if (!FreigabeEuI) return;

                // IDs of 48 and up are inputs, forwarded to Current only when selected; 32 to 47
                // are selects; Current's ID 1 matches neither branch.
                if (connector.ConID >= (byte)Connectors.MultiInputs)
                {
                    if (connector.ConID == selectedConId)
                    {
                        Current.Value = connector.Value;
                    }
                }
                else if (connector.ConID >= (byte)Connectors.MultiSelect)
                {
                    OnSelectChanged(connector);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                PortMonitorExit();
            }
        }
        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();
            try
            {
                if (FreigabeEuI)
                {
                    SelectFirstActive(0);
                }
                else
                {
                    Current.Value = (DoubleN)NullReasons.NotAllowed;
                }
            }
            finally
            {
                PortMonitorExit();
            }
        }
        private void OnSelectChanged(PortConnector pc)
        {
            int index = pc.ConID - (byte)Connectors.MultiSelect;
            // A select turning true wins only if its index is below the selection, and the
            // selected one turning false hands over to the first active select after it. E.g. with
            // 2 selected, select 0 on takes over, select 3 on changes nothing, and select 2 off
            // scans from 3.
            bool value = pc.Value.HasValueGT0;
            if (value && index < selectedIndex)
            {
                Select(index);
            }
            else if (!value && index == selectedIndex)
            {
                index++;
                SelectFirstActive(index);
            }
        }
        private void SelectFirstActive(int startIndex)
        {
            // Picks the first index from startIndex whose select is above 0, skipping null
            // connectors or values; if none is found, the selection is cleared.
            for (; startIndex < inputConnectors.Length; startIndex++)
            {
                PortConnector pc = selectConnectors[startIndex];
                if (pc != null && pc.Value != null)
                {
                    if (pc.Value.HasValueGT0)
                    {
                        Select(startIndex);
                        return;
                    }
                }
            }
            selectedConId = int.MaxValue;
            selectedIndex = int.MaxValue;
            Current.Value = (DoubleN)NullReasons.NoValue;
        }
        private void Select(int index)
        {
            // The ConID is stored as well so ConnectorValueChanged can match a changed input
            // directly.
            selectedIndex = index;
            selectedConId = inputConnectors[selectedIndex].ConID;
            Current.Value = inputConnectors[selectedIndex].Value;
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, cy.yq(-1704806836) + Current.Value.ToString()
                    + cy.yq(-1704932967) + (selectedIndex + 1).ToString()
                    + cy.yq(-1704933027) + inputConnectors.Length.ToString() + cy.yq(-1704819282));
            }
        }
        #region ISerializeMfc Members

        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            // V320 and older have no String values: String is removed from the allowed types and
            // String connectors switch to Number. Later versions allow String again.
            if (version <= SerializeVersion.V320)
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[]
                {
                    PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
                };
                if (Current.ValueType == PortConnectorValueTypes.String)
                {
                    Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                }
                for (int i = 0; i < inputConnectors.Length; i++)
                {
                    if (inputConnectors[i] != null)
                    {
                        inputConnectors[i].AlternateValueTypes = new PortConnectorValueTypes[]
                        {
                            PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
                        };
                        if (inputConnectors[i].ValueType == PortConnectorValueTypes.String)
                        {
                            inputConnectors[i].SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                        }
                    }
                }
            }
            else
            {
                if (version == SerializeVersion.V400)
                {
                    Current.AlternateValueTypes = new PortConnectorValueTypes[]
                    {
                        PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                    };
                    for (int i = 0; i < inputConnectors.Length; i++)
                    {
                        if (inputConnectors[i] != null)
                        {
                            inputConnectors[i].AlternateValueTypes = new PortConnectorValueTypes[]
                            {
                                PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                            };
                        }
                    }
                }
                else
                {
                    Current.AlternateValueTypes = new PortConnectorValueTypes[]
                    {
                        PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                    };
                    for (int i = 0; i < inputConnectors.Length; i++)
                    {
                        if (inputConnectors[i] != null)
                        {
                            inputConnectors[i].AlternateValueTypes = new PortConnectorValueTypes[]
                            {
                                PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String
                            };
                        }
                    }
                }
            }
        }
        byte serializeVersion = 1;
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Format byte 1 precedes the base data; DeSerialize rejects any other value, including
            // 255 from a ReadByte at end of stream.
            stream.WriteByte(serializeVersion);
            base.Serialize(serializer, stream);
        }
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException(cy.yq(-1704932984) + version.ToString());
            }
        }

        #endregion
    }
}
