/*
 * Maps one input value through a configurable table of scale points and puts the result on the
 * Current output. A change on Input or a change of the configuration both lead to ComputeResult.
 * ComputeResult runs under the port monitor and picks line or value mapping from ConfigType. The
 * scale list is serialized together with the base port state behind a version byte.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Wert durch Liste schicken.
    /// </summary>
    public class ScalePortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Byte IDs passed to the PortConnector constructors: Current carries the mapped result and
        /// Input the raw value.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Input = 11
        }

        /// <summary>
        /// Table of scale points; ComputeResult needs more than one entry before it maps anything,
        /// and Serialize writes it before the base state.
        /// </summary>
        public ScaleValueList ScaleList = new ScaleValueList();

        public PortConnector Input;

        public ScalePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Scale)
        {
            this.Current = new PortConnector(this, (byte) Connectors.Current, false, true,
                PortConnectorValueTypes.FromToValue);
            this.Current.CanChangeLimits = false;
            // Subscribing here makes a switch of the mapping type recompute the output at once;
            // Dispose removes the handler again.
            this.ConfigChanged += this.ONConfigChanged;
            this.Input =
                new PortConnector(this, (byte) Connectors.Input, true, false, PortConnectorValueTypes.FromToValue);
            this.Input.CanChangeLimits = false;
            this.Input.IsImportantForLogic = true;
            ConnectorList.Add(this.Current);
            ConnectorList.Add(this.Input);
        }

        public override void Dispose()
        {
            this.ConfigChanged -= this.ONConfigChanged;
            // Only Input is disposed here; Current is left to the base class.
            this.DisposeConnector(ref this.Input);

            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                // The base handling runs first, then only an Input change triggers a recompute;
                // any exception is reported for that connector and does not propagate.
                base.ConnectorValueChanged(connector);
                if (connector == this.Input)
                {
                    this.ONInputChanged(connector);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        private void ONInputChanged(object sender)
        {
            this.ComputeResult();
        }

        private void ONConfigChanged(object sender)
        {
            this.ComputeResult();
        }


        public override void ComputeResult()
        {
            // The early return for a disabled port still passes through finally, so the monitor is
            // exited and Current keeps its previous value.
            this.PortMonitorEnter();
            try
            {
                if (!FreigabeEuI)
                {
                    return;
                }
                // An empty input or a list with a single point gives NoInput instead of a mapped
                // value.
                if (this.Input.Value.HasValue &&
                    this.ScaleList.Count > 1)
                {
                    switch (this.ConfigType)
                    {
                        case (byte) ValueMapTypes.Line:
                            this.Current.Value = this.ScaleList.ConvertLine(this.Input.Value.Value,
                                this.Current.DecimalPlaces);
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this,
                                    "Computed: " + this.Current.Value.ToString() + " for: " +
                                    this.Input.Value.ToString() + ".");
                            }
                            break;
                        case (byte) ValueMapTypes.Value:
                            this.Current.Value = this.ScaleList.ConvertValue(this.Input.Value.Value,
                                this.Current.DecimalPlaces);
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this,
                                    "Computed: " + this.Current.Value.ToString() + " for: " +
                                    this.Input.Value.ToString() + ".");
                            }
                            break;
                        // Any ConfigType other than Line or Value also yields NoInput.
                        default:
                            this.Current.Value = NullReasons.NoInput;
                            break;
                    }
                }
                else
                {
                    this.Current.Value = NullReasons.NoInput;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
            }
            finally
            {
                this.PortMonitorExit();
            }
        }

        private byte currentSerializeVersion = 1;

        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Order is version byte, scale list, base state; DeSerialize must read in exactly this
            // order.
            stream.WriteByte(this.currentSerializeVersion);
            serializer.Serialize(stream, this.ScaleList);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Only version 1 is accepted; any other byte, including 255 from casting ReadByte's
            // end-of-stream result, throws.
            var version = (byte) stream.ReadByte();
            if (version == 1)
            {
                serializer.DeSerialize(stream, ScaleList);
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("The serialize version is not supported: " + version.ToString());
            }
        }
    }
}
