using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Tests.Logic
{
	/// <summary>
	/// A schema file made in code from the ports that build adds to its root function block,
	/// written with the schema's serializer, read back into a new schema and started, as a schema
	/// load does it. The flash folder is a fresh temp folder.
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
			Schema = new SchemaMfc(new PortFactoryMfc());
			Schema.FunctionBlock = new FunctionBlockMfc(Schema);
			using (MemoryStream stream = new MemoryStream(file))
			{
				Schema.DeSerialize(new SerializeMfc(true), stream);
			}
		}

		public LogicSchema Start()
		{
			Schema.Start();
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
			Schema.Dispose();
			if (Directory.Exists(DataDir))
			{
				Directory.Delete(DataDir, true);
			}
		}
	}
}
