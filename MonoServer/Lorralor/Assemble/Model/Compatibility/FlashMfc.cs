using System.IO;

namespace Lorralor.Assemble.Model.Compatibility
{
  /// <summary>
  /// The controller's flash: folders under the data folder (VolumeName) that hold the schema,
  /// its config pack, the visualisation, the RSS schema and firmware updates.
  /// </summary>
  public static class FlashMfc
  {
    public static string VolumeName = "/boot/Assemble";

    public static string BackupVolumeName = "/boot/Assemble/Backup";

    public static string SchemaDirectoryName => Path.Combine(VolumeName, "Schema");

    public static string FirmwareUpdateFileName => Path.Combine(VolumeName, "Firmware", "update.bin");

    public static string FirmwareUpdateReadyFileName => Path.Combine(VolumeName, "Firmware", "update.ready");

    /// <summary>Deletes the schema folder with the schema and its config pack.</summary>
    public static void ResetFlash()
    {
      LogMfc.Debug("Reset flash " + SchemaDirectoryName);
      if (Directory.Exists(SchemaDirectoryName))
        Directory.Delete(SchemaDirectoryName, true);
    }
  }
}
