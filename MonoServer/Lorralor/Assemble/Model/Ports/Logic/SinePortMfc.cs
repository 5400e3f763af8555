/*
 * Produces a sine wave that swings around the middle of a low and a high point, one sample per
 * GetPortValue call. Each call advances a phase in degrees by a step derived from TimePeriod. A
 * change of the low point, the high point or the period resets the phase to zero and computes a
 * sample at once. A new low or high point also becomes the matching limit of the Current output.
 * Only the version byte and the base state are serialized; the phase is not.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Sinuswert zwischen Tief- und Hochpunkt erzeugen.
    /// </summary>
    public class SinePortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc
    {
        public enum Connectors : byte
        {
            /// <summary>
            /// Ausgang
            /// </summary>
            Current = 1,

            /// <summary>
            /// erlaubt
            /// </summary>
            Freigabe = 2,

            /// <summary>
            /// Hochpunkt
            /// </summary>
            MaxValue = 11,

            /// <summary>
            /// Tiefpunkt
            /// </summary>
            MinValue = 12,

            /// <summary>
            /// Zeitperiode in Sekundnen
            /// </summary>
            TimePeriod = 13
        }

        /// <summary>
        /// Wave parameters; all three must have values, or the output becomes NoInput.
        /// </summary>
        public PortConnector MaxValue,
            MinValue,
            TimePeriod;

        public SinePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Sine)
        {
            this.Current = new PortConnector(this, (byte) Connectors.Current, false, true,
                PortConnectorValueTypes.FromToValue);
            this.Current.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            this.Current.CanChangeLimits = false;
            this.MinValue = new PortConnector(this, (byte) Connectors.MinValue, false, false,
                PortConnectorValueTypes.FromToValue);
            MinValue.Send2Flash = true;
            MinValue.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            this.MaxValue = new PortConnector(this, (byte) Connectors.MaxValue, false, false,
                PortConnectorValueTypes.FromToValue);
            MaxValue.Send2Flash = true;
            MaxValue.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            this.TimePeriod = new PortConnector(this, (byte) Connectors.TimePeriod, false, false,
                PortConnectorValueTypes.FromToValue);
            TimePeriod.Send2Flash = true;
            TimePeriod.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            ConnectorList.Add(this.Current);
            ConnectorList.Add(this.MinValue);
            ConnectorList.Add(this.MaxValue);
            ConnectorList.Add(this.TimePeriod);
        }

        public override void Dispose()
        {
            // Current is not disposed here and is left to the base class.
            DisposeConnector(ref this.MinValue);
            DisposeConnector(ref this.MaxValue);
            DisposeConnector(ref this.TimePeriod);

            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                // Each parameter change goes to its own handler after the base handling;
                // exceptions are reported for the connector.
                base.ConnectorValueChanged(connector);
                if (connector == this.MinValue)
                {
                    this.OnMinValueChanged(connector);
                }
                else if (connector == this.MaxValue)
                {
                    this.OnMaxValueChanged(connector);
                }
                else if (connector == this.TimePeriod)
                {
                    this.OnTimePeriodChanged(connector);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        /// <summary>
        /// A new low point becomes Current's lower limit, then the wave restarts at phase 0 and a
        /// sample is produced immediately.
        /// </summary>
        private void OnMinValueChanged(object sender)
        {
            if (this.MinValue.Value.HasValue)
            {
                this.Current.SetValueTypeOrLimits(this.Current.ValueType, this.MinValue.Value.Value,
                    this.Current.Max, this.Current.DecimalPlaces, false);
            }
            _phase = 0;
            this.GetPortValue();
        }


        /// <summary>
        /// Same as the low-point handler, but for Current's upper limit.
        /// </summary>
        private void OnMaxValueChanged(object sender)
        {
            if (this.MaxValue.Value.HasValue)
            {
                this.Current.SetValueTypeOrLimits(this.Current.ValueType, this.Current.Min,
                    this.MaxValue.Value.Value, this.Current.DecimalPlaces, false);
            }
            _phase = 0;
            this.GetPortValue();
        }

        /// <summary>
        /// A new period only restarts the phase; the limits stay as they are.
        /// </summary>
        private void OnTimePeriodChanged(object sender)
        {
            _phase = 0;
            this.GetPortValue();
        }

        private byte currentSerializeVersion = 1;

        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Only the version byte and the base state are stored; the phase restarts at 0 after
            // loading.
            stream.WriteByte(this.currentSerializeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            var version = (byte) stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("The serialize version is not supported: " + version.ToString());
            }
        }

        /// <summary>
        /// Aktuelle Phase in Grad.
        /// </summary>
        private double _phase;
        /// <summary>
        /// Returns false only when the port is not enabled, leaving Current untouched; otherwise it
        /// writes a sample or NoInput and returns true.
        /// </summary>
        public override bool GetPortValue()
        {
            if (!FreigabeEuI)
            {
                return false;
            }
            if (TimePeriod.Value.HasValue)
            {
                if (MaxValue.Value.HasValue)
                {
                    if (MinValue.Value.HasValue)
                    {
                        // The phase is truncated to whole degrees before MathMfc.Sinus, so 7.5
                        // degrees is evaluated as 7.
                        var s1 = (int)_phase;
                        // Half the span: with MinValue 10 and MaxValue 30, div is 10 and the
                        // output is 20 + 10 × Sinus(phase), rounded to Current's decimal places.
                        var div = (MaxValue.Value.Value - MinValue.Value.Value) / 2;
                        Current.Value = (MinValue.Value.Value + (div + MathMfc.Sinus(s1) * div)).Round(Current.DecimalPlaces);
                        // The step is 360 / TimePeriod degrees per call: a period of 60 gives 6
                        // degrees, so 60 calls make one full cycle.
                        _phase += 360f / TimePeriod.Value.Value;
                        // The wrap happens only above 360. With a 6-degree step, 360 is used once,
                        // and the next step wraps to 6.
                        if (_phase > 360) _phase -= 360;
                        return true;
                    }
                }
            }
            // A missing parameter still counts as a computed value, so the method returns true.
            this.Current.Value = NullReasons.NoInput;
            return true;
        }
    }
}
