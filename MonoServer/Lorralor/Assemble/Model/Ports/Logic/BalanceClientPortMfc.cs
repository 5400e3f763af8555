/*
 * Implements a port that takes part in the schema's power balancing through IBalanceClient.
 * BalancerID, SOC and MAX are exposed as nullable values that read as null unless present and
 * greater than zero. Power reads and writes the Current connector. The port registers with the
 * schema through ActivateBalanceClient while FreigabeEuI is set and BalancerID is above zero, and
 * is removed otherwise. This is re-checked on release and BalancerID changes, while MAX or SOC
 * changes request a rebalance when the schema is running. Dispose removes the port from the schema
 * before releasing its connectors.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic {
    public class BalanceClientPortMfc : LogicPortBaseMfc, IBalanceClient, Serializer.ISerializeMfc {
        public enum Connectors : byte {
            Current = 1,    // actual power, can be BidWatt or AskWatt
            Freigabe = 2,   // FunctionBlock Freigabe, see LogicPortBase for base input!
            BalancerID = 11,
            SOC = 12,
            MAX = 13
        }

        PortConnector BalancerID;
        PortConnector SOC;
        PortConnector MAX;

        /// <summary>
        /// The cast truncates any fractional part, so 3.7 gives 3. Zero, negative or missing values
        /// give null.
        /// </summary>
        int? IBalanceClient.BalancerId {
            get {
                if (!this.BalancerID.Value.HasValueGT0) {
                    return null;
                }

                return (int)this.BalancerID.Value.Value;
            }
        }

        /// <summary>
        /// Plain stored value with no connector behind it. Nothing in this class reads or writes
        /// it.
        /// </summary>
        int? IBalanceClient.ActiveBalancerId { get; set; }

        /// <summary>
        /// A SOC of exactly 0 reads as null, the same as a missing value.
        /// </summary>
        double? IBalanceClient.SOC {
            get {
                if (!this.SOC.Value.HasValueGT0) {
                    return null;
                }
                return this.SOC.Value.Value;
            }
        }

        /// <summary>
        /// Like SOC, a MAX of 0 or below is reported as null.
        /// </summary>
        double? IBalanceClient.MAX {
            get {
                if (!this.MAX.Value.HasValueGT0) {
                    return null;
                }
                return this.MAX.Value.Value;
            }
        }

        /// <summary>
        /// Power can be positive or negative. Positive ist the demand and negative ist the supply. 
        /// </summary>
        public double? Power {
            // Uses HasValue rather than HasValueGT0, so zero and negative (supply) powers are
            // returned.
            get {
                if (!this.Current.Value.HasValue) {
                    return null;
                }
                return this.Current.Value.Value;
            }
            // Null is stored as the MISSING reason instead of leaving the previous value in place.
            set {
                if (value.HasValue) {
                    this.Current.Value = value.Value;
                } else {
                    this.Current.Value = NullReasons.MISSING;
                }
            }
        }

        /// <summary>
        /// The only version written. DeSerialize accepts nothing else.
        /// </summary>
        byte _versionNumber = 1;

        public BalanceClientPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.BalanceClient) {

            // Current is a base member, so Dispose here does not release it directly.
            this.Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Double);
            this.Current.Send2Flash = false;
            this.Current.IsImportantForLogic = true;

            this.BalancerID = new PortConnector(this, (byte)Connectors.BalancerID, false, false, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 1, 99));
            this.BalancerID.Send2Flash = true;
            this.BalancerID.CanChangeLimits = false;
            this.BalancerID.IsImportantForLogic = true;

            this.MAX = new PortConnector(this, (byte)Connectors.MAX, false, false, PortConnectorValueTypes.Double);
            this.MAX.Send2Flash = true;
            this.MAX.IsImportantForLogic = true;

            this.SOC = new PortConnector(this, (byte)Connectors.SOC, true, false, new PortConnectorValues(PortConnectorValueTypes.Double, 2, 0, 100));
            this.SOC.Send2Flash = false;        // will be written by algorithm
            this.SOC.CanChangeLimits = false;
            this.SOC.IsImportantForLogic = true;

            // Current is created here but listed third. The Freigabe entry of the enum gets no
            // connector in this constructor.
            this.ConnectorList.Add(this.BalancerID);
            this.ConnectorList.Add(this.MAX);
            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.SOC);
        }

        /// <summary>
        /// Calls ComputeResult after the base start handling.
        /// </summary>
        public override void SchemaStarted() {
            base.SchemaStarted();
            this.ComputeResult();
        }

        /// <summary>
        /// Stopping leaves the schema registration unchanged. Within this class, removal happens
        /// only through ActivateOrRemove or Dispose.
        /// </summary>
        public override void SchemaStopping() {
            base.SchemaStopping();
        }

        /// <summary>
        /// Unregisters first, so the schema does not keep a client whose connectors are about to be
        /// disposed.
        /// </summary>
        public override void Dispose() {
            this.FunctionBlock.Schema.RemoveBalanceClient(this);

            this.DisposeConnector(ref this.BalancerID);
            this.DisposeConnector(ref this.MAX);
            this.DisposeConnector(ref this.SOC);

            base.Dispose();
        }

        public override void OnFreigabeChanged() {
            this.ActivateOrRemove();
        }

        /// <summary>
        /// Needs both the release and a BalancerID above zero. For example, release on with
        /// BalancerID 0 removes the client.
        /// </summary>
        void ActivateOrRemove() {
            if (this.FreigabeEuI) {
                if (this.BalancerID.Value.HasValueGT0) {
                    this.FunctionBlock.Schema.ActivateBalanceClient(this);
                    return;
                }
            }

            this.FunctionBlock.Schema.RemoveBalanceClient(this);
        }

        public override void ConnectorValueChanged(PortConnector connector) {
            try {
                base.ConnectorValueChanged(connector);

                // MAX or SOC changes are ignored unless released, assigned to a balancer and the
                // schema is running. Current changes get only the base handling.
                if (connector == this.MAX || connector == this.SOC) {
                    if (this.FreigabeEuI) {
                        if (this.BalancerID.Value.HasValueGT0 && this.FunctionBlock.Schema.IsRunning) {
                            this.FunctionBlock.Schema.RebalanceClient(this);
                        }
                    }
                } else if (connector == this.BalancerID) {
                    // BalancerID changes re-register or remove the client whether or not the
                    // schema is running.
                    this.ActivateOrRemove();
                }
            } catch (Exception ex) {
                // Failures are reported instead of propagating to the caller.
                Communication.MsgMfc.SendCVCException(connector, ex);
            }
        }

        #region Serialize/DeSerialize
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream) {
            stream.WriteByte(this._versionNumber);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream) {
            // An end-of-stream -1 becomes 255 after the cast and is rejected by the default case.
            var version = (byte)stream.ReadByte();
            switch (version) {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException("BalanceClientPortMfc can't DeSerialize VersionNumber=" + version.ToString());
            }
        }
        #endregion
    }
}
