using System;
using System.IO;
using System.Reflection;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.MQTT;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Velvodor.MQTTBase;
using Xunit;

namespace Tests.MQTT
{
	/// <summary>
	/// MQTT ports in a started schema: one port per device type, fed by the broker.
	/// </summary>
	[Collection("MQTT")]
	public class MQTTPortTests
	{
		// Connector IDs of MQTTPortMfc.Connectors
		private const byte Current = 1, StatusInfo = 12, Voltage1 = 15, Current2 = 19, Current3 = 20, ActivePowerTotal = 22, ReactivePowerTotal = 24,
			ActivePower1 = 25, PowerFactor2 = 35, ActivePowerInput = 40, ActiveEnergyInput = 41, TemperatureC = 54, OutputStatus = 55, OutputRequest = 56;

		/// <summary>
		/// Fails the test if the condition is not met within 4 s, so a value that never arrives
		/// cannot pass unnoticed.
		/// </summary>
		private static void Until(Func<bool> condition) => Assert.True(TestSchema.WaitFor(condition, 4000));

		/// <summary>
		/// A schema with only the Shelly plug on port 3, returned once that port shows its
		/// subscription.
		/// </summary>
		private static MqttSchema PlugSchema(MqttTestBroker broker)
		{
			MqttSchema schema = new MqttSchema(broker, (fb, modul) => MqttSchema.Add(new MQTTPortMfc(fb, 3), modul, (byte)MQTTPortTypes.ShellyPlug, "shellies/plug1", "plug1"));
			schema.WaitSubscribed(3);
			return schema;
		}

		[Fact]
		public void EachDeviceTypeFillsItsConnectorsFromTheBroker()
		{
			using var broker = new MqttTestBroker();
			using var schema = new MqttSchema(broker, (fb, modul) =>
			{
				MqttSchema.Add(new MQTTPortMfc(fb, 1), modul, (byte)MQTTPortTypes.ShellyPro3EM, "pro3em", "em");
				MqttSchema.Add(new MQTTPortMfc(fb, 2), modul, (byte)MQTTPortTypes.ShellyPlusPlug, "plusplug", "0");
				MqttSchema.Add(new MQTTPortMfc(fb, 3), modul, (byte)MQTTPortTypes.ShellyPlug, "shellies/plug1", "plug1");
				MqttSchema.Add(new MQTTPortMfc(fb, 4), modul, (byte)MQTTPortTypes.EnergyRadar, "site/erm", "m1");
				MqttSchema.Add(new MQTTPortMfc(fb, 5), modul, (byte)MQTTPortTypes.SmartMeter, "site/sm", "sm1");
				MqttSchema.Add(new MQTTPortMfc(fb, 6), modul, (byte)MQTTPortTypes.Timetable, "site/plug1/tt", "Timetable");
			});
			// Published messages are not retained, so the broker would drop any message sent
			// before a port subscribes.
			schema.WaitSubscribed(1, 2, 3, 4, 5, 6);
			Assert.IsType<MQTTComPort>(GlobalsMfc.Schema.ComPorts[0]);
			Assert.True(GlobalsMfc.Schema.ComPorts[0].IsConnected);

			broker.Publish("pro3em/status/em:0", "{\"id\":0,\"a_voltage\":230.1,\"c_current\":1.5,\"total_act_power\":700.5,\"b_pf\":0.97}");
			broker.Publish("plusplug/status/switch:0", "{\"id\":0,\"source\":\"button\",\"output\":true,\"apower\":45.2,\"voltage\":229.8,\"current\":0.21,\"aenergy\":{\"total\":1234.5,\"by_minute\":[10,20,30]},\"temperature\":{\"tC\":38.1}}");
			broker.Publish("shellies/plug1/relay/0", "on");
			broker.Publish("shellies/plug1/relay/0/apower", "12.5");
			broker.Publish("site/erm/", "{\"devices\":[{\"name\":\"m1\",\"data\":[{\"key\":\"v1\",\"power\":-1,\"logScale\":0,\"values\":[{\"value\":2301}]},{\"key\":\"i2\",\"power\":1,\"logScale\":0,\"values\":[{\"value\":3}]},{\"key\":\"p1\",\"power\":1,\"logScale\":0,\"values\":[{\"value\":85}]}]}]}");
			// InvariantCulture keeps the decimal point a dot whatever the current culture is;
			// "230,5" would break the JSON.
			string reading(double v) => "{\"value\":" + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"sma_time\":1700000000}";
			broker.Publish("site/sm", "{\"name\":\"sm1\",\"1-0:32.7.0\":" + reading(230.5) + ",\"1-0:52.7.0\":" + reading(231) + ",\"1-0:72.7.0\":" + reading(232) +
				",\"1-0:31.7.0\":" + reading(1) + ",\"1-0:51.7.0\":" + reading(2) + ",\"1-0:71.7.0\":" + reading(3) + ",\"1-0:13.7.0\":" + reading(0.9) +
				",\"1-0:1.7.0\":" + reading(400) + ",\"1-0:2.7.0\":" + reading(0) + ",\"1-0:1.8.0\":" + reading(123456) + ",\"1-0:2.8.0\":" + reading(7) + "}");
			broker.Publish("site/plug1/tt", "{\"timestamp\":\"2025-03-01T10:00:00Z\",\"device\":\"plug1\",\"unit\":\"W\",\"schedule\":[{\"timestamp\":\"2025-03-01T10:00:00Z\",\"value\":5}]}");

			// Each port handles its own message, so the test waits for a value from port 1 and one
			// from port 5; the asserts after it read values from those same messages.
			Until(() => schema.Value(1, ActivePowerTotal) == 700.5 && schema.Value(5, ActiveEnergyInput) == 123456);
			Assert.Equal(230.1, schema.Value(1, Voltage1));
			Assert.Equal(1.5, schema.Value(1, Current3));
			Assert.Equal(0.97, schema.Value(1, PowerFactor2));
			// The message carries no reactive power, so the connector keeps no value rather than
			// getting zero.
			Assert.Equal(NullReasons.NoValue, schema.Connector(1, ReactivePowerTotal).Value.NullReason);
			// The on/off connectors run from 0 to 100, as MqttSchema.Add limits them, so
			// "output":true shows as 100.
			Until(() => schema.Value(2, OutputStatus) == 100);
			Assert.Equal(229.8, schema.Value(2, Voltage1));
			Assert.Equal(38.1, schema.Value(2, TemperatureC));
			Until(() => schema.Value(3, OutputStatus) == 100 && schema.Value(3, ActivePower1) == 12.5);
			// Each radar value is scaled by ten to its "power": 85 with power 1 gives 850, 2301
			// with power -1 gives 230.1, and 3 with power 1 gives 30.
			Until(() => schema.Value(4, ActivePowerInput) == 850);
			// Scaling by a power of ten in floating point need not be exact, hence the six-digit
			// precision.
			Assert.Equal(230.1, schema.Value(4, Voltage1), 6);
			Assert.Equal(30.0, schema.Value(4, Current2), 6);
			Assert.Equal(230.5, schema.Value(5, Voltage1));
			// The connector's time is taken from sma_time (1700000000 Unix seconds), not from the
			// arrival of the message.
			Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).Ticks, schema.Connector(5, Voltage1).LastModifiedTicks);
			// The topic "site/plug1/tt" is stored with its slashes replaced by underscores.
			string table = Path.Combine(FlashMfc.SchemaDirectoryName, "Timetables", "site_plug1_tt.json");
			Until(() => File.Exists(table));
			Until(() => schema.Value(6, Current) > 0);
			// The value 5 from the message is written back as 5.0.
			Assert.Contains("\"value\":5.0", File.ReadAllText(table));
			// Current above zero marks a port as connected; port 6 was checked above.
			for (ushort port = 1; port <= 5; port++)
			{
				Assert.True(schema.Value(port, Current) > 0, "port " + port + " connected");
			}
		}

		[Fact]
		public void ShellyPlugIsSwitchedFromItsOutputRequest()
		{
			using var broker = new MqttTestBroker();
			using var schema = PlugSchema(broker);
			schema.Connector(3, OutputRequest).Value = 100;
			Assert.Equal("on", broker.WaitFor(t => t == "shellies/plug1/relay/0/command").Payload);
			// WaitFor scans the whole queue, so without draining it the earlier "on" command would
			// satisfy the next wait.
			while (broker.Seen.TryDequeue(out _)) { }
			schema.Connector(3, OutputRequest).Value = 0;
			Assert.Equal("off", broker.WaitFor(t => t == "shellies/plug1/relay/0/command").Payload);
		}

		[Fact]
		public void LostBrokerGivesNoValueUntilTheConnectionIsRestarted()
		{
			using var broker = new MqttTestBroker();
			using var schema = PlugSchema(broker);
			broker.Publish("shellies/plug1/relay/0/apower", "12.5");
			Until(() => schema.Value(3, ActivePower1) == 12.5 && schema.Value(3, Current) > 0);

			broker.StopServer();
			Until(() => schema.Connector(3, ActivePower1).Value.NullReason == NullReasons.NoValue);
			// A lost broker sets Current to 0 while the data connectors lose their values.
			Assert.Equal(0, schema.Value(3, Current));
			Assert.Equal(NullReasons.NoValue, schema.Connector(3, OutputStatus).Value.NullReason);

			// the device manager's once-a-minute round restarts the dead connection
			broker.StartServer();
			// The reflection brings the once-a-minute round forward: the next update time is set
			// into the past and the timer handler is called directly. Renaming either member makes
			// GetField or GetMethod return null and the test throw.
			typeof(MQTTDeviceManager).GetField("m_NextSubscriptionUpdate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow.AddSeconds(-1));
			typeof(MQTTDeviceManager).GetMethod("HeartbeatTimeoutTimer_FunctionCall", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(object) }).Invoke(null, new object[] { null });
			Until(() => GlobalsMfc.Schema.ComPorts[0].IsConnected);
			broker.Publish("shellies/plug1/relay/0/apower", "20");
			Until(() => schema.Value(3, ActivePower1) == 20 && schema.Value(3, Current) > 0);
		}

		[Fact]
		public void MalformedPayloadsOnlySetTheStatus()
		{
			using var broker = new MqttTestBroker();
			using var schema = new MqttSchema(broker, (fb, modul) =>
			{
				MqttSchema.Add(new MQTTPortMfc(fb, 5), modul, (byte)MQTTPortTypes.SmartMeter, "site/sm", "sm1");
				MqttSchema.Add(new MQTTPortMfc(fb, 6), modul, (byte)MQTTPortTypes.Timetable, "site/plug1/tt", "Timetable");
			});
			schema.WaitSubscribed(5, 6);
			broker.Publish("site/plug1/tt", "no json");
			// The status texts are compared exactly.
			Until(() => schema.Connector(6, StatusInfo).Value.ToString() == "Status: message is no JSON object");
			broker.Publish("site/plug1/tt", "{\"device\":\"plug1\"}");
			Until(() => schema.Connector(6, StatusInfo).Value.ToString() == "Status: message has no schedule");
			// Neither malformed message may write a timetable file.
			Assert.False(Directory.Exists(Path.Combine(FlashMfc.SchemaDirectoryName, "Timetables")));

			// a meter message without the second voltage: the readings before it are taken
			broker.Publish("site/sm", "{\"name\":\"sm1\",\"1-0:32.7.0\":{\"value\":230.5,\"sma_time\":1700000000}}");
			// The handler's error shows in the status, but the reading before the missing one is
			// kept.
			Until(() => schema.Connector(5, StatusInfo).Value.ToString().StartsWith("MQTT Message eventhandler"));
			Assert.Equal(230.5, schema.Value(5, Voltage1));
		}

		[Fact]
		public void InterfaceWithoutBrokerPortLeavesItsPortsUnconnected()
		{
			using var broker = new MqttTestBroker();
			using var schema = new MqttSchema(broker, (fb, modul) => MqttSchema.Add(new MQTTPortMfc(fb, 3), modul, (byte)MQTTPortTypes.ShellyPlug, "shellies/plug1", "plug1"),
				mqtt => mqtt.AddOrUpdateSetting(InterfaceSettingIndex.Port, "0"));
			MQTTComPort comPort = Assert.IsType<MQTTComPort>(GlobalsMfc.Schema.ComPorts[0]);
			Assert.False(comPort.IsConnected);
			Assert.Equal("Invalid ConnectInfo: Port missing!", comPort.MqttConnectInfos.StatusInfo);
			Assert.Equal("No Client available!", schema.Connector(3, StatusInfo).Value.ToString());
			broker.Publish("shellies/plug1/relay/0/apower", "12.5");
			// A fixed wait, because a condition cannot show that a value never arrives.
			System.Threading.Thread.Sleep(1500);
			Assert.Equal(NullReasons.NoValue, schema.Connector(3, ActivePower1).Value.NullReason);
			Assert.Equal(0, schema.Value(3, Current));
		}

		[Fact]
		public void PowerDataTakesSetPointsAndPublishesItsValues()
		{
			using var broker = new MqttTestBroker();
			// Registers the connection with MQTTDeviceManager directly, without a schema.
			var ci = broker.Connect("pd");
			var pd = MqttTestBroker.Start(new MQTTPowerData(), ci, "flexa/setSchedule", "PowerData/setSchedule");
			try
			{
				broker.Publish("flexa/setSchedule", "{\"powerDatas\":[{\"timestamp\":\"2025-03-01T10:00:00Z\",\"power\":1500},{\"timestamp\":\"2025-03-01T10:15:00Z\",\"power\":-200}]}");
				Until(() => pd.Timetable != null);
				Assert.Equal("PowerData", pd.Timetable.Device);
				Assert.Equal(-200.0, pd.Timetable.Schedules[1].Value);
				// The timestamp is compared in UTC because Timestamp may be given in local time.
				Assert.Equal(new DateTime(2025, 3, 1, 10, 15, 0, DateTimeKind.Utc), pd.Timetable.Schedules[1].Timestamp.ToUniversalTime());

				broker.Publish("flexa/setSchedule", "{\"other\":1}");
				Until(() => pd.Client.StatusInfo == "Status: message has no powerDatas");

				pd.Out.SOC = 80;
				pd.Out.CurrentPower = 1234.5;
				pd.PublishValues();
				// Seen is read from a snapshot; the payload must match exactly, including the key
				// order SOC then CurrentPower.
				Until(() => broker.Seen.ToArray() is var seen && Array.Exists(seen, m => m.Payload == "{\"SOC\":80,\"CurrentPower\":1234.5}"));
			}
			finally { pd.Dispose(); }
		}
	}
}
