using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.MonoServer.FrameworkService;

namespace Tests.Logic
{
	/// <summary>
	/// A schema file made in code from the ports that build adds to its root function block,
	/// written with the schema's serializer, loaded by SchemaMgr.LoadSchema and started by
	/// SchemaMgr.Start, as the runtime does it behind its licence gate. The flash folder is a fresh
	/// temp folder.
	/// </summary>
	internal sealed class LogicSchema : IDisposable
	{
		public readonly SchemaMfc Schema;
		public readonly string DataDir;

		public LogicSchema(Action<FunctionBlockMfc> build)
		{
			DataDir = Path.Combine(Path.GetTempPath(), "logic-" + Guid.NewGuid().ToString("N"));
			FlashMfc.VolumeName = DataDir;
			FlashMfc.BackupVolumeName = Path.Combine(DataDir, "Backup");
			// A schema of the newest version the ports know, so each has all its connectors.
			SchemaMfc source = new SchemaMfc(new PortFactoryMfc()) { VersionNumber = 36 };
			source.FunctionBlock = new FunctionBlockMfc(source) { Name = "Logic" };
			build(source.FunctionBlock);
			byte[] file;
			using (MemoryStream stream = new MemoryStream())
			{
				source.Serialize(source.Serializer, stream);
				source.Dispose();
				file = stream.ToArray();
			}
			if (Framework.Server == null)
			{
				LinuxNetworkManager network = new LinuxNetworkManager { ConfigFile = Path.Combine(Path.GetTempPath(), "logic-network"), ManageInterfaces = false };
				Framework.NetworkManager = network;
				Framework.Server = new CommServerMFTCP(network);
				Framework.PDC = new ProcessDataOnline("logic");
				Framework.Client = new CommClientMfc(Framework.PDC, network);
			}
			if (!SchemaMgr.LoadSchema(file, new ConfigPack()).CanContinue)
			{
				throw new InvalidDataException("schema not loaded");
			}
			Schema = GlobalsMfc.Schema;
		}

		public LogicSchema Start()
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
			Schema.Dispose();
			if (Directory.Exists(DataDir))
			{
				Directory.Delete(DataDir, true);
			}
		}
	}
}
