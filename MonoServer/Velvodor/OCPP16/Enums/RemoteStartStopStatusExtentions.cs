/*
 * Converts RemoteStartStopStatus to and from text. Parse and AsText undo each other for Accepted
 * and Rejected, and every other value or string falls back to Unknown.
 */
namespace Velvodor.OCPP16.Enums
{
    public static class RemoteStartStopStatusExtentions
    {
        public static RemoteStartStopStatus Parse(string text)
        {
            // Matching is case-sensitive after trimming, so " Accepted " parses but "accepted"
            // gives Unknown, and null also gives Unknown.
            switch (text?.Trim())
            {
                case "Accepted": return RemoteStartStopStatus.Accepted;
                case "Rejected": return RemoteStartStopStatus.Rejected;
                default: return RemoteStartStopStatus.Unknown;
            }
        }
        public static string AsText(this RemoteStartStopStatus remoteStartStopStatus)
        {
            switch (remoteStartStopStatus)
            {
                case RemoteStartStopStatus.Accepted: return "Accepted";
                case RemoteStartStopStatus.Rejected: return "Rejected";
                default: return "Unknown";
            }
        }
    }
}
