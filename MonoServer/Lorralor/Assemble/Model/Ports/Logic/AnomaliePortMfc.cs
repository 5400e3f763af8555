/*
 * Implements an anomaly check port that compares a Current value against a Limit parameter and
 * reports the result on a boolean Alarm connector. The check runs after any connector value change
 * and after a release change, but only while FreigabeEuI is set. When the release is off, Alarm
 * keeps its last value. Serialization writes a version byte, then the external ID for versions
 * above 1, then the base data. DeSerialize accepts versions 1 and 2.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using static Lorralor.Assemble.Model.Ports.Logic.AnomaliePortMfc;

// class according to anomalie_baustein.s7p, but at least until Feb. 2021 no working realization exists on MUCs.
// implementation due to Synergy-Mail of 12.11.2019 (no Limit Connector ID, Alarm Level Softlimit)
namespace Lorralor.Assemble.Model.Ports.Logic {
    public class AnomaliePortMfc : LogicPortBaseMfc, Serializer.ISerializeMfc, IExternalID {
        /// <summary>
        /// The numeric values are passed as connector IDs when the connectors are built. The
        /// class-specific connectors start at 11.
        /// </summary>
        public enum AnomaliePortConnectors : byte {
            Current = 1,
            Limit = 11,
            Alarm = 12,
        }

        /// <summary>
        /// Version byte written first by Serialize. Only with a value above 1 does the external ID
        /// follow.
        /// </summary>
        byte _versionNumber = 2;

        PortConnector Limit;
        PortConnector Alarm;
        /// <summary>
        /// Filled by DeSerialize for version 2 streams or through the IExternalID setter, and
        /// written by Serialize.
        /// </summary>
        string _externalID = "";
        string IExternalID.ExternalID { get => this._externalID; set => this._externalID = value; }

        public AnomaliePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
        : base(fb, iFBAddress, PortTypes.Anomalie) {

            // Current and Limit are built with identical PortConnectorValues arguments. Of the
            // three connectors, only Limit has Send2Flash enabled.
            this.Current = new PortConnector(this, (byte)AnomaliePortConnectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Double, 1, 0, 100));
            this.Current.Send2Flash = false;
            this.Current.CanChangeLimits = false;

            this.Limit = new PortConnector(this, (byte)AnomaliePortConnectors.Limit, false, false, new PortConnectorValues(PortConnectorValueTypes.Double, 1, 0, 100));
            this.Limit.CanChangeLimits = false;
            this.Limit.Send2Flash = true;

            this.Alarm = new PortConnector(this, (byte)AnomaliePortConnectors.Alarm, false, true, PortConnectorValueTypes.Bool);
            this.Alarm.CanChangeLimits = false;
            this.Alarm.Send2Flash = false;

            ConnectorList.Add(this.Current);
            ConnectorList.Add(this.Limit);
            ConnectorList.Add(this.Alarm);
        }

        /// <summary>
        /// Disposes only the two connectors held in this class's own fields, then lets the base
        /// finish.
        /// </summary>
        public override void Dispose() {
            this.DisposeConnector(ref this.Limit);
            this.DisposeConnector(ref this.Alarm);
            base.Dispose();
        }

        /// <summary>
        /// Exceptions are reported through SendCVCException instead of propagating to the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector) {
            try {
                base.ConnectorValueChanged(connector);
                if (this.Trace) {
                    Communication.MsgMfc.SendTraceMessage(this, "Current Value is " + connector.Value.ToString());
                }

                if (this.FreigabeEuI) {
                    this.CheckAlarmLimit();
                }
            } catch (Exception ex) {
                Communication.MsgMfc.SendCVCException(connector, ex);
            }
        }

        /// <summary>
        /// Both values must be present and greater than zero, otherwise Alarm becomes UNKNOWN.
        /// Example: with Limit 50, Current 70 gives Alarm.Max, Current 50 gives Alarm.Min because
        /// the test is strictly greater, and Current 0 gives UNKNOWN.
        /// </summary>
        void CheckAlarmLimit() {
            if (this.Limit.Value.HasValueGT0) {
                if (this.Current.Value.HasValueGT0) {
                    this.Alarm.Value = (this.Current.Value.Value > this.Limit.Value.Value) ? this.Alarm.Max : this.Alarm.Min;
                    return;
                }
            }

            this.Alarm.Value = NullReasons.UNKNOWN;
        }

        /// <summary>
        /// Re-evaluates immediately when the release turns on, so Alarm reflects existing values
        /// without waiting for the next value change.
        /// </summary>
        public override void OnFreigabeChanged() {
            base.OnFreigabeChanged();
            if (this.FreigabeEuI) {
                this.CheckAlarmLimit();
            }
        }


        /// <summary>
        /// DeSerialize must read the fields in the same order: version byte, external ID, then base
        /// data.
        /// </summary>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream) {
            stream.WriteByte(this._versionNumber);
            if (this._versionNumber > 1) {
                stream.Write(serializer.SerializeString(this._externalID));
            }
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream) {
            // At end of stream ReadByte returns -1, which the cast turns into 255. That value
            // falls through to the default case and throws.
            var version = (byte)stream.ReadByte();
            switch (version) {

                // Version 1 streams carry no external ID, so _externalID keeps its current value.
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                case 2:
                    _externalID = serializer.DeSerializeString(stream);
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException("AnomaliePortMfc can't DeSerialize VersionNumber=" + version.ToString());
            }
        }
    }
}
