using System;
using System.Text;

namespace Lorralor.Assemble.Model.Compatibility
{
  public static class LogMfc
  {
    /// <summary>When set, trace messages are written to the debug log too.</summary>
    public static bool Trace2Debug;

    public static void Debug(string text)
    {
      Lorralor.Core.Logging.Log.Debug(text);
    }

    public static void DebugExc(string text, Exception ex)
    {
      Debug(GetExceptionInfo(text, ex));
    }

    public static string GetExceptionInfo(string text, Exception ex)
    {
      // A null exception leaves just the text followed by ": ".
      return text + ": " + (ex == null ? string.Empty : ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
    }

    /// <summary>
    /// ex must not be null. Only the type and message are appended, cut to maxLength characters,
    /// and the stack trace is left out.
    /// </summary>
    public static void GetExceptionInfoLimited(StringBuilder sb, Exception ex, int maxLength)
    {
      string info = ex.GetType().Name + ": " + ex.Message;
      sb.Append(info.Length > maxLength ? info.Substring(0, maxLength) : info);
    }

    public static void TraceBytes(byte[] data, string text)
    {
      TraceBytes(data, data == null ? 0 : data.Length, text);
    }

    /// <summary>
    /// Stops at length or at the end of data, whichever comes first, and null data gives only the
    /// text. Example: bytes 0x0A, 0xFF with length 5 give "text: 0A FF ".
    /// </summary>
    public static void TraceBytes(byte[] data, int length, string text)
    {
      var sb = new StringBuilder(text).Append(": ");
      for (int i = 0; data != null && i < length && i < data.Length; i++)
        sb.Append(data[i].ToString("X2")).Append(' ');
      Debug(sb.ToString());
    }
  }
}
