using System.IO;

namespace Lorralor.Assemble.Model.Compatibility
{
  /// <summary>
  /// Size and use of the file system that holds a folder.
  /// </summary>
  public class FileSystemSpace
  {
    public long TotalBytes { get; private set; }
    public long AvailableBytes { get; private set; }
    public long UsedBytes { get { return TotalBytes - AvailableBytes; } }
    public double UsedFraction { get { return TotalBytes > 0 ? UsedBytes / (double)TotalBytes : 1.0; } }

    public static FileSystemSpace Get(string folder)
    {
      DriveInfo drive = new DriveInfo(Path.GetFullPath(folder));
      return new FileSystemSpace { TotalBytes = drive.TotalSize, AvailableBytes = drive.AvailableFreeSpace };
    }
  }
}
