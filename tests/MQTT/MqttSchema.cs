using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Xunit;

namespace Tests.MQTT
{
	/// <summary>
	/// A schema with an MQTT interface at the test broker, loaded and started as the runtime does
	/// (SchemaMgr.LoadSchema and Start, behind the licence gate); stopped on Dispose.
	/// </summary>
	public sealed class MqttSchema : IDisposable
	{
		private readonly TestSchema run;

		public MqttSchema(MqttTestBroker broker, Action<FunctionBlockMfc, AnyModulMfc> addPorts, Action<CommunicationInterface> settings = null)
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface mqtt = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.MQTT };
			mqtt.AddOrUpdateSetting(InterfaceSettingIndex.ID, "ctl");
			mqtt.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
			mqtt.AddOrUpdateSetting(InterfaceSettingIndex.Port, broker.Port.ToString());
			settings?.Invoke(mqtt);
			schema.Interfaces.Add(mqtt);
			AnyModulMfc modul = new AnyModulMfc(mqtt, 1, 0);
			schema.AddModul(modul);
			addPorts(schema.FunctionBlock, modul);
			run = new TestSchema(schema).Start();
		}

		/// <summary>
		/// Waits until the start has settled: the logic has seen every input once (the release
		/// input restarts each MQTT device) and the ports show their subscription.
		/// </summary>
		public void WaitSubscribed(params ushort[] ports)
		{
			Assert.True(TestSchema.WaitFor(() => Processor.LogicQueue.Count == 0, 4000));
			System.Threading.Thread.Sleep(300);
			Assert.True(TestSchema.WaitFor(() => Array.TrueForAll(ports, p => Value(p, 10) > 0), 4000), "ports subscribed");
		}

		public static T Add<T>(T port, AnyModulMfc modul, byte configType, string topic, string deviceId) where T : BasicPortBaseMfc
		{
			port.Modul = modul;
			port.ConfigType = configType;
			port.GetValueInterval = 1;
			port.FunctionBlock.AddPort(port);
			modul.PortListMfc.Add(port);
			// Limits of the on/off connectors, as the engineering tool gives them
			port.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Byte, 0, 100, 0, false);
			if (topic != null)
			{
				port.FindConnector(10).SetValueTypeOrLimits(PortConnectorValueTypes.Byte, 0, 100, 0, false);
				port.FindConnector(13).Value = new DoubleN(topic);
				port.FindConnector(14).Value = new DoubleN(deviceId);
			}
			return port;
		}

		public string DataDir => run.DataDir;

		public PortConnector Connector(ushort port, byte conID)
		{
			return run.Schema.FunctionBlock.FindFBAddress(port).FindConnector(conID);
		}

		public double Value(ushort port, byte conID)
		{
			DoubleN v = Connector(port, conID).Value;
			return v.HasValue ? v.Value : double.NaN;
		}

		public void Dispose()
		{
			run.Dispose();
		}
	}
}
