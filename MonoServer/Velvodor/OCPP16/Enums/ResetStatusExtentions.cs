/*
 * Converts ResetStatus to and from text the same way, with Unknown as the fallback in both
 * directions.
 */
namespace Velvodor.OCPP16.Enums
{
    public static class ResetStatusExtentions
    {
        public static ResetStatus Parse(string text)
        {
            switch (text?.Trim())
            {
                case "Accepted": return ResetStatus.Accepted;
                case "Rejected": return ResetStatus.Rejected;
                default: return ResetStatus.Unknown;
            }
        }
        public static string AsText(this ResetStatus resetStatus)
        {
            switch (resetStatus)
            {
                case ResetStatus.Accepted: return "Accepted";
                case ResetStatus.Rejected: return "Rejected";
                // Any enum value besides Accepted and Rejected, including Unknown itself, is
                // written as "Unknown".
                default: return "Unknown";
            }
        }
    }
}
