using System;
using log4net;

namespace Velvodor.MQTTBase
{
    /// <summary>
    /// Debug log of the MQTT device manager, written to the program's log.
    /// </summary>
    public static class LogMQTT
    {
        private static readonly ILog m_log = LogManager.GetLogger("MQTT");

        public static void Debug(string message)
        {
            m_log.Debug(message);
        }
        public static void DebugExc(string message, Exception exc)
        {
            m_log.Debug(message, exc);
        }
    }
}
