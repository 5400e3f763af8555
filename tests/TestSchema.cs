using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A schema file loaded by SchemaMgr.LoadSchema and started by SchemaMgr.Start, as the runtime
	/// does it behind its licence gate, with a fresh temp data folder; stopped and disposed on
	/// Dispose.
	/// </summary>
	public sealed class TestSchema : IDisposable
	{
		public readonly SchemaMfc Schema;
		public readonly string DataDir = Directory.CreateTempSubdirectory("schema").FullName;
		private readonly string volume = FlashMfc.VolumeName;
		private readonly string backupVolume = FlashMfc.BackupVolumeName;

		/// <summary>A new schema with its root function block, to build in code.</summary>
		public static SchemaMfc New(int version = 30)
		{
			SchemaMfc schema = new SchemaMfc(new PortFactoryMfc()) { ControlSystemGuid = "0123456789ABCDEF0123456789ABCDEF", VersionNumber = version };
			schema.FunctionBlock = new FunctionBlockMfc(schema) { Name = "Plant" };
			return schema;
		}

		/// <summary>The schema file, written with the schema's serializer; the built schema is disposed.</summary>
		public static byte[] Serialize(SchemaMfc built)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				built.Serialize(built.Serializer, stream);
				built.Dispose();
				return stream.ToArray();
			}
		}

		/// <summary>
		/// The ports that build adds to the root function block of a schema of the newest version
		/// the ports know, so each has all its connectors.
		/// </summary>
		public TestSchema(Action<FunctionBlockMfc> build) : this(Build(build))
		{
		}

		public TestSchema(SchemaMfc built, ConfigPack pack = null) : this(Serialize(built), pack ?? new ConfigPack())
		{
		}

		public TestSchema(byte[] file, ConfigPack pack)
		{
			FlashMfc.VolumeName = DataDir;
			FlashMfc.BackupVolumeName = Path.Combine(DataDir, "Backup");
			LinuxNetworkManager network = new LinuxNetworkManager { ConfigFile = Path.Combine(DataDir, "network"), ManageInterfaces = false };
			Framework.NetworkManager = network;
			Framework.Server = new CommServerMFTCP(network);
			Framework.PDC = new ProcessDataOnline("test");
			Framework.Client = new CommClientMfc(Framework.PDC, network);
			Assert.True(SchemaMgr.LoadSchema(file, pack).CanContinue);
			Schema = GlobalsMfc.Schema;
		}

		private static SchemaMfc Build(Action<FunctionBlockMfc> build)
		{
			SchemaMfc schema = New(36);
			build(schema.FunctionBlock);
			return schema;
		}

		public TestSchema Start()
		{
			SchemaMgr.Start();
			return this;
		}

		public T Port<T>(ushort address) where T : PortBaseMfc
		{
			return (T)Schema.FunctionBlock.FindFBAddress(address);
		}

		public static bool WaitFor(Func<bool> condition, int ms)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition() && DateTime.UtcNow < end)
			{
				Thread.Sleep(20);
			}
			return condition();
		}

		public void Dispose()
		{
			SchemaMgr.Stop();
			GlobalsMfc.Schema.Dispose();
			GlobalsMfc.Schema = null;
			FlashMfc.VolumeName = volume;
			FlashMfc.BackupVolumeName = backupVolume;
			Directory.Delete(DataDir, true);
		}
	}
}
