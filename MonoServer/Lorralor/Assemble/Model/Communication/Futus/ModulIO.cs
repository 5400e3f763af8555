using System;
using System.Diagnostics;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Futus
{
    /// <summary>
    /// Files of the flash (FlashMfc's folders): the schema with a CRC, its copy and the previous
    /// schema on the backup volume, the config pack, the visualisation and the RSS schema.
    /// </summary>
    public static class ModulIO
    {
        private const string SchemaFile = "schema.crc";
        private const string SchemaOldFile = "schema.old.crc";

        public static string SchemaDirFileNameCrc => Path.Combine(FlashMfc.SchemaDirectoryName, SchemaFile);

        private static string BackupDir => Path.Combine(FlashMfc.BackupVolumeName, "Schema");

        private static string ConfigPackFileName => Path.Combine(FlashMfc.SchemaDirectoryName, "config.pack");

        private static string VisualizationFileName => Path.Combine(FlashMfc.VolumeName, "Visualization", "visualization.bin");

        private static string RssSchemaFileName => Path.Combine(FlashMfc.VolumeName, "Rss", "schema.rss");

        /// <summary>Writes the schema and its copy; the copy it replaces becomes the previous schema.</summary>
        public static ResultInfo SaveSchema(byte[] schema)
        {
            try
            {
                // The current copy becomes the previous schema before being overwritten. If a
                // later write fails, the previous schema already matches the copy.
                string backup = Path.Combine(BackupDir, SchemaFile);
                if (File.Exists(backup))
                    File.Copy(backup, Path.Combine(BackupDir, SchemaOldFile), true);
                // The main file and the copy get identical bytes: the schema followed by a 4-byte
                // CRC.
                byte[] data = AddCrc(schema);
                Write(SchemaDirFileNameCrc, data);
                Write(backup, data);
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, SystemMessageId.SaveDataOfTypeFailed, new[] { "Schema" });
            }
        }

        /// <summary>
        /// Reads the schema; when its CRC is wrong the copy is read and corrupted is set. No file
        /// gives an empty schema.
        /// </summary>
        public static ResultInfo LoadSchema(ref byte[] schema, ref long fileDate, out bool corrupted)
        {
            corrupted = false;
            ResultInfo result = Load(SchemaDirFileNameCrc, ref schema, ref fileDate);
            // Recovery is tried only for a non-empty schema with a bad result. An empty file fails
            // with nothing tried, and a missing file returns OK with an empty schema.
            if (schema.Length > 0 && !result.CanContinue)
            {
                // Stays true after a successful recovery from the copy, so the caller can still
                // report it.
                corrupted = true;
                byte[] copy = new byte[0];
                long copyDate = 0L;
                if (Load(Path.Combine(BackupDir, SchemaFile), ref copy, ref copyDate).CanContinue && copy.Length > 0)
                {
                    schema = copy;
                    fileDate = copyDate;
                    return ResultInfo.OK;
                }
            }
            // If the copy is unusable too, the main file's error is returned with corrupted still
            // set.
            return result;
        }

        public static ResultInfo LoadSchemaBackupOld(ref byte[] schema, ref long fileDate)
        {
            return Load(Path.Combine(BackupDir, SchemaOldFile), ref schema, ref fileDate);
        }

        /// <summary>The previous schema becomes the current one again.</summary>
        public static void RestoreSchemaBackupOld()
        {
            string old = Path.Combine(BackupDir, SchemaOldFile);
            // The old file already ends in its CRC, so it is written unchanged. A missing old file
            // throws FileNotFoundException to the caller.
            Write(SchemaDirFileNameCrc, File.ReadAllBytes(old));
            File.Copy(old, Path.Combine(BackupDir, SchemaFile), true);
        }

        /// <summary>Returns the number of bytes written.</summary>
        public static int SaveConfigPack(ConfigPack pack)
        {
            // Unlike SaveSchema, errors are not caught here and reach the caller.
            using (MemoryStream stream = new MemoryStream())
            {
                pack.Serialize(new SerializeMfc(true), stream);
                byte[] data = stream.ToArray();
                Write(ConfigPackFileName, data);
                return data.Length;
            }
        }

        /// <summary>Reads the saved config pack into the given one; no file leaves it empty.</summary>
        public static ResultInfo LoadConfigPack(ConfigPack pack)
        {
            try
            {
                if (File.Exists(ConfigPackFileName))
                {
                    using (FileStream stream = File.OpenRead(ConfigPackFileName))
                        pack.DeSerialize(new SerializeMfc(true), stream);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, SystemMessageId.LoadDataOfTypeFailed, new[] { "ConfigPack" });
            }
        }

        public static void SaveVisualization(byte[] visualization)
        {
            Write(VisualizationFileName, visualization);
        }

        public static byte[] LoadVisualization()
        {
            return File.Exists(VisualizationFileName) ? File.ReadAllBytes(VisualizationFileName) : new byte[0];
        }

        /// <summary>Time the visualisation was saved; MinValue when there is none.</summary>
        public static DateTime GetVisualizationDate()
        {
            return File.Exists(VisualizationFileName) ? File.GetLastWriteTime(VisualizationFileName) : DateTime.MinValue;
        }

        public static ResultInfo SaveRssSchema(byte[] rssSchema)
        {
            try
            {
                Write(RssSchemaFileName, rssSchema);
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, SystemMessageId.SaveDataOfTypeFailed, new[] { "RSS schema" });
            }
        }

        public static byte[] LoadRssSchema()
        {
            return File.Exists(RssSchemaFileName) ? File.ReadAllBytes(RssSchemaFileName) : new byte[0];
        }

        /// <summary>Flushes the file system buffers to the card.</summary>
        public static void SyncFat32Linux()
        {
            // Runs the sync program found on the PATH and blocks until it exits.
            using (Process process = Process.Start("sync"))
                process.WaitForExit();
        }

        private static ResultInfo Load(string fileName, ref byte[] data, ref long fileDate)
        {
            if (!File.Exists(fileName))
            {
                // fileDate keeps the value passed in when the file is missing.
                data = new byte[0];
                return ResultInfo.OK;
            }
            try
            {
                byte[] file = File.ReadAllBytes(fileName);
                fileDate = File.GetLastWriteTime(fileName).Ticks;
                // Example: a 10-byte file gives 6 bytes of data checked against the CRC in its
                // last 4 bytes. A file under 4 bytes is returned whole and fails the check.
                data = file.Length < 4 ? file : file.CopyFromByteArray(0, file.Length - 4);
                // BitConverter uses the machine's byte order, the same order AddCrc writes with.
                if (file.Length < 4 || BitConverter.ToUInt32(file, file.Length - 4) != Crc32(data))
                    return new ResultInfo(new InvalidDataException("CRC error in " + fileName), SystemMessageId.LoadDataOfTypeFailed, new[] { "Schema" });
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, SystemMessageId.LoadDataOfTypeFailed, new[] { "Schema" });
            }
        }

        private static byte[] AddCrc(byte[] data)
        {
            return data.AddByteArrays(BitConverter.GetBytes(Crc32(data)));
        }

        private static uint Crc32(byte[] data)
        {
            // Standard reflected CRC-32 with polynomial 0xEDB88320, start value and final
            // inversion 0xFFFFFFFF; "123456789" gives 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                // 0 - (crc & 1) is all ones when the low bit is set and 0 otherwise, so the
                // polynomial is applied only then.
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            return ~crc;
        }

        private static void Write(string fileName, byte[] data)
        {
            // Creates missing folders; a folder that already exists is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllBytes(fileName, data);
        }
    }
}
