using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Phoenix;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Futus;
using Lorralor.Assemble.Model.Ports.Logic;
using MonoServer.Model.PHOENIX.PLCnext;
using Tests.Modbus;
using Xunit;

namespace Tests.Phoenix
{
	/// <summary>
	/// PLCnext controller: the PLC runtime (stand-in) started as FrameworkService starts it, and a
	/// schema with AXL modules whose ports are read from and written to the runtime's I/O buffers.
	/// </summary>
	[Collection("Schema")]
	public class PlcNextTests
	{
		private static readonly string projectsDir = Path.Combine(Path.GetTempPath(), "plcnext-" + Guid.NewGuid().ToString("N")) + "/";
		private static readonly object startLock = new object();

		/// <summary>
		/// What FrameworkService does on a PLCnext controller when the runtime is not activated.
		/// </summary>
		private static void StartAsFrameworkService()
		{
			lock (startLock)
			{
				if (PhoenixAxlComPort.PlcNextSystem != null)
				{
					return;
				}
				XmlModule.ProjectsDir = projectsDir;
				GlobalsMfc.SetController("AXC2152", "5.5.2.5");
				PhoenixAxlComPort.PlcNextSystem = new PLCnextSystem();
				PLCnextSystem.InitializeAndLoad(Array.Empty<AnyModulMfc>());
				PhoenixAxlComPort.PlcNextSystem.Start();
			}
		}

		[Fact]
		public void PlcRuntimeStartsOnAPlcNextController()
		{
			StartAsFrameworkService();
			Assert.True(GlobalsMfc.ConnectToArpPlc);
			Assert.True(Directory.Exists(projectsDir + "FunktrafoE/arp.io.axl.cpp"));
			Assert.True(PhoenixAxlComPort.PlcNextSystem.IsRunning);
			Assert.Equal(TPlcState.Running, ArpPlcAnsiC.ArpPlcDomain_GetPlcState());
		}

		/// <summary>
		/// An M-Bus meter (address 5) on the line of an AXL M-Bus module (address 4, line
		/// AXL-COM-4): it acknowledges the application reset (E5) and answers REQ_UD2 with two
		/// records, 12345 litres (DIF 04, VIF 13) and 21.0 °C (DIF 02, VIF 5A). The port's items ask
		/// for record 2, then record 1: each input gets the record its Id names.
		/// </summary>
		[Fact]
		public void MBusMeterIsReadThroughAnAxlMBusModule()
		{
			string line = Path.GetFullPath("AXL-COM-4");
			string peer = Path.Combine(Path.GetTempPath(), "axl-mbus-" + Environment.ProcessId);
			using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + line + " pty,raw,echo=0,link=" + peer))
			{
				SchemaMfc schema = null;
				try
				{
					Assert.True(TestSchema.WaitFor(() => File.Exists(line) && File.Exists(peer), 3000));
					using SerialPort meter = new SerialPort(peer, 2400) { ReadTimeout = 5000 };
					meter.Open();
					new Thread(() => AnswerAsMeter(meter, 5)) { IsBackground = true }.Start();
					StartAsFrameworkService();
					schema = new SchemaMfc(new PortFactoryMfc());
					schema.FunctionBlock = new FunctionBlockMfc(schema);
					CommunicationInterface axl = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.PhoenixAxl };
					schema.Interfaces.Add(axl);
					MBusPortMfc port = AddPort(new MBusPortMfc(schema.FunctionBlock, 1), AddModul(schema, axl, 4, ModulTypes.PhoenixAXLFMAMBUS), 5);
					MBusPortConfig config = new MBusPortConfig();
					config.Create(2);
					config.Items[0].Id = 2;
					config.Items[1].Id = 1;
					port.LoadConfig(config);
					port.Modul.PortListMfc.Add(port);
					schema.InitializeAndConnectComPorts();

					Assert.True(schema.ComPorts[0].GetPortValue(port).CanContinue);
					Assert.Equal(21.0, port.MultiInputs[0].Value.Value, 3);
					Assert.Equal(12.345, port.MultiInputs[1].Value.Value, 3);
					Assert.Equal(100, port.Current.Value.Value);
				}
				finally
				{
					schema?.Dispose();
					socat.Kill();
				}
			}
		}

		private static void AnswerAsMeter(SerialPort meter, byte address)
		{
			try
			{
				while (meter.IsOpen)
				{
					int start = meter.ReadByte();
					int length = start == 0x10 ? 5 : start == 0x68 ? 0 : 1;
					byte[] frame = new byte[start == 0x68 ? 4 : length];
					frame[0] = (byte)start;
					for (int i = 1; i < frame.Length; i++) frame[i] = (byte)meter.ReadByte();
					if (start == 0x68)
					{
						Array.Resize(ref frame, frame[1] + 6);
						for (int i = 4; i < frame.Length; i++) frame[i] = (byte)meter.ReadByte();
					}
					if (frame.Length < 5 || frame[frame.Length == 5 ? 2 : 5] != address) continue;
					byte control = frame[frame.Length == 5 ? 1 : 4];
					if ((control & 0x4F) != 0x4B)
					{
						meter.Write(new byte[] { 0xE5 }, 0, 1);
						continue;
					}
					byte[] user = { 0x08, address, 0x72, 0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x07, 0x01, 0x00, 0x00, 0x00, 0x04, 0x13, 0x39, 0x30, 0x00, 0x00, 0x02, 0x5A, 0xD2, 0x00 };
					byte[] answer = new byte[user.Length + 6];
					answer[0] = answer[3] = 0x68;
					answer[1] = answer[2] = (byte)user.Length;
					user.CopyTo(answer, 4);
					answer[answer.Length - 2] = (byte)user.Sum(b => b);
					answer[answer.Length - 1] = 0x16;
					meter.Write(answer, 0, answer.Length);
				}
			}
			catch (Exception)
			{
			}
		}

		[Fact]
		public void PortsAreNotReadWhileThePlcIsStopped()
		{
			StartAsFrameworkService();
			ImpulsPortMfc port = new ImpulsPortMfc(null, 1);
			Assert.True(PhoenixAxlComPort.PlcNextSystem.Stop());
			try
			{
				Assert.Equal(TPlcState.Ready, ArpPlcAnsiC.ArpPlcDomain_GetPlcState());
				Assert.Equal(SystemMessageId.PortGetValueFailed, new PhoenixAxlComPort(1).GetPortValue(port).MessageID);
			}
			finally
			{
				// Started again: the program is loaded and started anew.
				Assert.True(PhoenixAxlComPort.PlcNextSystem.Start());
			}
			Assert.Equal(TPlcState.Running, ArpPlcAnsiC.ArpPlcDomain_GetPlcState());
		}

		[Fact]
		public void AxlModuleParameterStrings()
		{
			// Serial module, defaults 9600 baud 8E1: baud/format indexes 7/2, packed 0x7C2580.
			AnyModulMfc rsuni = new AnyModulMfc(null, 1, (int)ModulTypes.PhoenixAXLFRSUNI);
			Assert.Equal("10720D0A2400007C2580000000000000", rsuni.PortString(false));
			AnyModulMfc mbus = new AnyModulMfc(null, 2, (int)ModulTypes.PhoenixAXLFMAMBUS);
			mbus.Settings[CustomSettingsType.PhysicalQuantities2] = "9600";
			Assert.Equal("2580", mbus.PortString(false));
			// Not an M-Bus baud rate: 2400.
			mbus.Settings[CustomSettingsType.PhysicalQuantities2] = "1234";
			Assert.Equal("0960", mbus.PortString(false));
		}

		[Fact]
		public void ModuleWithoutIoDescriptionIsRefused()
		{
			StartAsFrameworkService();
			Assert.False(XmlModule.CreateTicFiles(1, 1, 1234567, 1, string.Empty, out string error));
			Assert.Equal("Could not load manifest AxlPlcNext.arp.io.axl._1234567.xml", error);
		}

		/// <summary>
		/// A schema with one PhoenixAxl interface; addModules puts modules and ports on it.
		/// </summary>
		private static SchemaMfc BuildSchema(Action<SchemaMfc, CommunicationInterface> addModules)
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface axl = new CommunicationInterface(schema, 1);
			axl.Type = CommunicationInterfaceTypes.PhoenixAxl;
			schema.Interfaces.Add(axl);
			addModules(schema, axl);
			return schema;
		}

		private static AnyModulMfc AddModul(SchemaMfc schema, CommunicationInterface axl, ulong address, ModulTypes type)
		{
			AnyModulMfc modul = new AnyModulMfc(axl, address, (int)type);
			schema.AddModul(modul);
			return modul;
		}

		private static T AddPort<T>(T port, AnyModulMfc modul, ushort pin) where T : BasicPortBaseMfc
		{
			port.Modul = modul;
			port.SetMAddress(pin);
			port.FunctionBlock.AddPort(port);
			return port;
		}

		/// <summary>
		/// Loads and starts the schema as the runtime does (SchemaMgr, behind the licence gate),
		/// runs check on it and stops it.
		/// </summary>
		private static void RunSchema(SchemaMfc built, Action<SchemaMfc> check)
		{
			StartAsFrameworkService();
			using (TestSchema run = new TestSchema(built))
			{
				Assert.IsType<PhoenixAxlComPort>(run.Schema.ComPorts[0]);
				Assert.True(run.Schema.ComPorts[0].IsConnected);
				check(run.Start().Schema);
			}
		}

		/// <summary>
		/// A counter module (address 1, impulse port on pin 1), an analog output module
		/// (address 2, 0..10 V output on pin 1, fed by a parameter), a DI/DO module (address 3,
		/// contact on input pin 1, output pin 9 fed by a parameter) and an analog input module
		/// (address 4, 0..10 V on pin 1).
		/// </summary>
		[Fact]
		public void AxlPortsReadAndWriteThePlcBuffers()
		{
			SchemaMfc built = BuildSchema((schema, axl) =>
			{
				FunctionBlockMfc fb = schema.FunctionBlock;
				AddPort(new ImpulsPortMfc(fb, 1) { Name = "Meter" }, AddModul(schema, axl, 1, ModulTypes.PhoenixAXLSECNT1), 1);
				AnalogPortMfc output = AddPort(new AnalogPortMfc(fb, 2) { Name = "Valve", ConfigType = 2 }, AddModul(schema, axl, 2, ModulTypes.PhoenixAXLSEAO4U010), 1);
				ParameterPortMfc setpoint = new ParameterPortMfc(fb, 3) { Name = "Setpoint" };
				fb.AddPort(setpoint);
				setpoint.Current.Value = 5;
				schema.Connect(setpoint.Current, output.Current);
				AnyModulMfc dido = AddModul(schema, axl, 3, ModulTypes.PhoenixAXLFDI8DO81);
				AddPort(new ImpulsPortMfc(fb, 4) { Name = "Contact" }, dido, 1);
				AnalogPortMfc relay = AddPort(new AnalogPortMfc(fb, 5) { Name = "Pump" }, dido, 9);
				ParameterPortMfc on = new ParameterPortMfc(fb, 6) { Name = "On" };
				fb.AddPort(on);
				on.Current.Value = 1;
				schema.Connect(on.Current, relay.Current);
				AddPort(new TemperaturePortMfc(fb, 7) { Name = "Sensor", ConfigType = 1 }, AddModul(schema, axl, 4, ModulTypes.PhoenixAXLSEAI4U010), 1);
			});
			RunSchema(built, schema =>
			{
				// The modules went into the PLC's I/O configuration and the runtime restarted.
				string axlDir = projectsDir + "FunktrafoE/arp.io.axl.cpp/";
				// The manifest lists base.xml and the four module files, each ReadOnly False.
				var files = System.Xml.Linq.XDocument.Load(axlDir + "con.xml").Root.Elements("file").ToList();
				Assert.Equal(5, files.Count);
				Assert.Equal("4.xml", (string)files[4].Attribute("uuid"));
				Assert.All(files, f => Assert.Equal("False", (string)f.Attribute("ReadOnly")));
				Assert.Contains("AXL SE CNT1", File.ReadAllText(axlDir + "1.xml"));
				Assert.Contains("AXL SE AO4", File.ReadAllText(axlDir + "2.xml"));
				Assert.Contains("AXL F DI8 DO8", File.ReadAllText(axlDir + "3.xml"));
				Assert.Contains("AXL SE AI4 U", File.ReadAllText(axlDir + "4.xml"));
				Assert.Equal(6, Directory.GetFiles(axlDir, "*.xml").Length);

				// 5 V on the output: raw 5000 (0..10837 is 0..10.837 V) in the output buffer.
				Assert.True(TestSchema.WaitFor(() => BitConverter.ToInt16(ArpPlcAnsiC.ReadVariable("GDS:2/Modul/OutputData/Output/01", 2), 0) == 5000, 3000));

				// The counter module delivers 42 impulses.
				ArpPlcAnsiC.WriteVariable("GDS:1/Modul/InputData/Input/00", BitConverter.GetBytes(42UL));
				PortBaseMfc impuls = schema.FunctionBlock.FindFBAddress(1);
				Assert.True(TestSchema.WaitFor(() => impuls.Current.Value.HasValue && impuls.Current.Value.Value == 42, 3000));

				// The DI/DO module: output 1 set, input 1 closed (100); the analog input reads raw
				// 5000 as 5 V.
				Assert.True(TestSchema.WaitFor(() => ArpPlcAnsiC.ReadVariable("GDS:3/Modul/OutputData/Output/00", 1)[0] == 1, 3000));
				ArpPlcAnsiC.WriteVariable("GDS:3/Modul/InputData/Input/00", new byte[] { 1 });
				ArpPlcAnsiC.WriteVariable("GDS:4/Modul/InputData/Input/01", BitConverter.GetBytes((short)5000));
				PortBaseMfc contact = schema.FunctionBlock.FindFBAddress(4);
				PortBaseMfc sensor = schema.FunctionBlock.FindFBAddress(7);
				Assert.True(TestSchema.WaitFor(() => contact.Current.Value.HasValue && contact.Current.Value.Value == 100, 3000));
				Assert.True(TestSchema.WaitFor(() => sensor.Current.Value.HasValue && sensor.Current.Value.Value == 5, 3000));
			});
		}

		private static ModbusPortConfigItem Register(ushort register, bool groupBegin, bool groupEnd)
		{
			return new ModbusPortConfigItem { RegisterID = register, FunctionRead = ReadFunctions.F3_Read_Holding_Registers, DataType = DataTypes.Register, ByteOrder = ByteOrders.High_Reg_High_Byte, MultiReadBegin = groupBegin, MultiReadEnd = groupEnd };
		}

		/// <summary>
		/// A Modbus RTU device (unit 7) on the line of an AXL RS-485 module (address 3): socat
		/// joins the module's line AXL-COM-3 in the working folder to the line the slave answers on.
		/// </summary>
		[Fact]
		public void ModbusDeviceIsReadThroughAnAxlSerialModule()
		{
			string line = Path.GetFullPath("AXL-COM-3");
			string peer = Path.Combine(Path.GetTempPath(), "axl-peer-" + Environment.ProcessId);
			using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + line + " pty,raw,echo=0,link=" + peer))
			using (ModbusTestSlave slave = new ModbusTestSlave())
			{
				try
				{
					Assert.True(TestSchema.WaitFor(() => File.Exists(line) && File.Exists(peer), 3000));
					slave.StartRtu(peer, 7);
					slave.Holding[0] = 1234;
					slave.Holding[1] = 5678;
					SchemaMfc built = BuildSchema((schema, axl) =>
					{
						ModbusPortMfc port = AddPort(new ModbusPortMfc(schema.FunctionBlock, 1) { Name = "Meter" }, AddModul(schema, axl, 3, ModulTypes.PhoenixAXLSERS485), 7);
						port.LoadModbusConfig(new ModbusPortConfig { Items = new[] { Register(0, true, false), Register(1, false, true) } });
					});
					RunSchema(built, schema =>
					{
						// Registers 0 and 1 in one request; Current, the port's own, tells that the
						// device answered (100).
						ModbusPortMfc port = (ModbusPortMfc)schema.FunctionBlock.FindFBAddress(1);
						PortConnector second = port.ModbusConfig.Items[1].AssignedConnector;
						Assert.True(TestSchema.WaitFor(() => second.Value.HasValue && second.Value.Value == 5678, 5000));
						Assert.Equal(1234, port.ModbusConfig.Items[0].AssignedConnector.Value.Value);
						Assert.Equal(100, port.Current.Value.Value);
					});
				}
				finally
				{
					socat.Kill();
				}
			}
		}
	}
}
