using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Phoenix;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Futus;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.MonoServer.FrameworkService;
using MonoServer.Model.PHOENIX.PLCnext;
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

		private static bool WaitFor(Func<bool> condition, int ms)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition() && DateTime.UtcNow < end)
			{
				Thread.Sleep(20);
			}
			return condition();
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
			Assert.Equal("10720D0A247C2580000000000000", rsuni.PortString(false));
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
		/// A counter module (address 1, impulse port on pin 1) and an analog output module (address
		/// 2, 0..10 V output on pin 1, fed by a parameter) on a PhoenixAxl interface.
		/// </summary>
		private static byte[] BuildSchema()
		{
			SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
			schema.ControlSystemGuid = "0123456789ABCDEF0123456789ABCDEF";
			schema.FunctionBlock = new FunctionBlockMfc(schema) { Name = "Axl" };
			CommunicationInterface axl = new CommunicationInterface(schema, 1);
			axl.Type = CommunicationInterfaceTypes.PhoenixAxl;
			schema.Interfaces.Add(axl);
			AnyModulMfc counter = new AnyModulMfc(axl, 1, (int)ModulTypes.PhoenixAXLSECNT1);
			AnyModulMfc analog = new AnyModulMfc(axl, 2, (int)ModulTypes.PhoenixAXLSEAO4U010);
			schema.AddModul(counter);
			schema.AddModul(analog);
			FunctionBlockMfc fb = schema.FunctionBlock;
			ImpulsPortMfc impuls = new ImpulsPortMfc(fb, 1) { Name = "Meter" };
			impuls.Modul = counter;
			impuls.SetMAddress(1);
			fb.AddPort(impuls);
			AnalogPortMfc output = new AnalogPortMfc(fb, 2) { Name = "Valve" };
			output.Modul = analog;
			output.SetMAddress(1);
			output.ConfigType = 2;
			fb.AddPort(output);
			ParameterPortMfc setpoint = new ParameterPortMfc(fb, 3) { Name = "Setpoint" };
			fb.AddPort(setpoint);
			setpoint.Current.Value = 5;
			schema.Connect(setpoint.Current, output.Current);
			using (MemoryStream stream = new MemoryStream())
			{
				schema.Serialize(schema.Serializer, stream);
				schema.Dispose();
				return stream.ToArray();
			}
		}

		[Fact]
		public void AxlPortsReadAndWriteThePlcBuffers()
		{
			StartAsFrameworkService();
			string dataDir = Directory.CreateTempSubdirectory("plcnext-data").FullName;
			string oldVolume = FlashMfc.VolumeName;
			FlashMfc.VolumeName = dataDir;
			LinuxNetworkManager network = new LinuxNetworkManager { ConfigFile = Path.Combine(dataDir, "network"), ManageInterfaces = false };
			Framework.NetworkManager = network;
			Framework.Server = new CommServerMFTCP(network);
			Framework.PDC = new ProcessDataOnline("test");
			Framework.Client = new CommClientMfc(Framework.PDC, network);
			try
			{
				Assert.True(SchemaMgr.LoadSchema(BuildSchema(), new ConfigPack()).CanContinue);
				SchemaMfc schema = GlobalsMfc.Schema;
				// The modules went into the PLC's I/O configuration and the runtime restarted.
				string axlDir = projectsDir + "FunktrafoE/arp.io.axl.cpp/";
				Assert.True(File.Exists(axlDir + "con.xml"));
				Assert.Contains("AXL SE CNT1", File.ReadAllText(axlDir + "1.xml"));
				Assert.Contains("AXL SE AO4", File.ReadAllText(axlDir + "2.xml"));
				Assert.Equal(4, Directory.GetFiles(axlDir, "*.xml").Length);
				Assert.IsType<PhoenixAxlComPort>(schema.ComPorts[0]);
				Assert.True(schema.ComPorts[0].IsConnected);

				SchemaMgr.Start();
				// 5 V on the output: raw 5000 (0..10837 is 0..10.837 V) in the output buffer.
				Assert.True(WaitFor(() => BitConverter.ToInt16(ArpPlcAnsiC.ReadVariable("GDS:2/Modul/OutputData/Output/01", 2), 0) == 5000, 3000));

				// The counter module delivers 42 impulses.
				ArpPlcAnsiC.WriteVariable("GDS:1/Modul/InputData/Input/00", BitConverter.GetBytes(42UL));
				PortBaseMfc impuls = schema.FunctionBlock.FindFBAddress(1);
				Assert.True(WaitFor(() => impuls.Current.Value.HasValue && impuls.Current.Value.Value == 42, 3000));
			}
			finally
			{
				SchemaMgr.Stop();
				FlashMfc.VolumeName = oldVolume;
				Directory.Delete(dataDir, true);
			}
		}
	}
}
