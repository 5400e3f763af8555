/*
 * Applies queued configuration items to a running schema. Each item is dequeued from a ConfigPack
 * and routed by its function-block GUID, port address, connector ID and connection ID to one of
 * five targets: the schema itself, a function block, a port, a connector or a sink connection. The
 * matching property value is then deserialized and assigned. LoadConfigPack handles live changes:
 * it passes side effects back to the caller through ref parameters and enqueues persistable items
 * into the schema's FlashConfigPack. The two LoadFlash variants drain the pack, apply each item
 * and re-enqueue every applied item with EnqueueQuick. Every entry point holds pLock and the
 * schema for the whole drain, and the last resolved function block, port and connector are cached
 * in fields so that runs of items aimed at the same target skip the lookups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.EnOcean.Core;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Holds no unmanaged resources; Dispose only drops the references to the pack, schema and
    /// serializer, so no Load method may be called afterwards because _configPack would then be
    /// null.
    /// </summary>
    public class ConfigPackLoader : IDisposable
    {
        /// <summary>
        /// Queue of pending items; every Load method empties it completely, so after a call it is
        /// empty unless something enqueues while the loop is running.
        /// </summary>
        ConfigPack _configPack;
        SchemaMfc schema;
        SerializeMfc serializer;
        /// <summary>
        /// Becomes the return value of LoadConfigPack. Set when an item was enqueued for flash, or
        /// from inside ConfigPortConnector's Value case. LoadConfigPack resets it at its start.
        /// </summary>
        bool configureFlash;
        bool sendMessages;
        /// <summary>
        /// True only while LoadFlashConfigPack runs. It makes PreLoadConfigItem reject
        /// connector-level items whose connector has Send2Flash off, so those items are neither
        /// applied nor re-enqueued.
        /// </summary>
        bool saveFlashAllways;
        /// <summary>
        /// Lookup cache for PreLoadConfigItem. These fields persist between calls, so a later pack
        /// that starts with the same function block GUID reuses the object found earlier instead of
        /// searching the schema again.
        /// </summary>
        FunctionBlockMfc lastFB;
        PortBaseMfc lastP;
        PortConnector lastPC;

        /// <summary>
        /// Taken together with the schema object by MonitorExt.Enter2 in every Load method, so
        /// packs are never applied concurrently through this loader.
        /// </summary>
        TraceLockObject pLock = new TraceLockObject("ConfigPackLoader");

        /// <summary>
        /// pSendMessages switches the Changed notifications in all typed Config* helpers. It also
        /// selects the live path (assign and echo) over the flash path for connector
        /// GetHistoryInterval1.
        /// </summary>
        public ConfigPackLoader(ConfigPack pPack, SchemaMfc pSchema, SerializeMfc pSerializer, bool pSendMessages)
        {
            _configPack = pPack;
            schema = pSchema;
            serializer = pSerializer;
            sendMessages = pSendMessages;
        }

        /// <summary>
        /// Drains the pack and applies each item live. Outputs are reported through the ref
        /// parameters: new schema bytes, a time change, restart requests and the network trace
        /// flag. Items that must survive a restart are copied into schema.FlashConfigPack. Returns
        /// true when anything was queued for flash or a connector value asked for it.
        /// </summary>
        public bool LoadConfigPack(ref bool bTraceNetwork, ref bool timeChanged, ref byte[] newSchema, ref byte[] newSchemaRSS, ref bool restart, ref bool modbusSlaveRestart)
        {
            MonitorExt.Enter2(pLock, schema);
            try
            {
                // restart, modbusSlaveRestart and the two byte arrays are reset here, but
                // bTraceNetwork and timeChanged keep the caller's incoming values unless a
                // TraceNetwork or Time item overwrites them.
                configureFlash = false;
                restart = false;
                modbusSlaveRestart = false;
                newSchema = null;
                newSchemaRSS = null;
                while (_configPack.Count > 0)
                {
                    ConfigItem item = _configPack.Dequeue();
                    // A fresh SchemaConfiguration is created per item; only a SchemaConfiguration
                    // item fills it, through ConfigSchema, and only then is it stored in
                    // FlashConfigPack below.
                    SchemaConfiguration schemaConfig = new SchemaConfiguration();
                    // An exception from deserialization or from applying one item is logged, and
                    // the loop continues with the next item, so one bad item never aborts the rest
                    // of the pack.
                    try
                    {
                        // False means the target could not be resolved or the connector item was
                        // filtered out; such items are neither applied nor stored for flash.
                        if (PreLoadConfigItem(item.FBGuid, item, ref bTraceNetwork, ref timeChanged, ref newSchema, ref newSchemaRSS, ref restart, ref modbusSlaveRestart, ref schemaConfig))
                        {
                            // SaveTemporaryForFreigabe is set by ConfigPortConnector during the
                            // call above, so this test must come after PreLoadConfigItem. The flag
                            // lets connector items be stored even when their property is not in
                            // the ConfigProperty list, for example Value.
                            if (ConfigProperty(item.Property) || item.SaveTemporaryForFreigabe)
                            {
                                configureFlash = true;
                                // The current tick count is attached as the item's timestamp
                                // within the flash pack.
                                schema.FlashConfigPack.Enqueue(item, DateTime.Now.Ticks);
                            }
                            // SchemaConfiguration is deliberately absent from ConfigProperty, so
                            // it is stored once as a whole deserialized object rather than as a
                            // raw item.
                            if (item.Property == ConfigProperties.SchemaConfiguration)
                            {
                                configureFlash = true;
                                schema.FlashConfigPack.SchemaConfiguration = schemaConfig;
                            }
                        }
                    }
                    catch (Exception ex) { LogMfc.DebugExc("_configPack.Dequeue()", ex); }
                }
                // Example: a pack holding only a Time item and a Restart item returns false,
                // because neither property is in ConfigProperty, while the caller still sees
                // timeChanged and restart set to true.
                return configureFlash;
            }
            finally
            {
                // Runs even when the loop throws, so the lock on pLock and the schema is always
                // released.
                MonitorExt.Exit2(pLock, schema);
            }
        }

        /// <summary>
        /// Re-applies a pack of stored items at startup-like conditions. Every successfully applied
        /// item is re-enqueued regardless of the ConfigProperty filter. The parameter
        /// ignorePortConfigs is not read by the body.
        /// </summary>
        public void LoadFlashConfigPack(bool ignorePortConfigs)
        {
            MonitorExt.Enter2(pLock, schema);
            try
            {
                // Must be set before the loop so PreLoadConfigItem skips connectors that are not
                // marked Send2Flash; the finally block clears it again.
                saveFlashAllways = true;
                // Seeds the flash copy with the schema's current configuration, so the flash pack
                // holds a configuration even when the replayed items contain no
                // SchemaConfiguration item.
                schema.FlashConfigPack.SchemaConfiguration = schema.Configuration;
                int cnt = 0;
                while (_configPack.Count > 0)
                {
                    ConfigItem item = _configPack.Dequeue();
                    // These ref targets are discarded after each item, so a restart request, new
                    // schema bytes or the network trace flag from a replayed item has no effect
                    // here. Direct effects inside ConfigSchema, such as ChangeTime, still happen.
                    bool bTraceNetwork = false;
                    bool timeChanged = false;
                    byte[] newSchema = null;
                    byte[] newSchemaRSS = null;
                    bool restart = false;
                    bool modbusSlaveRestart = false;

                    // Progress log every 100 items showing how many remain. Example: with 250
                    // queued items it logs 150 after the 100th and 50 after the 200th.
                    cnt++;
                    if (cnt == 100)
                    {
                        LogMfc.Debug(_configPack.Count.ToString() + " LoadFlashConfigPack");
                        cnt = 0;
                    }

                    try
                    {
                        SchemaConfiguration schemaConfig = new SchemaConfiguration();
                        if (PreLoadConfigItem(item.FBGuid, item, ref bTraceNetwork, ref timeChanged, ref newSchema, ref newSchemaRSS, ref restart, ref modbusSlaveRestart, ref schemaConfig))
                        {
                            // EnqueueQuick is used for every applied item, unlike the filtered
                            // Enqueue of the live path.
                            schema.FlashConfigPack.EnqueueQuick(item, DateTime.Now.Ticks);
                        }
                    }
                    catch (Exception ex) { LogMfc.DebugExc("_configPack.Dequeue()", ex); }
                }
            }
            finally
            {
                saveFlashAllways = false;
                MonitorExt.Exit2(pLock, schema);
            }
        }

        /// <summary>
        /// Same replay loop as LoadFlashConfigPack, but saveFlashAllways stays false here.
        /// Connector-level items are therefore applied and re-enqueued even when their connector
        /// has Send2Flash off.
        /// </summary>
        public void LoadFlashConfigPackAssemble(bool ignorePortConfigs)
        {
            MonitorExt.Enter2(pLock, schema);
            try
            {
                // Seeds the flash copy with the current schema configuration before replaying, as
                // in LoadFlashConfigPack.
                schema.FlashConfigPack.SchemaConfiguration = schema.Configuration;
                int cnt = 0;
                while (_configPack.Count > 0)
                {
                    ConfigItem item = _configPack.Dequeue();
                    bool bTraceNetwork = false;
                    bool timeChanged = false;
                    byte[] newSchema = null;
                    byte[] newSchemaRSS = null;
                    bool restart = false;
                    bool modbusSlaveRestart = false;

                    // Logs the remaining count once per 100 processed items, with the same message
                    // text as the other replay loop.
                    cnt++;
                    if (cnt == 100)
                    {
                        LogMfc.Debug(_configPack.Count.ToString() + " LoadFlashConfigPack");
                        cnt = 0;
                    }

                    try
                    {
                        SchemaConfiguration schemaConfig = new SchemaConfiguration();
                        // The ref outputs are local and dropped, so only the direct effects of
                        // each item remain.
                        if (PreLoadConfigItem(item.FBGuid, item, ref bTraceNetwork, ref timeChanged, ref newSchema, ref newSchemaRSS, ref restart, ref modbusSlaveRestart, ref schemaConfig))
                        {
                            schema.FlashConfigPack.EnqueueQuick(item, DateTime.Now.Ticks);
                        }
                    }
                    catch (Exception ex) { LogMfc.DebugExc("_configPack.Dequeue()", ex); }
                }
            }
            finally
            {
                MonitorExt.Exit2(pLock, schema);
            }
        }

        /// <summary>
        /// Decides which properties LoadConfigPack persists into FlashConfigPack. One-shot actions
        /// such as Time, Restart, Firmware, Visualization, the schema byte blobs, Name and
        /// TeachInOut fall to the default and are not stored. Connector Value items are stored only
        /// through SaveTemporaryForFreigabe.
        /// </summary>
        private static bool ConfigProperty(ConfigProperties b)
        {
            switch (b)
            {
                case ConfigProperties.OnlineMessageItemTypes:
                case ConfigProperties.OfflineMessageItemTypes:
                case ConfigProperties.FreigabeExt:
                case ConfigProperties.TraceComPort:
                case ConfigProperties.TraceQueues:
                case ConfigProperties.TraceNetwork:
                case ConfigProperties.TracePorts:
                case ConfigProperties.Modus:
                case ConfigProperties.GetValueInterval:
                case ConfigProperties.GetHistoryInterval1:
                case ConfigProperties.GetHistoryInterval2:
                case ConfigProperties.GetVisualInterval:
                case ConfigProperties.IsExternChangeable:
                case ConfigProperties.DataItemsLimitVisualOffline:
                case ConfigProperties.DataItemsLimitVisualOnline:
                case ConfigProperties.DataItemsLimitHistoryOffline:
                case ConfigProperties.DataItemsLimitHistoryOnline:
                case ConfigProperties.Min:
                case ConfigProperties.Max:
                case ConfigProperties.PortConfig:
                case ConfigProperties.ClientHostname:
                case ConfigProperties.ClientPort:
                case ConfigProperties.ClientRequestInterval:
                case ConfigProperties.ErrorLimit:
                case ConfigProperties.DirectMove:
                case ConfigProperties.EmptyValue:
                case ConfigProperties.FromMaxValue:
                case ConfigProperties.FromMinValue:
                case ConfigProperties.ToMaxValue:
                case ConfigProperties.ToMinValue:
                case ConfigProperties.PollingInterval:
                case ConfigProperties.ReactivateInterval:
                case ConfigProperties.RetriesUntilWarning:
                case ConfigProperties.RetriesUntilError:
                case ConfigProperties.OnlineVisualInterval:
                case ConfigProperties.OnlineHistoryInterval:
                case ConfigProperties.OnlineMessageInterval:
                case ConfigProperties.NtpServer:
                case ConfigProperties.Send2Flash:
                case ConfigProperties.ActivateNtp:
                case ConfigProperties.Config:
                case ConfigProperties.ModulAssignment:
                case ConfigProperties.BusSlaveComPort:
                case ConfigProperties.BusSlaveAddress:
                case ConfigProperties.BusSlaveBaudRate:
                case ConfigProperties.Longitude:
                case ConfigProperties.Latitude:
                    // Every property listed above falls through to this single return.
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Routes one item by its addressing fields. Each sentinel value stops the descent at that
        /// level: FBAddress 0xFFFF targets the function block, ConnectorID 0xFF targets the port,
        /// and ConnectionID 0xFFFF targets the connector. Returns false and sends a system message
        /// when a level cannot be found; returns true once the item has been handed to a target,
        /// even if that target rejects the property.
        /// </summary>
        private bool PreLoadConfigItem(string p, ConfigItem item, ref bool bTraceNetwork, ref bool timeChanged, ref byte[] newSchema, ref byte[] newSchemaRSS, ref bool restart, ref bool modbusSlaveRestart, ref SchemaConfiguration schemaConfig)
        {
            // Items addressed to the schema's own control-system GUID are schema-wide settings and
            // always count as loaded.
            if (this.schema.ControlSystemGuid == p)
            {
                ConfigSchema(item, ref bTraceNetwork, ref timeChanged, ref newSchema, ref newSchemaRSS, ref restart, ref modbusSlaveRestart, ref schemaConfig);
            }
            else
            {
                // When the function block changes, the port and connector caches are cleared
                // because they belong to the previous block. This is also why the port cache below
                // only needs to compare FBAddress.
                if (this.lastFB == null || this.lastFB.Guid != p)
                {
                    lastPC = null;
                    lastP = null;

                    lastFB = this.schema.FunctionBlock.FindFBGuid(p);
                }

                if (lastFB == null)
                {
                    // An unknown GUID leaves lastFB null, so the next item repeats the lookup
                    // instead of using a stale block.
                    MsgMfc.SendMessage(this.schema, SystemMessageId.LoadConfigPackError, p, string.Empty);
                    return false;
                }

                if (item.FBAddress == 0xFFFF)
                {
                    ConfigFB(item, lastFB);
                    return true;
                }

                // Port ist aus dem zuletzt geladenen FB laden wenn es gleich ist
                if (this.lastP == null || this.lastP.FBAddress != item.FBAddress)
                {
                    // A new port invalidates the connector cache, since connector IDs are only
                    // unique within one port.
                    lastPC = null;
                    lastP = lastFB.FindFBAddress(item.FBAddress);
                }
                if (lastP == null)
                {
                    MsgMfc.SendMessage(this.schema, SystemMessageId.ConfigPackLoaderPortNotFound, item.FBAddress.ToString(), p);
                    return false;
                }

                if (item.ConnectorID == 0xFF)
                {
                    ConfigPortBase(item, lastP);
                    return true;
                }

                if (this.lastPC == null || this.lastPC.ConID != item.ConnectorID)
                {
                    // Reuses the cached connector only when its ConID matches; otherwise it
                    // searches the current port.
                    lastPC = lastP.FindConnector(item.ConnectorID);
                }

                if (lastPC == null)
                {
                    MsgMfc.SendMessage(this.schema, SystemMessageId.ConfigPackLoaderConnectorNotFound, item.ConnectorID.ToString(), item.FBAddress.ToString(), p);
                    return false;
                }

                if (item.ConnectionID == 0xFFFF)
                {
                    // During LoadFlashConfigPack, connectors not marked Send2Flash ignore stored
                    // values; returning false also keeps the item out of the re-enqueued flash
                    // pack.
                    if (saveFlashAllways && !lastPC.Send2Flash)
                    {
                        return false;
                    }
                    ConfigPortConnector(item, lastPC);
                    return true;
                }

                PortConnectionMfc portCon = null;
                // A connector without a sink list is treated the same as one whose list lacks the
                // connection ID, and the not-found message is sent.
                if (lastPC.SinkConnectionList != null)
                {
                    portCon = lastPC.SinkConnectionList.FindByConnectionId(item.ConnectionID);
                }
                if (portCon == null)
                {
                    MsgMfc.SendMessage(this.schema, SystemMessageId.ConfigPackLoaderConnectionNotFound, item.ConnectionID.ToString(), item.ConnectorID.ToString(), item.FBAddress.ToString(), p);
                    return false;
                }


                // Only sink connections are addressable here; the lookup above never searches
                // other connection lists.
                ConfigPortConnection(item, portCon);

            }
            return true;
        }

        /// <summary>
        /// Deserializes a byte and, when the loader was built with messaging on, reports it as
        /// Changed on the given object. The cast unboxes the serializer result, so a value of
        /// another boxed type throws InvalidCastException and the item is skipped by the caller's
        /// catch.
        /// </summary>
        private byte ConfigPortMode(ConfigItem item, object p)
        {
            byte b = (byte)serializer.DeSerialize(item.Value, typeof(byte));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Same as the two-argument overload, except that the Changed message also needs
        /// sendMessage to be true; both flags must be set.
        /// </summary>
        private byte ConfigPortMode(ConfigItem item, object p, bool sendMessage)
        {
            byte b = (byte)serializer.DeSerialize(item.Value, typeof(byte));
            if (this.sendMessages & sendMessage)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Defaults to sending the Changed message, subject to the loader-wide sendMessages switch.
        /// </summary>
        private bool ConfigBoolean(ConfigItem item, object p)
        {
            return ConfigBoolean(item, p, true);
        }

        /// <summary>
        /// Deserializes a bool; the message is sent only when both the caller's sendMessage and the
        /// loader's sendMessages are true.
        /// </summary>
        private bool ConfigBoolean(ConfigItem item, object p, bool sendMessage)
        {
            bool b = (bool)serializer.DeSerialize(item.Value, typeof(bool));
            if (sendMessage && this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes a ushort. Apart from port types it is also used for ErrorLimit, ClientPort
        /// and the message item type masks.
        /// </summary>
        private ushort ConfigPortType(ConfigItem item, object p)
        {
            ushort b = (ushort)serializer.DeSerialize(item.Value, typeof(ushort));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Defaults to sending the Changed message; used for all interval-style settings.
        /// </summary>
        private uint ConfigUint(ConfigItem item, object p)
        {
            return ConfigUint(item, p, true);
        }

        /// <summary>
        /// Deserializes a uint; GetHistoryInterval1 passes false so its value is echoed through
        /// SendVisual instead of a Changed message.
        /// </summary>
        private uint ConfigUint(ConfigItem item, object p, bool sendMessage)
        {
            uint b = (uint)serializer.DeSerialize(item.Value, typeof(uint));
            if (sendMessage && this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Defaults to sending the Changed message; used for the bus slave address and the module
        /// assignment code.
        /// </summary>
        private ulong ConfigULong(ConfigItem item, object p)
        {
            return ConfigULong(item, p, true);
        }

        /// <summary>
        /// Deserializes a ulong, with the message controlled by both flags.
        /// </summary>
        private ulong ConfigULong(ConfigItem item, object p, bool sendMessage)
        {
            ulong b = (ulong)serializer.DeSerialize(item.Value, typeof(ulong));
            if (sendMessage && this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes an int; used for the retry counters, which are the only signed settings
        /// here.
        /// </summary>
        private int ConfigInt(ConfigItem item, object p)
        {
            int b = (int)serializer.DeSerialize(item.Value, typeof(int));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes a DateTime and always reports it when messaging is on; the Time case
        /// depends on this value for ChangeTime.
        /// </summary>
        private DateTime ConfigDateTime(ConfigItem item, object p)
        {
            DateTime b = (DateTime)serializer.DeSerialize(item.Value, typeof(DateTime));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes a DoubleN, the type used for connector values and connection mode limits.
        /// </summary>
        private DoubleN ConfigDoubleN(ConfigItem item, object p)
        {
            DoubleN b = (DoubleN)serializer.DeSerialize(item.Value, typeof(DoubleN));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Variant for connector values where the Changed message must be suppressed, as for
        /// history and database ports.
        /// </summary>
        private DoubleN ConfigDoubleN(ConfigItem item, object p, bool sendMessage)
        {
            DoubleN b = (DoubleN)serializer.DeSerialize(item.Value, typeof(DoubleN));
            if (this.sendMessages & sendMessage)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes a plain double; used for connector Min/Max and for longitude and latitude.
        /// </summary>
        private double ConfigDouble(ConfigItem item, object p)
        {
            double b = (double)serializer.DeSerialize(item.Value, typeof(double));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Deserializes a string. The message text is built from the deserialized value itself.
        /// </summary>
        private string ConfigString(ConfigItem item, object p)
        {
            string b = (string)serializer.DeSerialize(item.Value, typeof(string));
            if (this.sendMessages)
            {
                MsgMfc.SendMessage(p, SystemMessageId.Changed, item.Property.ToString(), b.ToString());
            }
            return b;
        }

        /// <summary>
        /// Applies a schema-wide property. Most cases assign a schema member; several then echo the
        /// new value back through Packs.SendVisual under the control-system GUID. Effects the
        /// caller must act on are returned through the ref parameters.
        /// </summary>
        void ConfigSchema(ConfigItem item, ref bool bTraceNetwork, ref bool timeChanged, ref byte[] newSchema, ref byte[] newSchemaRSS, ref bool restart, ref bool modbusSlaveRestart, ref SchemaConfiguration schemaConfig)
        {
            ConfigProperties confProp = item.Property;
            switch (confProp)
            {
                case ConfigProperties.Value:
                    // A byte value of 1 requests a full visualization pack; other values do
                    // nothing, and no Changed message is sent.
                    if (ConfigPortMode(item, this.schema, false) == 1) this.schema.SendFullVisualizationPack = true;
                    break;
                case ConfigProperties.TracePorts:
                    // The value is echoed from the schema property after assignment, so the visual
                    // pack carries what was actually stored.
                    this.schema.Trace = ConfigBoolean(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.TracePorts, serializer.SerializeBool(this.schema.Trace), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.TraceComPort:
                    this.schema.TraceComPorts = ConfigBoolean(item, this.schema);
                    // The trace flag is pushed to every com port and, when present, to the Modbus
                    // slave so that all serial channels follow one setting.
                    foreach (IComPortMfc cp in this.schema.ComPorts)
                    {
                        cp.Trace = this.schema.TraceComPorts;
                    }
                    if (this.schema.ModbusSlave != null)
                    {
                        this.schema.ModbusSlave.Trace = this.schema.TraceComPorts;
                    }
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.TraceComPort, serializer.SerializeBool(this.schema.TraceComPorts), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.TraceQueues:
                    bool tq = ConfigBoolean(item, this.schema);
                    // Queue tracing is switched both through a command-queue task and on the logic
                    // queue, so both receive the same flag.
                    if (tq) this.schema.DoCommandQueueTask(Communication.Interfaces.CommandQueueTask.TraceOn, null);
                    else this.schema.DoCommandQueueTask(Communication.Interfaces.CommandQueueTask.TraceOff, null);
                    Processor.LogicQueue.Trace = tq;
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.TraceQueues, serializer.SerializeBool(tq), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.TraceNetwork:
                    // Only reported to the caller through bTraceNetwork; nothing in the schema is
                    // changed here.
                    bTraceNetwork = ConfigBoolean(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.TraceNetwork, serializer.SerializeBool(bTraceNetwork), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.ActivateWatchdog:
                    this.schema.ActivateWatchdog = ConfigBoolean(item, this.schema);
                    break;
                case ConfigProperties.ActivateWatchdogInterval:
                    this.schema.ActivateWatchdogInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.ErrorLimit:
                    this.schema.ErrorLimit = ConfigPortType(item, this.schema);
                    break;
                case ConfigProperties.SchemaLoadInterval:
                    this.schema.SchemaLoadInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.SendHistory2Offline:
                    this.schema.SendHistory2Offline = ConfigBoolean(item, this.schema);
                    break;
                case ConfigProperties.SendHistory2Online:
                    // The Changed message for this flag is sent only while schema tracing is on.
                    this.schema.SendHistory2Online = ConfigBoolean(item, this.schema, this.schema.Trace);
                    break;
                case ConfigProperties.SendMessage2Offline:
                    this.schema.SendMessage2Offline = ConfigBoolean(item, this.schema);
                    break;
                case ConfigProperties.SendMessage2Online:
                    this.schema.SendMessage2Online = ConfigBoolean(item, this.schema);
                    break;
                case ConfigProperties.SendVisual2Offline:
                    this.schema.SendVisual2Offline = ConfigBoolean(item, this.schema);
                    break;
                case ConfigProperties.SendVisual2Online:
                    this.schema.SendVisual2Online = ConfigBoolean(item, this.schema, this.schema.Trace);
                    break;
                // These limits are accepted without effect. Listing them keeps them from raising
                // the invalid-property message, and because they appear in ConfigProperty they are
                // still stored for flash.
                case ConfigProperties.DataItemsLimitVisualOffline:
                    break;
                case ConfigProperties.DataItemsLimitVisualOnline:
                    break;
                case ConfigProperties.DataItemsLimitHistoryOffline:
                    break;
                case ConfigProperties.PollingInterval:
                    break;
                case ConfigProperties.DataItemsLimitHistoryOnline:
                    this.schema.Packs.OnlineHistoryPack.DataItemsLimit = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.OfflineMessageItemTypes:
                    // The ushort is truncated to its low byte before the enum cast; for example
                    // 259 becomes 3.
                    this.schema.Packs.OfflineMessagePack.MessageItemTypes = (ResultTypes)(byte)ConfigPortType(item, this.schema);
                    break;
                case ConfigProperties.OnlineMessageItemTypes:
                    this.schema.Packs.OnlineMessagePack.MessageItemTypes = (ResultTypes)(byte)ConfigPortType(item, this.schema);
                    break;
                case ConfigProperties.ClientHostname:
                    this.schema.ClientHostname = ConfigString(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.ClientHostname, serializer.SerializeString(this.schema.ClientHostname), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.ClientPort:
                    this.schema.ClientPort = ConfigPortType(item, this.schema);
                    break;
                case ConfigProperties.ClientRequestInterval:
                    this.schema.ClientRequestInterval = ConfigUint(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.ClientRequestInterval, serializer.SerializeUint(this.schema.ClientRequestInterval), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.ReactivateInterval:
                    this.schema.ReactivateInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.RetriesUntilError:
                    this.schema.RetriesUntilError = ConfigInt(item, this.schema);
                    break;
                case ConfigProperties.RetriesUntilWarning:
                    this.schema.RetriesUntilWarning = ConfigInt(item, this.schema);
                    break;
                case ConfigProperties.OnlineHistoryInterval:
                    this.schema.OnlineHistoryInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.OnlineMessageInterval:
                    this.schema.OnlineMessageInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.OnlineVisualInterval:
                    this.schema.OnlineVisualInterval = ConfigUint(item, this.schema);
                    break;
                case ConfigProperties.NtpServer:
                    this.schema.NtpServer = ConfigString(item, this.schema);
                    break;
                case ConfigProperties.ActivateNtp:
                    this.schema.ActivateNtp = ConfigBoolean(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.ActivateNtp, serializer.SerializeBool(this.schema.ActivateNtp), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.Time:
                    // The new time is applied through ChangeTime, flagged for the caller and
                    // echoed as a serialized DateTime.
                    DateTime time = ConfigDateTime(item, this.schema);
                    LogMfc.Debug("time setzen: " + time.ToString());
                    this.schema.ChangeTime(time);
                    timeChanged = true;
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.Time, serializer.SerializeDateTime(time), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.Restart:
                    // Only flags the request; the caller performs the restart.
                    restart = true;
                    break;
                case ConfigProperties.ServiceModus:
                    // True starts CancelMF.bat from the working directory when the file exists.
                    // False runs the framework executable twice, first with argument RB and then
                    // with MF, waiting for each to exit. The lock is held the whole time, so other
                    // loaders wait too.
                    if (ConfigBoolean(item, this.schema))
                    {
                        LogMfc.Debug("Switch to Serviceversion");
                        // Switch Service Version
                        try
                        {
                            if (File.Exists(@"CancelMF.bat"))
                            {
                                Process.Start(@"CancelMF.bat");
                            }
                        }
                        catch (Exception ex) { LogMfc.Debug("ConfigLoader: Service Starten nicht möglich: " + ex.Message + "\r\n" + ex.StackTrace); }
                    }
                    else
                    {
                        LogMfc.Debug("Switch to default version");
                        // Switch Service Version
                        try
                        {
                            string pr = @"Lorralor.Assemble.Framework.VCMon4.exe";
                            string arg = @"RB";
                            string v = "runas";
                            ProcessStartInfo startInfo1 = new ProcessStartInfo()
                            { UseShellExecute = false, FileName = pr, Arguments = arg, Verb = v };
                            using (Process p1 = Process.Start(startInfo1))
                            {
                                p1.WaitForExit();
                            }
                        }
                        catch (Exception ex) { LogMfc.Debug("ConfigLoader: Service Starten nicht möglich (1): " + ex.Message + "\r\n" + ex.StackTrace); }
                        // Kept in its own try block so that a failed first run does not prevent
                        // the second one.
                        try
                        {
                            string pr = @"Lorralor.Assemble.Framework.VCMon4.exe";
                            string arg = @"MF";
                            string v = "runas";
                            ProcessStartInfo startInfo1 = new ProcessStartInfo()
                            { UseShellExecute = false, FileName = pr, Arguments = arg, Verb = v };
                            using (Process p1 = Process.Start(startInfo1))
                            {
                                p1.WaitForExit();
                            }
                        }
                        catch (Exception ex) { LogMfc.Debug("ConfigLoader: Service Starten nicht möglich (2): " + ex.Message + "\r\n" + ex.StackTrace); }
                    }
                    break;
                case ConfigProperties.Visualization:
                    // Releasing item.Value lets the large array be reclaimed. CompactOnce makes
                    // the next blocking full collection also compact the large object heap, and
                    // the forced collection right after triggers it. The stored visualization date
                    // is then sent to the offline pack.
                    ModulIO.SaveVisualization(item.Value);
                    item.Value = null;
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();
                    DateTime d = ModulIO.GetVisualizationDate();
                    schema.Packs.SendVisualOffline(new DataItem(ConfigProperties.VisualizationDate, serializer.SerializeDateTime(d), schema.ControlSystemGuid));
                    break;
                case ConfigProperties.SchemaRSS:
                    // The bytes are handed to the caller, and the item drops its reference; the
                    // array stays alive through newSchemaRSS while other garbage is collected.
                    newSchemaRSS = item.Value;
                    item.Value = null;
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();
                    break;
                case ConfigProperties.SchemaMF:
                    // Same hand-over as SchemaRSS, but into newSchema for the caller.
                    newSchema = item.Value;
                    item.Value = null;
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();
                    break;
                case ConfigProperties.Firmware:
                    LogMfc.Debug("firmware: size: " + item.Value.Length.ToString() + "byte");
                    try
                    {
                        // The directory is created before writing. The one-byte ready file is
                        // written only after the firmware file and the memory release have
                        // succeeded; any exception is logged and the ready file is not written.
                        string path = Path.GetDirectoryName(FlashMfc.FirmwareUpdateFileName);
                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                        File.WriteAllBytes(FlashMfc.FirmwareUpdateFileName, item.Value);
                        item.Value = null;
                        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                        GC.WaitForPendingFinalizers();
                        File.WriteAllBytes(FlashMfc.FirmwareUpdateReadyFileName, new byte[] { 1 });
                    }
                    catch (Exception ex) { LogMfc.DebugExc("firmware", ex); }
                    break;
                case ConfigProperties.BusSlaveAddress:
                    // Each bus slave setting is stored, echoed and flags modbusSlaveRestart so the
                    // caller restarts the slave with the new parameters.
                    this.schema.ModbusSlaveAddress = ConfigULong(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.BusSlaveAddress, serializer.SerializeUlong(this.schema.ModbusSlaveAddress), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    modbusSlaveRestart = true;
                    break;
                case ConfigProperties.BusSlaveBaudRate:
                    this.schema.ModbusSlaveBaudRate = ConfigUint(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.BusSlaveBaudRate, serializer.SerializeUint(this.schema.ModbusSlaveBaudRate), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    modbusSlaveRestart = true;
                    break;
                case ConfigProperties.BusSlaveComPort:
                    this.schema.ModbusSlaveComPort = ConfigString(item, this.schema);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.BusSlaveComPort, serializer.SerializeString(this.schema.ModbusSlaveComPort), this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    modbusSlaveRestart = true;
                    break;
                case ConfigProperties.SchemaConfiguration:
                    // Deserializes into the caller's schemaConfig object, which LoadConfigPack
                    // then stores in FlashConfigPack. The raw bytes are echoed before item.Value
                    // is cleared, so this order must be kept.
                    serializer.DeSerialize(item.Value, schemaConfig);
                    this.schema.UpdateConfiguration(schemaConfig);
                    this.schema.Packs.SendVisual(new DataItem(ConfigProperties.SchemaConfiguration, item.Value, this.schema.ControlSystemGuid), DateTime.Now.Ticks);
                    item.Value = null;
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();
                    break;
                case ConfigProperties.KeepConfig:
                    // Sets a process-wide flag rather than a schema member.
                    GlobalsMfc.KeepConfig = true;
                    break;
                case ConfigProperties.Longitude:
                    this.schema.Longitude = ConfigDouble(item, this.schema);
                    break;
                case ConfigProperties.Latitude:
                    this.schema.Latitude = ConfigDouble(item, this.schema);
                    break;
                default:
                    // Unknown schema properties are reported, but PreLoadConfigItem still returns
                    // true for them.
                    MsgMfc.SendMessage(this.schema, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    break;
            }
        }

        /// <summary>
        /// Applies a property addressed to a whole function block. Only the four listed properties
        /// are accepted; anything else produces an invalid-property message on the block.
        /// </summary>
        void ConfigFB(ConfigItem item, FunctionBlockMfc fb)
        {
            ConfigProperties prop = item.Property;
            switch (prop)
            {
                case ConfigProperties.TracePorts:
                    fb.Trace = ConfigBoolean(item, fb);
                    break;
                case ConfigProperties.FreigabeExt:
                    fb.FreigabeExt = ConfigBoolean(item, fb);
                    break;
                case ConfigProperties.Modus:
                    fb.Modus = ConfigPortMode(item, fb);
                    break;
                case ConfigProperties.Name:
                    fb.Name = ConfigString(item, fb);
                    break;
                default:
                    MsgMfc.SendMessage(fb, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    break;
            }
        }

        /// <summary>
        /// Applies a property addressed to one port. Some cases act only on EnOcean ports, and
        /// several echo their result through a visual pack.
        /// </summary>
        void ConfigPortBase(ConfigItem item, PortBaseMfc p)
        {
            ConfigProperties confProp = item.Property;
            switch (confProp)
            {
                case ConfigProperties.TracePorts:
                    p.Trace = ConfigBoolean(item, p);
                    // For EnOcean ports the trace flag is also copied to the module's com port,
                    // but only when that com port is an EnoceanComPort.
                    EnoceanPortMfc enoceanPortTrace = p as EnoceanPortMfc;
                    if (enoceanPortTrace != null && enoceanPortTrace.Modul != null && enoceanPortTrace.Modul.ComPort != null)
                    {
                        EnoceanComPort com = enoceanPortTrace.Modul.ComPort as EnoceanComPort;
                        if (com != null)
                        {
                            com.Trace = p.Trace;
                        }
                    }
                    break;
                case ConfigProperties.FreigabeExt:
                    p.FreigabeExt = ConfigBoolean(item, p);
                    break;
                case ConfigProperties.Config:
                    // The config type is stored first; ports derived from BasicPortBaseMfc then
                    // rebuild their configuration from it.
                    p.ConfigType = ConfigPortMode(item, p);
                    if (p is BasicPortBaseMfc)
                    {
                        (p as BasicPortBaseMfc).SetPortConfig();
                    }
                    break;
                case ConfigProperties.Modus:
                    // The mode goes through SetCurrentPortMode rather than a plain property
                    // assignment.
                    p.SetCurrentPortMode(ConfigPortMode(item, p));
                    break;
                case ConfigProperties.FreigabeErr:
                    p.FreigabeErr = ConfigBoolean(item, p);
                    break;
                case ConfigProperties.GetValueInterval:
                    p.GetValueInterval = ConfigUint(item, p);
                    // The echo is addressed by the port's function block GUID and port address.
                    p.FunctionBlock.Packs.SendVisual(new DataItem(ConfigProperties.GetValueInterval, serializer.SerializeUint(p.GetValueInterval), p.FunctionBlock.Guid, p.FBAddress), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.TeachInOut:
                    // The report state stays None unless several conditions all hold: the port is
                    // an EnOcean port, its module type is 105, its config type passes IsSMACK or
                    // IsTEACHIN, and the module's com port is an EnoceanComPort. In that case true
                    // starts a teach-in and false starts a teach-out, and the call result selects
                    // Active or Failure.
                    bool t = ConfigBoolean(item, p);
                    EnoceanPortMfc port = p as EnoceanPortMfc;
                    TeachInStates reportState = TeachInStates.None;

                    if (port != null && port.Modul.ModulType == 105)
                    {
                        if (EnoceanPortMfc.IsSMACK(port.ConfigType) || EnoceanPortMfc.IsTEACHIN(port.ConfigType))
                        {
                            EnoceanComPort comPort = port.Modul.ComPort as EnoceanComPort;
                            if (comPort != null)
                            {
                                bool ret = false;
                                if (t)
                                {
                                    LogMfc.Debug("Teach In " + port.Name + ", " + port.GetModulInfo() + " starten...");
                                    // The module address is cast to byte, so only its low eight
                                    // bits are passed.
                                    ret = comPort.TeachInOneEVC((byte)port.Modul.Address, port, null);
                                }
                                else
                                {
                                    LogMfc.Debug("Teach Out " + port.Name + ", " + port.GetModulInfo() + " starten...");
                                    ret = comPort.TeachOutOneSmackEVC((byte)port.Modul.Address, port);
                                }
                                if (ret)
                                {
                                    reportState = TeachInStates.Active;
                                }
                                else
                                {
                                    reportState = TeachInStates.Failure;
                                }
                            }
                            else
                            {
                                LogMfc.Debug("Kann Teach starten, ComPort des Moduls ist kein EnOcean Port.");
                            }
                        }
                    }

                    // The report is always sent, even as None, and it is addressed to the
                    // control-system GUID rather than to the port's function block.
                    schema.Packs.SendVisual(new DataItem(
                        ConfigProperties.TeachInOut,
                        serializer.SerializeByte((byte)reportState),
                        schema.ControlSystemGuid
                        ), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.ModulAssignment:
                    // Acts only on EnOcean ports whose module type is 105; for other ports the
                    // value is deserialized and reported but otherwise ignored.
                    ulong md = ConfigULong(item, p);
                    EnoceanPortMfc port1 = p as EnoceanPortMfc;
                    if (port1 != null && port1.Modul.ModulType == 105)
                    {
                        LogMfc.Debug("Change Module assignment of Port: " + md.ToString() + " in " + p.FunctionBlock.Guid + " " + p.FBAddress.ToString());
                        // Integer division drops the last two decimal digits: md 12345 gives pos
                        // 123, which becomes the port's sender ID.
                        uint pos = (uint)(md / 100);
                        port1.SenderID = EnoceanId.FromUint(pos);

                        AnyModulMfc m = p.FunctionBlock.Schema.FindModul(p);
                        // The null checks here only write log lines; they do not stop the steps
                        // that follow.
                        if (m == null)
                        {
                            LogMfc.Debug("EnoceanPort Module Assignment: m == null");
                        }
                        if (p.FunctionBlock == null)
                        {
                            LogMfc.Debug("EnoceanPort Module Assignment: p.FunctionBlock == null");
                        }
                        else if (p.FunctionBlock.Packs == null)
                        {
                            LogMfc.Debug("EnoceanPort Module Assignment: p.FunctionBlock.Packs == null");
                        }
                        // The com port is reinitialized only when the module was found and its com
                        // port is an EnoceanComPort; the port's own InitializePort runs in every
                        // case.
                        if (m != null && m.ComPort != null && m.ComPort is EnoceanComPort)
                        {
                            (m.ComPort as EnoceanComPort).InitializePort(port1);
                        }

                        p.InitializePort();
                        p.FunctionBlock.Packs.SendVisual(new DataItem(ConfigProperties.ModulAssignment, serializer.SerializeUlong(md), p.FunctionBlock.Guid, p.FBAddress), DateTime.Now.Ticks);

                        LogMfc.Debug("Changed Module assignment of Port: " + md.ToString() + " in " + p.FunctionBlock.Guid + " " + p.FBAddress.ToString());
                    }
                    break;
                case ConfigProperties.PortConfig:
                    // The raw bytes are passed unchanged to the port's own loader.
                    p.LoadConfig(item.Value);
                    break;
                case ConfigProperties.TimetableRequest:
                    // Two-level deserialization: the outer pack carries the prefix, device, method
                    // and timestamp, and its Value holds the serialized timetable.
                    TimetablePack timetablePack = TimetablePack.DeSerialize(serializer, item.Value);
                    Timetable requestedTimetable = Timetable.DeSerialize(serializer, timetablePack.Value);
                    // A timetable without its own device name takes the pack's device, which then
                    // also determines the file name.
                    if (string.IsNullOrEmpty(requestedTimetable.Device)) requestedTimetable.Device = timetablePack.Device;
                    string filename = TimetableManager.GetTimetableFilename(timetablePack.Prefix, requestedTimetable.Device, timetablePack.Method);
                    // SaveTimetable writes problems into this builder, which is only logged; the
                    // reply below is sent even when errors were collected.
                    StringBuilder error = new StringBuilder();
                    TimetableManager.SaveTimetable(requestedTimetable, error, filename, p, p.Trace);
                    LogMfc.Debug("EnOcean5ValuesOut: Timetables gespeichert: " + error.ToString() + ", " + p.Name + ", " + filename);
                    // Replies with the pack's UpdatedOnUtc, addressed to the port's function block
                    // and port address.
                    this.schema.Packs.SendVisual(new DataItem(
                        ConfigProperties.TimetablesDateTime,
                        serializer.SerializeDateTime(timetablePack.UpdatedOnUtc),
                        p.FunctionBlock.Guid,
                        p.FBAddress
                        ), DateTime.Now.Ticks);

                    break;
                default:
                    MsgMfc.SendMessage(p, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    break;
            }
        }

        /// <summary>
        /// Applies a property addressed to one connector. After the switch it marks the item for
        /// temporary saving when the connector is not persisted by its own settings.
        /// </summary>
        void ConfigPortConnector(ConfigItem item, PortConnector pc)
        {
            ConfigProperties confProp = item.Property;
            switch (confProp)
            {
                case ConfigProperties.DecimalPlaces:
                    // Each of DecimalPlaces, Min and Max keeps the other current values and
                    // replaces only its own argument.
                    byte dp = ConfigPortMode(item, pc);
                    pc.SetValueTypeOrLimits(pc.ValueType, pc.Min, pc.Max, dp, false);
                    break;
                case ConfigProperties.GetHistoryInterval1:
                    // The live path assigns the interval and echoes it; the flash path uses
                    // SetHistoryIntervalFromFlash without an echo. The Changed message is
                    // suppressed in both paths.
                    if (this.sendMessages)
                    {
                        pc.GetHistoryInterval1 = ConfigUint(item, pc, false);
                        pc.Port.FunctionBlock.Packs.SendVisual(new DataItem(ConfigProperties.GetHistoryInterval1, serializer.SerializeUint(pc.GetHistoryInterval1), pc.Port.FunctionBlock.Guid, pc.Port.FBAddress, pc.ConID), DateTime.Now.Ticks);
                    }
                    else
                    {
                        pc.SetHistoryIntervalFromFlash(ConfigUint(item, pc, false));
                    }
                    break;
                case ConfigProperties.GetHistoryInterval2:
                    pc.GetHistoryInterval2 = ConfigUint(item, pc);
                    pc.Port.FunctionBlock.Packs.SendVisual(new DataItem(ConfigProperties.GetHistoryInterval2, serializer.SerializeUint(pc.GetHistoryInterval2), pc.Port.FunctionBlock.Guid, pc.Port.FBAddress, pc.ConID), DateTime.Now.Ticks);
                    break;
                case ConfigProperties.GetVisualInterval:
                    pc.GetVisualInterval = ConfigUint(item, pc);
                    break;
                case ConfigProperties.IsExternChangeable:
                    pc.IsExternChangeable = ConfigBoolean(item, pc);
                    break;
                case ConfigProperties.Send2Flash:
                    pc.Send2Flash = ConfigBoolean(item, pc);
                    break;
                case ConfigProperties.Max:
                    double max = ConfigDouble(item, pc);
                    pc.SetValueTypeOrLimits(pc.ValueType, pc.Min, max, pc.DecimalPlaces, false);
                    break;
                case ConfigProperties.Min:
                    double min = ConfigDouble(item, pc);
                    pc.SetValueTypeOrLimits(pc.ValueType, min, pc.Max, pc.DecimalPlaces, false);
                    break;
                case ConfigProperties.Value:
                    // configureFlash is raised when the connector persists values or its port
                    // lacks FreigabeExt, which makes LoadConfigPack return true.
                    if (pc.Send2Flash || !pc.Port.FreigabeExt)
                    {
                        configureFlash = true;
                    }

                    DoubleN d;
                    // History ports other than connectors 1 and 2, and database ports, take values
                    // silently; all other connectors report the change.
                    if (pc.Port.PortType == PortTypes.History && pc.ConID != 2 && pc.ConID != 1)
                    {
                        d = ConfigDoubleN(item, pc, false);
                    }
                    else if (pc.Port is DatabasePortBaseMfc)
                    {
                        d = ConfigDoubleN(item, pc, false);
                    }
                    else
                    {
                        d = ConfigDoubleN(item, pc);
                    }
                    // A nonzero item mode that differs from the function block's current mode
                    // stores the value in that mode's slot. Example: block mode 1 and item mode 2
                    // update slot 2 only, while item mode 0 or 1 sets the live value with the
                    // current ticks.
                    if (item.Modus > 0 && item.Modus != pc.Port.FunctionBlock.Modus)
                    {
                        pc.GetModusValue(item.Modus).Value = d;
                    }
                    else
                    {
                        pc.SetValueFromFlash(d, DateTime.Now.Ticks);
                    }
                    break;
                default:
                    MsgMfc.SendMessage(pc, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    break;
            }
            // Applies to every property, including unknown ones: when neither Send2Flash nor
            // FreigabeExt is set, the item is flagged so LoadConfigPack enqueues it for flash.
            if (!pc.Send2Flash && !pc.Port.FreigabeExt)
            {
                item.SaveTemporaryForFreigabe = true;
            }
        }

        /// <summary>
        /// Applies the mode properties of a single sink connection; unknown properties are reported
        /// on the connection.
        /// </summary>
        void ConfigPortConnection(ConfigItem item, PortConnectionMfc p)
        {
            ConfigProperties confProp = item.Property;
            switch (confProp)
            {
                case ConfigProperties.DirectMove:
                    // Each case sets one field of ModeProp and leaves the others unchanged.
                    p.ModeProp.DirectMove = ConfigBoolean(item, p);
                    break;
                case ConfigProperties.EmptyValue:
                    p.ModeProp.EmptyValue = ConfigDoubleN(item, p);
                    break;
                case ConfigProperties.FromMaxValue:
                    p.ModeProp.FromMaxValue = ConfigDoubleN(item, p);
                    break;
                case ConfigProperties.FromMinValue:
                    p.ModeProp.FromMinValue = ConfigDoubleN(item, p);
                    break;
                case ConfigProperties.ToMaxValue:
                    p.ModeProp.ToMaxValue = ConfigDoubleN(item, p);
                    break;
                case ConfigProperties.ToMinValue:
                    p.ModeProp.ToMinValue = ConfigDoubleN(item, p);
                    break;
                default:
                    MsgMfc.SendMessage(p, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    break;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Clears the references so the schema and serializer can be released; the lookup caches
        /// and the lock object are not cleared.
        /// </summary>
        public void Dispose()
        {
            _configPack = null;
            schema = null;
            serializer = null;
        }

        #endregion
    }
}
