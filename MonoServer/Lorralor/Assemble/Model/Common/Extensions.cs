using System;
using System.IO;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>Extension methods for sockets, directories and streams.</summary>
  public static class Extensions
  {
    /// <summary>连接Service的特定端口</summary>
    public static void Connect(this Socket socket, System.Net.EndPoint endpoint, TimeSpan timeout)
    {
      System.IAsyncResult result = socket.BeginConnect(endpoint, null, null);

      // Waits at most timeout; on expiry the socket is closed, so the caller cannot retry with the
      // same instance.
      bool success = result.AsyncWaitHandle.WaitOne(timeout, true);
      if (success)
      {
        socket.EndConnect(result); // 如果连接失败，这个地方会引发Exception
      }
      else
      {
        socket.Close();
        throw new SocketException(10060);
      }
    }

    /// <summary>
    /// Copies the contents of one directory to another.
    /// </summary>
    public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
    {
      DirectoryInfo dir = new DirectoryInfo(sourceDirName);
      DirectoryInfo[] dirs = dir.GetDirectories();

      // If the source directory does not exist, throw an exception.
      if (!dir.Exists)
      {
        throw new DirectoryNotFoundException(cy.yq(-1704815756) + sourceDirName);
      }

      // If the destination directory does not exist, create it.
      if (!Directory.Exists(destDirName))
      {
        Directory.CreateDirectory(destDirName);
      }

      // Get the file contents of the directory to copy.
      FileInfo[] files = dir.GetFiles();

      // Existing files in the destination are not overwritten; CopyTo throws on the first one it
      // finds.
      foreach (FileInfo file in files)
      {
        // Create the path to the new copy of the file.
        string temppath = System.IO.Path.Combine(destDirName, file.Name);

        // Copy the file.
        file.CopyTo(temppath, false);
      }

      // If copySubDirs is true, copy the subdirectories.
      if (copySubDirs)
      {
        // copySubDirs is passed on, so the copy recurses to every depth.
        foreach (DirectoryInfo subdir in dirs)
        {
          // Create the subdirectory.
          string temppath = System.IO.Path.Combine(destDirName, subdir.Name);

          // Copy the subdirectories.
          DirectoryCopy(subdir.FullName, temppath, copySubDirs);
        }
      }
    }

    /// <summary>Writes the whole byte array to the stream.</summary>
    public static void Write(this MemoryStream stream, byte[] bytes)
    {
      stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Reads the whole content of the stream into a new array.</summary>
    public static byte[] GetBufferCopy(this MemoryStream stream)
    {
      byte[] buffer = new byte[stream.Length];
      // Reads from the start regardless of the current Position and leaves Position at the end.
      stream.Position = 0;
      stream.Read(buffer, 0, (int)stream.Length);
      return buffer;
    }
  }
}
