using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.MQTT;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Velvodor.MQTTBase;
using Velvodor.MQTTPorts;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	/// <summary>
	/// MQTT items of a device (Config): each item has ItemCount connectors, numbered from
	/// FirstConID on in item order. Output items are received on MainTopic + SubscribePath, input
	/// items are sent on MainTopic + PublishPath when the logic changes them. ConfigType picks the
	/// message format: 0 name/value list (HiveMQ), 1 device object received (ConImp), 2 device
	/// object sent (ConOut); the port's Name is the device. Current is on while data arrives;
	/// while the link is down the received items show CommunicationError.
	/// </summary>
	public class MQTTIOPortMfc : BasicPortBaseMfc, ISerializeMfc, ITimedGetValue
	{
		public const byte FirstConID = 32;
		private const byte CURRENTVERSION = 1;

		public PortConnector MainTopic;
		public PortConnector PublishPath;
		public PortConnector SubscribePath;
		public PortConnector TimetablePrefix;

		private MQTTIOPortConfig _config = new MQTTIOPortConfig();
		private readonly Dictionary<MQTTIOPortConfigItem, MQTTIOConnector> _items = new Dictionary<MQTTIOPortConfigItem, MQTTIOConnector>();
		private MQTTIODevice _device;

		public MQTTIOPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.MQTTIO)
		{
			Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
			Current.Send2Flash = false;
			MainTopic = new PortConnector(this, 10, false, false, new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, 0, 200));
			PublishPath = new PortConnector(this, 11, false, false, new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, 0, 200));
			SubscribePath = new PortConnector(this, 12, false, false, new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, 0, 200));
			TimetablePrefix = new PortConnector(this, 13, false, false, new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, 0, 200));
			ConnectorList.Add(Current);
			ConnectorList.Add(MainTopic);
			ConnectorList.Add(PublishPath);
			ConnectorList.Add(SubscribePath);
			ConnectorList.Add(TimetablePrefix);
		}

		public MQTTIOPortConfig Config
		{
			get { return _config; }
		}

		/// <summary>
		/// Takes the items and builds their connectors anew.
		/// </summary>
		public void LoadMQTTConfig(MQTTIOPortConfig config)
		{
			_config = config;
			foreach (PortConnectorEntry entry in ConnectorList.Values.Take(ConnectorList.Count).ToArray())
			{
				if (entry.Connector.ConID >= FirstConID)
				{
					PortConnector old = entry.Connector;
					DisposeConnector(ref old);
				}
			}
			_items.Clear();
			int conID = FirstConID;
			foreach (MQTTIOPortConfigItem item in _config.Items)
			{
				PortConnector[] connectors = new PortConnector[item.ItemCount];
				for (int i = 0; i < connectors.Length; i++)
				{
					connectors[i] = new PortConnector(this, (byte)conID++, item.IsInput, item.IsOutput, GetConnectorValues(item));
					ConnectorList.Add(connectors[i]);
				}
				_items[item] = new MQTTIOConnector(item, connectors);
			}
		}

		/// <summary>
		/// Text items (strings, timetables) take text; numbers keep the item's range and decimals.
		/// </summary>
		private static PortConnectorValues GetConnectorValues(MQTTIOPortConfigItem item)
		{
			switch (item.ItemType)
			{
				case MQTTIODataTypes.Type_String:
				case MQTTIODataTypes.Type_TagList:
				case MQTTIODataTypes.Type_Subscription:
				case MQTTIODataTypes.Type_Rest:
				case MQTTIODataTypes.Type_Reltimetable:
				case MQTTIODataTypes.Type_ReltimetableW3:
					return new PortConnectorValues(PortConnectorValueTypes.Zeichenkette, 0, item.Min, item.Max);
				case MQTTIODataTypes.Type_Boolean:
					return new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, item.Min, item.Max);
				default:
					return new PortConnectorValues(PortConnectorValueTypes.Double, item.DecimalPlaces, item.Min, item.Max);
			}
		}

		private static string GetText(PortConnector connector)
		{
			return connector.Value.HasValue ? connector.Value.ToString() : string.Empty;
		}

		/// <summary>
		/// Starts the device on the interface's broker connection.
		/// </summary>
		public override void SchemaStarted()
		{
			base.SchemaStarted();
			if (Modul == null || !(Modul.ComPort is MQTTComPort comPort) || comPort.MqttConnectInfos == null)
			{
				return;
			}
			switch (ConfigType)
			{
				case 1:
					_device = new MQTTConImp();
					break;
				case 2:
					_device = new MQTTConOut();
					break;
				default:
					_device = new MQTTHiveMQ();
					break;
			}
			_device.SubscribePath = GetText(SubscribePath);
			_device.PublishPath = GetText(PublishPath);
			_device.InputProperties = _items.Where(i => i.Key.IsOutput).ToDictionary(i => i.Key.ItemName, i => (IMQTTIOItem)i.Value);
			_device.OutputProperties = _items.Where(i => i.Key.IsInput).ToDictionary(i => i.Key.ItemName, i => (IMQTTIOItem)i.Value);
			_device.Topic = GetText(MainTopic);
			_device.DeviceID = Name;
			_device.DataReceived += OnDataReceived;
			MQTT_ClientInfos clientInfos = new MQTT_ClientInfos();
			clientInfos.SetDevice(_device);
			_device.SetClient(comPort.MqttConnectInfos, clientInfos);
			_device.SchemaStarted();
			if (Trace)
			{
				LogMfc.Debug(Name + ": MQTT " + _device.StatusInfo);
			}
		}

		public override void SchemaStopping()
		{
			if (_device != null)
			{
				_device.SchemaStopping();
				_device = null;
			}
			base.SchemaStopping();
		}

		private void OnDataReceived(object sender, EventArgs e)
		{
			Current.Value = Current.Max;
		}

		/// <summary>
		/// Refreshes the link state; while it is down the received items have no value.
		/// </summary>
		public override bool TimedGetValue()
		{
			if (_device != null && _device.IsConnected)
			{
				return base.TimedGetValue();
			}
			Current.Value = Current.Min;
			foreach (KeyValuePair<MQTTIOPortConfigItem, MQTTIOConnector> item in _items)
			{
				if (item.Key.IsOutput)
				{
					item.Value.CommunicationError();
				}
			}
			return base.TimedGetValue();
		}

		/// <summary>
		/// A value the logic gives an input item is sent.
		/// </summary>
		public override void ConnectorValueChanged(PortConnector connector)
		{
			base.ConnectorValueChanged(connector);
			if (_device == null || !connector.IsInput || connector.ConID < FirstConID)
			{
				return;
			}
			MQTTIOPortConfigItem item = _config.GetItemByConIndex(connector.ConID - FirstConID, out int subIndex);
			if (item != null && item.IsInput)
			{
				_device.SendItem(_items[item]);
			}
		}

		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The items come first, so that DeSerialize has built their connectors before the
			// base reads the connector values.
			stream.WriteByte(CURRENTVERSION);
			serializer.Serialize(stream, _config);
			base.Serialize(serializer, stream);
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte version = (byte)stream.ReadByte();
			if (version != CURRENTVERSION)
			{
				throw new NotSupportedException("MQTTIOPortMfc - Version: " + version.ToString());
			}
			MQTTIOPortConfig config = new MQTTIOPortConfig();
			serializer.DeSerialize(stream, config);
			LoadMQTTConfig(config);
			base.DeSerialize(serializer, stream);
		}

		public override void Dispose()
		{
			SchemaStopping();
			DisposeConnector(ref MainTopic);
			DisposeConnector(ref PublishPath);
			DisposeConnector(ref SubscribePath);
			DisposeConnector(ref TimetablePrefix);
			base.Dispose();
		}
	}
}
