/*
 * Base for ports whose data record is sent to a server: on a qualifying connector change it
 * serializes the derived port's DataObject. It wraps the result in a DataItem tagged with
 * ConfigProperty, the function block's Guid and the port address, and queues it in the function
 * block's RemoteDataPack. Derived classes supply DataObject and ConfigProperty and can call
 * DoPortBaseConnectorValueChanged to skip sending. SchemaStarted marks the schema as having remote
 * data, and each port of this kind gets a Trigger connector.
 */
using System;


namespace Lorralor.Assemble.Model.Ports
{
    using System.IO;

    using Lorralor.Assemble.Model.Communication;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Ports.Database;
    using Lorralor.Assemble.Model.Serializer;

    public abstract class DatabasePortBaseMfc : PortBaseMfc, ISerializeMfc, IDisposable
    {
        #region Variablen
        /// <summary>
        /// Connector number 12 created in the constructor; a Long by default that also accepts
        /// Number and Boolean values.
        /// </summary>
        protected PortConnector Trigger;
        /// <summary>
        /// True: every record is queued; false (unless a derived port sets it): a queued record of
        /// this port not sent yet is replaced by the newer one.
        /// </summary>
        protected bool SendEveryItem = false;

        /// <summary>
        /// Class ID written ahead of the PortBaseMfc data; DeSerialize accepts only 1.
        /// </summary>
        private byte _ClassIDStandard = 1;
        #endregion Variablen

        protected abstract ISerializeMfc DataObject { get; }

        protected abstract ConfigProperties ConfigProperty { get; }
        
        public DatabasePortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            this.Trigger = new PortConnector(this, 12, false, false, PortConnectorValueTypes.Long);

            this.Trigger.AlternateValueTypes = new[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };

            this.ConnectorList.Add(this.Trigger);
        }

        public override void Dispose()
        {
            this.DisposeConnector(ref this.Trigger);

            base.Dispose();
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();

            // The flag is set only when the port is attached to a function block that has a
            // schema; otherwise starting does nothing more.
            if (this.FunctionBlock != null && this.FunctionBlock.Schema != null)
            {
                this.FunctionBlock.Schema.HasRemoteData = true;
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            PortMonitorEnter();

            try
            {
                // Plain port handling runs first, so the record is sent after the base has
                // processed the new value. Changes to connectors that are neither input nor
                // parameter are not sent from here, and nothing is sent while FreigabeEuI is
                // false.
                DoPortBaseConnectorValueChanged(connector);

                if (FreigabeEuI)
                {
                    if (connector.IsInput || connector.IsParameter)
                    {
                        // Werte an den Server senden
                        this.SendToServer();
                    }
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendCVCException(connector, e);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Gives derived classes the PortBaseMfc handling without the sending step of this class's
        /// override, since base inside a derived class would reach this override instead.
        /// </summary>
        protected void DoPortBaseConnectorValueChanged(PortConnector connector)
        {
            base.ConnectorValueChanged(connector);
        }

        protected virtual void SendToServer()
        {
            // The online check uses the global schema, while the queue and send flag used below
            // belong to this port's function block.
            if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.IsOnline)
            {
                string typeInfo = DataObject.GetType().Name;

                if (this.Trace)
                {
                    ChargePointPortData cp = DataObject as ChargePointPortData;

                    if (cp != null)
                    {
                        typeInfo = "Name=" + cp.Name + " DataType= " + cp.DataType;
                    }
                }

                if (this.Trace)
                {
                    LogMfc.Debug("SendToServer " + typeInfo + " FB= " + this.FunctionBlock.Guid + " Address= " + this.FBAddress + " DataToSend= " + this.FunctionBlock.Packs.RemoteDataPack.Count + " packets; LastSerializedUtc = " + this.FunctionBlock.Packs.RemoteDataPack.LastSerializedUtc);
                }

                // The enqueue timestamp is the local time in ticks, taken once per send.
                DateTime now = DateTime.Now;
                long Ticks = now.Ticks;

                DataItem item = new DataItem(this.ConfigProperty, this.FunctionBlock.Serializer.Serialize(this.DataObject), this.FunctionBlock.Guid, this.FBAddress, 255);

                // Passes the inverse of SendEveryItem, so the default false turns replacement on.
                this.FunctionBlock.Packs.RemoteDataPack.Enqueue(item, Ticks, !this.SendEveryItem);

                this.FunctionBlock.Schema.SendRemoteDataNow = true;

                if (this.Trace)
                {
                    LogMfc.Debug("SendToServer " + typeInfo + " FB= " + this.FunctionBlock.Guid + " Address= " + this.FBAddress + " DataToSend= " + this.FunctionBlock.Packs.RemoteDataPack.Count + " packets; LastSerializedUtc = " + this.FunctionBlock.Packs.RemoteDataPack.LastSerializedUtc);
                }
            }
            else
            {
                if (this.Trace)
                {
                    LogMfc.Debug("SendToServer FB= " + this.FunctionBlock.Guid + " Address= " + this.FBAddress + " Schema.IsOnline= false");
                }
            }
        }

        /// <summary>
        /// Stream layout is a class ID byte of 1 followed by the PortBaseMfc data; derived ports
        /// put their own ID byte in front.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(this._ClassIDStandard);
            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // An empty stream reads as -1, which is cast to 255 and rejected like any ID other
            // than 1.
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
