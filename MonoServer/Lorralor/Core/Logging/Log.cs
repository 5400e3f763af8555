using System;
using log4net;

namespace Lorralor.Core.Logging
{
    /// <summary>
    /// The program's log over log4net; the appenders are configured by the program's start.
    /// </summary>
    public static class Log
    {
        private static ILog _log = LogManager.GetLogger(typeof(Log));

        public static void Initialize(string name)
        {
            _log = LogManager.GetLogger(typeof(Log).Assembly, name);
        }

        public static void Debug(string message) { _log.Debug(message); }

        public static void Info(string message) { _log.Info(message); }

        public static void Warn(string message) { _log.Warn(message); }

        public static void Error(string message) { _log.Error(message); }

        public static void Error(string message, Exception ex) { _log.Error(message, ex); }
    }
}
