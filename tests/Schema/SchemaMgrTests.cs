using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Tests.Schema
{
	/// <summary>
	/// The schema jobs as the runtime joins them: SchemaMgr refuses the flash schema without a
	/// licence, loads a schema file behind that gate, starts and stops it; a truncated file fails.
	/// Built once SchemaMgr builds (it needs Framework, which needs PLCnextSystem).
	/// </summary>
	[Collection("Schema")]
	public class SchemaMgrTests
	{
		[Fact]
		public void SchemaLoadsStartsAndStopsThroughSchemaMgr()
		{
			string dataDir = Directory.CreateTempSubdirectory("schemamgr").FullName;
			string oldVolume = FlashMfc.VolumeName;
			FlashMfc.VolumeName = dataDir;
			LinuxNetworkManager network = new LinuxNetworkManager { ConfigFile = Path.Combine(dataDir, "network"), ManageInterfaces = false };
			Framework.NetworkManager = network;
			Framework.Server = new CommServerMFTCP(network);
			Framework.PDC = new ProcessDataOnline("test");
			Framework.Client = new CommClientMfc(Framework.PDC, network);
			try
			{
				Assert.False(SchemaMgr.LoadSchemaFromFlash());
				byte[] file = SchemaJobTests.BuildSchema();
				Assert.True(SchemaMgr.LoadSchema(file, new ConfigPack()).CanContinue);
				// The runtime's own driver can't reach a device here: the interfaces are simulated,
				// as a restart of the interfaces (Framework) connects them again.
				GlobalsMfc.Schema.SimulateInterfaces = true;
				GlobalsMfc.Schema.InitializeAndConnectComPorts();
				SchemaMgr.Start();
				Assert.True(GlobalsMfc.Schema.IsRunning);
				Assert.IsType<SimulatorComPort>(GlobalsMfc.Schema.ComPorts[0]);
				ScalePortMfc scale = (ScalePortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(2);
				DateTime end = DateTime.UtcNow.AddSeconds(3);
				while (!scale.Current.Value.HasValue && DateTime.UtcNow < end) Thread.Sleep(20);
				Assert.True(scale.Current.Value.HasValue);
				SchemaMgr.Stop();
				Assert.False(GlobalsMfc.Schema.IsRunning);
				byte[] truncated = new byte[file.Length / 2];
				Array.Copy(file, truncated, truncated.Length);
				ResultInfo failed = SchemaMgr.LoadSchema(truncated, null);
				Assert.False(failed.CanContinue);
			}
			finally
			{
				FlashMfc.VolumeName = oldVolume;
				Directory.Delete(dataDir, true);
			}
		}
	}
}
