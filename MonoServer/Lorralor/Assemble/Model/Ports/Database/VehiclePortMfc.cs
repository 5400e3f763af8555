/*
 * Exposes a vehicle's data as a database port: the constructor builds the vehicle connectors and
 * adds them to the inherited ConnectorList, and the VehiclePortData record is what the base class
 * serializes and queues for the server. ConnectorValueChanged keeps the record's ID in step with
 * the _VehicleReady connector. It also decides whether a change takes the sending path of
 * DatabasePortBaseMfc or only the plain port handling. Dispose releases each connector the
 * constructor created, then the base releases Trigger, and Serialize and DeSerialize wrap the base
 * format in one more class-ID byte.
 */
using System;


namespace Lorralor.Assemble.Model.Ports.Database
{
    using System.IO;

    using Lorralor.Assemble.Model.Communication;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Serializer;

    public class VehiclePortMfc : DatabasePortBaseMfc, ISerializeMfc, IDisposable
    {
        #region Variablen
        /// <summary>
        /// Record returned by DataObject; only its ID is set here, from _VehicleReady, before the
        /// base class serializes it.
        /// </summary>
        private VehiclePortData _DataObject = new VehiclePortData();

        private PortConnector _VehicleReady;
        private PortConnector _VehicleUserIDTag;

        private PortConnector _VehicleLimitation;
        private PortConnector _VehicleLimitationCurrent;
        private PortConnector _VehicleLimitationPower;
        private PortConnector _VehicleLimitationSoC;

        private PortConnector _VehicleMinCurrent;
        private PortConnector _VehicleMaxCurrent;

        private PortConnector _RemoteControl;

        private byte _ClassIDStandard = 1;
        #endregion Variablen

        public VehiclePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Vehicle)
        {
            //Wird angefordert
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);

            // Daten damit der Fahrzeugtyp nachher angezeigt werden kann
            _VehicleReady = new PortConnector(this, 13, false, false, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 32767));
            // ConnectorValueChanged copies this Long value into the record's ID; these flags keep
            // its limits fixed and mark it for logic.
            _VehicleReady.Send2Flash = true;
            _VehicleReady.CanChangeLimits = false;
            _VehicleReady.IsImportantForLogic = true;

            // Für Friendlyname und so
            _VehicleUserIDTag = new PortConnector(this, 14, false, true, new PortConnectorValues(PortConnectorValueTypes.Unicode128));
            _VehicleLimitation = new PortConnector(this, 15, false, true, new PortConnectorValues(PortConnectorValueTypes.Unicode128));
            _VehicleLimitationCurrent = new PortConnector(this, 16, false, true, new PortConnectorValues(PortConnectorValueTypes.Unicode128));
            _RemoteControl = new PortConnector(this, 21, false, true, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 2)); //0=Stop, 1=Start, 2=Clear
            _VehicleLimitationPower = new PortConnector(this, 17, false, true, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 100));
            _VehicleLimitationSoC = new PortConnector(this, 18, false, true, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 32767));

            _VehicleMinCurrent = new PortConnector(this, 19, false, true, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 32767));
            _VehicleMaxCurrent = new PortConnector(this, 20, false, true, new PortConnectorValues(PortConnectorValueTypes.Long, 0, 0, 32767));

            // Connectors are added in creation order, so _RemoteControl (21) sits in the list
            // ahead of the connectors numbered 17 and 18.
            ConnectorList.Add(_VehicleReady);
            ConnectorList.Add(_VehicleUserIDTag);
            ConnectorList.Add(_VehicleLimitation);
            ConnectorList.Add(_VehicleLimitationCurrent);
            ConnectorList.Add(_RemoteControl);
            ConnectorList.Add(_VehicleLimitationPower);
            ConnectorList.Add(_VehicleLimitationSoC);

            ConnectorList.Add(_VehicleMinCurrent);
            ConnectorList.Add(_VehicleMaxCurrent);
        }

        protected override ISerializeMfc DataObject
        {
            get
            {
                return this._DataObject;
            }
        }

        protected override ConfigProperties ConfigProperty
        {
            get
            {
                return ConfigProperties.Vehicle;
            }
        }

        public override void OnInitializePort()
        {
            base.OnInitializePort();
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
        }

        /// <summary>
        /// Both _VehicleReady and Trigger refresh the record's ID from _VehicleReady, so a trigger
        /// also picks up the current vehicle ID before anything is sent.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // The port monitor is held for the whole update and released in finally, so an
            // exception reported below still frees it.
            PortMonitorEnter();

            try
            {
                if (connector == this._VehicleReady || connector == this.Trigger)
                {
                    if (this._VehicleReady.Value.HasValue)
                    {
                        this._DataObject.ID = (int)this._VehicleReady.Value;
                    }
                    else
                    {
                        // An empty _VehicleReady yields -1 as the ID, but the send branch below is
                        // skipped in that case, so this change does not queue a -1 record.
                        this._DataObject.ID = -1;
                    }

                    if (this.Trace)
                    {
                        LogMfc.Debug("_DataObject.ID changed to " + this._DataObject.ID);
                    }
                }

                // Worked cases: _VehicleReady set to 7 gives ID 7 and goes to
                // DatabasePortBaseMfc.ConnectorValueChanged, which may send the record. A Trigger
                // while _VehicleReady is empty gives ID -1 and takes the else branch. Any other
                // connector, such as _VehicleMaxCurrent, also gets only the plain port handling
                // and sends nothing from here.
                if ((connector == this.Trigger || connector == this._VehicleReady) && this._VehicleReady.Value.HasValue)
                {
                    base.ConnectorValueChanged(connector); // NOT PortBase -> Sends Data every time!
                }
                else
                {
                    base.DoPortBaseConnectorValueChanged(connector);
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported against the connector instead of being rethrown to the
                // caller.
                MsgMfc.SendCVCException(connector, e);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Connectors are released in the order they were added, then base.Dispose releases
        /// Trigger.
        /// </summary>
        public override void Dispose()
        {
            this.DisposeConnector(ref this._VehicleReady);
            this.DisposeConnector(ref this._VehicleUserIDTag);
            this.DisposeConnector(ref this._VehicleLimitation);
            this.DisposeConnector(ref this._VehicleLimitationCurrent);
            this.DisposeConnector(ref this._RemoteControl);
            this.DisposeConnector(ref this._VehicleLimitationPower);
            this.DisposeConnector(ref this._VehicleLimitationSoC);
            this.DisposeConnector(ref this._VehicleMinCurrent);
            this.DisposeConnector(ref this._VehicleMaxCurrent);

            base.Dispose();
        }

        /// <summary>
        /// Writes this class's ID byte before the base's own ID byte and data, so a stream starts
        /// 1, 1 followed by the PortBaseMfc data. Because the class lists ISerializeMfc again,
        /// calls through that interface bind to this hiding method.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(this._ClassIDStandard);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte gives -1 at the end of the stream, which the byte cast turns into 255 and
            // so into NotSupportedException.
            byte classID = (byte)stream.ReadByte();

            if (classID == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("ClassID= " + classID);
            }
        }
    }
}
