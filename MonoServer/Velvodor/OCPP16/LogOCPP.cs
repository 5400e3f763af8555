using System;
using System.IO;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// The debug log of the OCPP library: one line per entry in OCPP.log beside the program.
    /// </summary>
    public static class LogOCPP
    {
        private static readonly object _lock = new object();

        public static string GetFileName()
        {
            return Path.Combine(AppContext.BaseDirectory, "OCPP.log");
        }

        public static void Debug(string text)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(GetFileName(), DateTime.UtcNow.ToIso8601(true) + " " + text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        public static void DebugExc(string text, Exception ex)
        {
            Debug(text + " EXCEPTION: " + ex);
        }
    }
}

namespace Velvodor.OCPP16.INTERN
{
    /// <summary>
    /// The library's log as the internal server classes call it.
    /// </summary>
    public static class LogOCPP
    {
        public static void Debug(string text) { Velvodor.OCPP16.LogOCPP.Debug(text); }
        public static void DebugExc(string text, Exception ex) { Velvodor.OCPP16.LogOCPP.DebugExc(text, ex); }
    }

    /// <summary>
    /// The vendor id and message ids of this library's DataTransfer messages.
    /// </summary>
    public static class VendorDef
    {
        public const string VendorName = "Velvodor";
        public const string RefreshStatus = "RefreshStatus";
        public const string Heartbeat = "Heartbeat";
    }
}
