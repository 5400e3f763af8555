using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Tests.Schema
{
	/// <summary>
	/// Schema jobs: a schema built in code (Sine -> Scale, Parameter -> Delay, one simulated Modbus
	/// interface) written with the schema's serializer, loaded, started and stopped; its config
	/// pack saved to the flash folder and loaded back.
	/// </summary>
	[Collection("Schema")]
	public class SchemaJobTests
	{
		private const ushort SineAddress = 1;
		private const ushort ScaleAddress = 2;
		private const ushort ParameterAddress = 3;
		private const ushort DelayAddress = 4;

		/// <summary>
		/// The schema file: Sine (0..100 in 4 s) feeds Scale (line 0..100 -> 0..1000); a
		/// Parameter feeds a Delay of 1 s; a Modbus TCP interface with one module.
		/// </summary>
		internal static byte[] BuildSchema()
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface modbus = new CommunicationInterface(schema, 1);
			modbus.Type = CommunicationInterfaceTypes.ModbusIP;
			modbus.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
			modbus.AddOrUpdateSetting(InterfaceSettingIndex.Port, 502);
			schema.Interfaces.Add(modbus);
			schema.AddModul(new AnyModulMfc(modbus, 1, 0));
			FunctionBlockMfc fb = schema.FunctionBlock;
			SinePortMfc sine = new SinePortMfc(fb, SineAddress) { Name = "Sine" };
			fb.AddPort(sine);
			sine.MinValue.Value = 0;
			sine.MaxValue.Value = 100;
			sine.TimePeriod.Value = 4;
			sine.GetValueInterval = 1;
			ScalePortMfc scale = new ScalePortMfc(fb, ScaleAddress) { Name = "Scale" };
			fb.AddPort(scale);
			scale.ScaleList.Create(2);
			scale.ScaleList.Values[1] = new ScaleValue(100, 1000);
			scale.ConfigType = (byte)ValueMapTypes.Line;
			ParameterPortMfc parameter = new ParameterPortMfc(fb, ParameterAddress) { Name = "Setpoint" };
			fb.AddPort(parameter);
			parameter.Current.Value = 5;
			DelayPortMfc delay = new DelayPortMfc(fb, DelayAddress) { Name = "Delay" };
			fb.AddPort(delay);
			delay.DelayTime.Value = 1;
			schema.Connect(sine.Current, scale.Input);
			schema.Connect(parameter.Current, delay.Input);
			return TestSchema.Serialize(schema);
		}

		/// <summary>
		/// The schema file loaded through SchemaMgr; its interfaces simulated, as a restart of the
		/// interfaces connects them again (the runtime's own driver can't reach a device here).
		/// </summary>
		internal static TestSchema Load(byte[] file)
		{
			TestSchema run = new TestSchema(file, new ConfigPack());
			run.Schema.SimulateInterfaces = true;
			run.Schema.InitializeAndConnectComPorts();
			return run;
		}

		[Fact]
		public void SchemaRunsAndItsParameterIsRestoredFromFlash()
		{
			byte[] file = BuildSchema();
			using (TestSchema run = Load(file))
			{
				// Without a licence the runtime refuses the flash schema; the tests load behind that gate.
				Assert.False(SchemaMgr.LoadSchemaFromFlash());
				SchemaMfc schema = run.Schema;
				Assert.Equal("Plant", schema.FunctionBlock.Name);
				Assert.IsType<SimulatorComPort>(schema.ComPorts[0]);
				Assert.True(schema.ComPorts[0].IsConnected);

				run.Start();
				Assert.True(schema.IsRunning);
				ScalePortMfc scale = run.Port<ScalePortMfc>(ScaleAddress);
				SinePortMfc sine = run.Port<SinePortMfc>(SineAddress);
				// The sine starts at phase 0 (50) and the scale maps it to 500; values keep flowing.
				Assert.True(TestSchema.WaitFor(() => scale.Current.Value.HasValue, 3000));
				double first = scale.Current.Value.Value;
				Assert.Equal(500, first, 3);
				// A second later the sine has moved a quarter period (100) and the scale follows.
				Assert.True(TestSchema.WaitFor(() => scale.Current.Value.Value != first, 2500));
				Assert.Equal(sine.Current.Value.Value * 10, scale.Current.Value.Value, 3);

				PortBaseMfc parameter = run.Port<PortBaseMfc>(ParameterAddress);
				DelayPortMfc delay = run.Port<DelayPortMfc>(DelayAddress);
				Assert.True(TestSchema.WaitFor(() => delay.Current.Value.HasValue && delay.Current.Value.Value == 5, 1000));
				parameter.Current.Value = -42.125;
				// The delay hands the new value on after its 1 s.
				Assert.False(TestSchema.WaitFor(() => delay.Current.Value.Value == -42.125, 500));
				Assert.True(TestSchema.WaitFor(() => delay.Current.Value.Value == -42.125, 2000));
				schema.PackFlashData();
				Assert.True(ModulIO.SaveSchema(file).CanContinue);
				Assert.True(ModulIO.SaveConfigPack(schema.FlashConfigPack) > 0);
				SchemaMgr.Stop();
				Assert.False(schema.IsRunning);

				// Loaded back from the flash folder as LoadSchemaFromFlash does behind its gate.
				byte[] saved = new byte[0];
				long fileDate = 0;
				bool corrupted;
				Assert.True(ModulIO.LoadSchema(ref saved, ref fileDate, out corrupted).CanContinue);
				ConfigPack pack = new ConfigPack();
				Assert.True(ModulIO.LoadConfigPack(pack).CanContinue);
				Assert.True(SchemaMgr.LoadSchema(saved, pack).CanContinue);
				PortBaseMfc reloaded = GlobalsMfc.Schema.FunctionBlock.FindFBAddress(ParameterAddress);
				Assert.Equal(5.0, reloaded.Current.Value.Value);
				SchemaMgr.LoadConfigFromFlash(pack);
				Assert.Equal(-42.125, reloaded.Current.Value.Value);

				// A truncated schema file fails to load.
				byte[] truncated = new byte[file.Length / 2];
				Array.Copy(file, truncated, truncated.Length);
				Assert.False(SchemaMgr.LoadSchema(truncated, null).CanContinue);
			}
		}

		[Fact]
		public void SerialInterfaceWithoutDeviceFileGetsNoComPortUntilTheDeviceAppears()
		{
			SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
			schema.FunctionBlock = new FunctionBlockMfc(schema);
			CommunicationInterface serial = new CommunicationInterface(schema, 7);
			serial.Type = CommunicationInterfaceTypes.ModbusRTU;
			string device = Guid.NewGuid().ToString("N");
			serial.AddOrUpdateSetting(InterfaceSettingIndex.COM, device);
			schema.Interfaces.Add(serial);
			schema.InitializeAndConnectComPorts();
			IComPortMfc comPort = schema.ComPorts[0];
			Assert.IsType<NoComPort>(comPort);
			Assert.Same(serial, comPort.ConnectInfo);
			Assert.False(comPort.IsConnected);
			Assert.False(schema.CheckInterfacesAndGetRestart());
			// The device file appears ("COM-" + the setting): the runtime restarts to use it.
			File.WriteAllText("COM-" + device, string.Empty);
			try
			{
				Assert.True(schema.CheckInterfacesAndGetRestart());
			}
			finally
			{
				File.Delete("COM-" + device);
				schema.Dispose();
			}
		}
	}
}
