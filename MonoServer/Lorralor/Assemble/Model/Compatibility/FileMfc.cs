/*
 * Static passthroughs to System.IO.File for whole-file reads and writes, so any exception File
 * throws reaches the caller.
 */
using System.IO;
namespace Lorralor.Assemble.Model.Compatibility
{
  public static class FileMfc
  {
    public static void WriteAllBytes(string path, byte[] bytes)
    {
      File.WriteAllBytes(path, bytes);
    }

    public static byte[] ReadAllBytes(string filename){
      return File.ReadAllBytes(filename);
    }

    public static string ReadAllText(string filename)
    {
      return File.ReadAllText(filename);
    }

  }
}
