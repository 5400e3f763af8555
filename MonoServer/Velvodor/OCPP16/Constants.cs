using System;
using System.Globalization;

namespace Velvodor.OCPP16
{
    public static class Constants
    {
        /// <summary>
        /// The WebSocket connector assembly, loaded from the program's folder, and its classes.
        /// </summary>
        public const string Dll_Connector_NET = "Velvodor.OCPP16.WSS.dll";
        public const string Dll_Connector_NET_CLASS = "Velvodor.OCPP16.WSS.OCPP_WssClient";
        public const string Dll_Connector_NET_SERVER_CLASS = "Velvodor.OCPP16.WSS.OCPP_WssServer";

        /// <summary>
        /// The second connector assembly tried when the first is missing.
        /// </summary>
        public const string Dll_Connector_OWIN = "Velvodor.OCPP16.OCPP_Processor_OWIN.dll";
        public const string Dll_Connector_OWIN_CLASS = "Velvodor.OCPP16.OWIN.OCPP_WssClient";
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// ISO 8601 text in UTC, e.g. 2024-05-01T12:00:00Z, with milliseconds if asked for.
        /// </summary>
        public static string ToIso8601(this DateTime dateTime, bool withMilliseconds)
        {
            DateTime utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
            return utc.ToString(withMilliseconds ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
