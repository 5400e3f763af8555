using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Velvodor.MQTTBase;
using Xunit;

namespace Tests.MQTT
{
	/// <summary>
	/// The MQTT I/O port in a started schema (name/value list format on site/io/in and
	/// site/io/out): items received into connectors and sent from them, typed and range-checked.
	/// </summary>
	[Collection("MQTT")]
	public class MQTTIOPortTests
	{
		// Connectors: temp 32, pair 33 and 34, on 35, level 36, plan 37
		private const ushort Port = 7;

		private static void Until(Func<bool> condition) => Assert.True(TestSchema.WaitFor(condition, 4000));

		private static MQTTIOPortConfigItem Item(string name, MQTTIODataTypes type, bool input, ushort count = 1, double min = 0, double max = 1000)
		{
			MQTTIOPortConfigItem item = new MQTTIOPortConfigItem { ItemName = name, ItemType = type, IsInput = input, IsOutput = !input, ItemCount = count };
			item.InitMinMaxDecimal();
			// A timetable item keeps the limits set by InitMinMaxDecimal.
			if (type != MQTTIODataTypes.Type_Reltimetable)
			{
				item.Min = min;
				item.Max = max;
			}
			return item;
		}

		private static MqttSchema IOSchema(MqttTestBroker broker)
		{
			MqttSchema schema = new MqttSchema(broker, (fb, modul) =>
			{
				MQTTIOPortMfc port = MqttSchema.Add(new MQTTIOPortMfc(fb, Port) { Name = "io" }, modul, 0, null, null);
				port.MainTopic.Value = new DoubleN("site/io");
				port.SubscribePath.Value = new DoubleN("in");
				port.PublishPath.Value = new DoubleN("out");
				MQTTIOPortConfig config = new MQTTIOPortConfig();
				config.Items = new[]
				{
					Item("temp", MQTTIODataTypes.Type_Double, false, min: -50, max: 100),
					Item("pair", MQTTIODataTypes.Type_Int, false, count: 2),
					Item("on", MQTTIODataTypes.Type_Boolean, false, min: 0, max: 100),
					Item("level", MQTTIODataTypes.Type_Byte, true),
					Item("plan", MQTTIODataTypes.Type_Reltimetable, false)
				};
				port.LoadMQTTConfig(config);
			});
			// Waits until the logic queue is empty and the subscription has had time to settle
			// before anything is published.
			Assert.True(TestSchema.WaitFor(() => Processor.LogicQueue.Count == 0, 4000));
			System.Threading.Thread.Sleep(300);
			return schema;
		}

		[Fact]
		public void ItemsAreReceivedAndSentTypedAndClamped()
		{
			using var broker = new MqttTestBroker();
			using var schema = IOSchema(broker);

			broker.Publish("site/io/in", "[{\"n\":\"temp\",\"v\":21.5},{\"n\":\"pair\",\"v\":[5,2000]},{\"n\":\"on\",\"v\":true},{\"n\":\"plan\",\"v\":[[[0,60,5]]]}]");
			// For the Boolean item, true is written as its maximum of 100.
			Until(() => schema.Value(Port, 32) == 21.5 && schema.Value(Port, 35) == 100);
			Assert.Equal(5, schema.Value(Port, 33));
			// 2000 is above the maximum of 1000, so it is marked out of range, not clamped.
			Assert.Equal(NullReasons.ValueOutOfRange, schema.Connector(Port, 34).Value.NullReason);
			Until(() => schema.Value(Port, 1) > 0);
			Assert.EndsWith("1 entries saved", schema.Connector(Port, 37).Value.ToString());
			// [[[0,60,5]]] holds one entry with value 5. It is saved under Timetables, in a file
			// named from the topic and item.
			Assert.Contains("\"value\":5.0", File.ReadAllText(Path.Combine(FlashMfc.SchemaDirectoryName, "Timetables", "site-io_in_plan.json")));

			// 300 does not fit a byte, so it is sent as 255.
			schema.Connector(Port, 36).Value = 300;
			Until(() => Array.Exists(broker.Seen.ToArray(), m => m.Topic == "site/io/out" && m.Payload == "[{\"n\":\"level\",\"v\":255}]"));
		}

		[Fact]
		public void UnparsableMissingAndUnreachableValuesAreMarked()
		{
			using var broker = new MqttTestBroker();
			using var schema = IOSchema(broker);

			// "warm" does not parse as a double. The pair holds only one element, so its second
			// connector gets no value.
			broker.Publish("site/io/in", "[{\"n\":\"temp\",\"v\":\"warm\"},{\"n\":\"pair\",\"v\":[7]},{\"n\":\"on\",\"v\":true},{\"n\":\"plan\",\"v\":\"tomorrow\"}]");
			Until(() => schema.Value(Port, 35) == 100 && schema.Value(Port, 33) == 7);
			Assert.Equal(NullReasons.WriteValueFailed, schema.Connector(Port, 32).Value.NullReason);
			Assert.Equal(NullReasons.NoMQTTValue, schema.Connector(Port, 34).Value.NullReason);
			// a timetable item's format text is replaced by the parse error mark
			Assert.Equal(NullReasons.WriteValueFailed, schema.Connector(Port, 37).Value.NullReason);

			broker.StopServer();
			// Once the broker is gone, the connectors are marked with a communication error.
			Until(() => schema.Connector(Port, 33).Value.NullReason == NullReasons.CommunicationError);
			Assert.Equal(0, schema.Value(Port, 1));
		}
	}
}
