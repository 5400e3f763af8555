/*
 * Defines KNX ports whose Current connector changes value type and range with the configured KNX
 * datapoint type. KNXBasePortMfc only sets GetValueInterval to 0 on both construction paths.
 * KNXInPortMfc starts Current as a Boolean for DPT1. On each config change, InitPortConnector
 * re-types Current and switches the wrapped AlarmBaseMfc on or off. Schema start and stop, enable
 * changes and connector value changes reach the alarm helper after the base port has handled them,
 * and serialization writes a version byte ahead of the base port data.
 */
using System;
using System.IO;

using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Basic class that represents a KNX port in the framework
    /// </summary>
    public class KNXBasePortMfc : BasicPortBaseMfc, ITimedGetValue
    {
        /// <summary>
        /// Schema BackUP constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="iMAddress"></param>
        /// <param name="porttype"></param>
        public KNXBasePortMfc(AnyModulMfc parent, UInt16 iMAddress, PortTypes porttype)
            : base(parent, iMAddress, porttype)
        {
            GetValueInterval = 0;
        }

        /// <summary>
        /// default constructor for the framework
        /// </summary>
        /// <param name="fb"></param>
        /// <param name="iFBAddress"></param>
        /// <param name="porttype"></param>
        public KNXBasePortMfc(FunctionBlockMfc fb, UInt16 iFBAddress, PortTypes porttype)
            : base(fb, iFBAddress, porttype)
        {
            GetValueInterval = 0;
        }

    }

    public class KNXInPortMfc : KNXBasePortMfc, ISerializeMfc, IAlarmBaseMfc, IDisposable
    {
        /// <summary>
        /// Current (ConID 1) is the only connector this port creates; Freigabe is not referenced in
        /// this class.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
        }
        /// <summary>
        /// Created in InitKNXInPortMfc around Current and set to null in Dispose. Only
        /// ConnectorValueChanged checks it for null, so the other members expect it to exist.
        /// </summary>
        protected AlarmBaseMfc _alarmBase;
        /// <summary>
        /// Version byte written by Serialize and required by DeSerialize.
        /// </summary>
        private byte CURRENTVERSION = 1;
        /// <summary>
        /// Schema BackUP constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="iMAddress"></param>
        public KNXInPortMfc(AnyModulMfc parent, UInt16 iMAddress)
            : base(parent, iMAddress, PortTypes.KNXIn)
        {
            InitKNXInPortMfc();
        }

        /// <summary>
        /// default constructor for the framework
        /// </summary>
        /// <param name="fb"></param>
        /// <param name="iFBAddress"></param>
        public KNXInPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress)
            : base(fb, iFBAddress, PortTypes.KNXIn)
        {
            InitKNXInPortMfc();
        }

        /// <summary>
        /// Exposes the alarm helper as a plain object; after Dispose this returns null.
        /// </summary>
        public object GetAlarmBase()
        {
            return _alarmBase;
        }

        /// <summary>
        /// Initialize the port connector with its default values
        /// </summary>
        private void InitKNXInPortMfc()
        {
            // Current starts as a Boolean connector to match the DPT1 default assigned to
            // ConfigType below. InitPortConnector is not run here, only on later config changes.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true,
               new PortConnectorValues(
               PortConnectorValueTypes.Boolean,
               0, 0, 100));

            // AlternateValueTypes is written by index, so slot 0 carries the active type, both
            // here and in InitPortConnector.
            Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
            Current.CanChangeLimits = false;
            Current.Send2Flash = true;
            ConnectorList.Add(Current);

            // Each later config change reaches OnConfigChanged through the handler added below,
            // which re-types Current.
            CanChangeConfig = true;
            ConfigType = (byte)DataPointTypes.DPT1;

            // init the alarm base
            _alarmBase = new AlarmBaseMfc(this.Current);
            ConfigChanged +=  this.OnConfigChanged;

        }

        public override void SchemaStarted()

        {
            // The base port starts first and then the alarm helper; stopping keeps the same order.
            base.SchemaStarted();
            _alarmBase.SchemStarting();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _alarmBase.SchemaStopping();
        }

        public override void Dispose()
        {
            // Unsubscribing before the helper is nulled keeps a late config change from reaching
            // InitPortConnector, which uses _alarmBase without a null check.
            ConfigChanged -= this.OnConfigChanged;
            _alarmBase.Dispose();
            _alarmBase = null;
            base.Dispose();
        }

        private void OnConfigChanged(object sender)
        {
            InitPortConnector();
        }

        /// <summary>
        /// Handle the PortFreigabe logic
        /// </summary>
        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();
            try
            {
                // The base enable handling and the alarm helper's reaction run together under the
                // port monitor.
                base.OnFreigabeChanged();
                _alarmBase.OnFreigabeChanged();
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Dynamically initialize the driver per KNX prot type
        /// </summary>
        private void InitPortConnector()
        {
            // Each datapoint type sets slot 0 of AlternateValueTypes, then the value type and
            // range, then activates the alarm helper with the new ValueType. For example, DPT6
            // gives Number -128..127 with 0 decimals and DPT9 uses 3 decimals. Only DPT16 becomes
            // a String of up to 14 and deactivates alarms, and an unlisted ConfigType leaves
            // Current as it was.
            switch ((DataPointTypes)ConfigType)
            {
                case DataPointTypes.DPT1: // boolean
                        Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
                        Current.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                        _alarmBase.Activate(Current.ValueType);
                      break;
                case DataPointTypes.DPT5: // unsigned 8 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 255, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT6: // signed 8 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -128, 127, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT7: // unsigned 16 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 65535, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT8: // signed 16 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -32768, 32767, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT9: // float 32
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -671088.64, 670760.96, 3, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT12: // unsigned 32 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 4294967295, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT13: // signed 32 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -2147483648, 2147483647, 0, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT14: // float 64 bit
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -9223372036854775000, 9223372036854775000, 3, true);
                    _alarmBase.Activate(Current.ValueType);
                    break;
                case DataPointTypes.DPT16: // string with 14 chars
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.String;
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.String, 0, 14, 0, true);
                    _alarmBase.Deactivate();
                    break;
            }
            // Set after the switch, so Send2Flash is true even for an unlisted type.
            Current.Send2Flash = true;
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            PortMonitorEnter();
            try
            {
                // Base handling runs first, and then the alarm helper sees every connector change;
                // the null check covers calls after Dispose.
                base.ConnectorValueChanged(connector);
                // check connector change event for alarm change otherwise this will do nothing
                if (_alarmBase !=null) _alarmBase.ConnectorValueChanged(connector);
                return;
            }
            catch (Exception e)
            {
                // Failures are reported for the connector rather than thrown, and the finally
                // block releases the monitor either way.
                MsgMfc.SendCVCException(connector, e);
                return;
            }
            finally
            {
                PortMonitorExit();
            }
        }

        #region Serialization
        public void Serialize(Serializer.SerializeMfc serializer, Stream stream)
        {
            // Layout is the version byte followed by the base port data; no port-specific fields
            // are written.
            stream.WriteByte(CURRENTVERSION);
            base.Serialize(serializer, stream);  // serialize also base class
        }

        public void DeSerialize(Serializer.SerializeMfc serializer, Stream stream)
        {
            // A missing byte reads as -1, which casts to 255 and is rejected like any other
            // unknown version.
            byte version = (byte)stream.ReadByte();
            if (version == CURRENTVERSION)
            {
                base.DeSerialize(serializer, stream);  // deserialize also base class
            }
            else
            {
                throw new NotSupportedException(Text._252 + version);
            }
        }
        #endregion Serialization
    }
}
