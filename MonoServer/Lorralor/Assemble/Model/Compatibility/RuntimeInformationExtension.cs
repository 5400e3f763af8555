using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// Texts about the machine and runtime the program runs on, for the log.
    /// </summary>
    public static class RuntimeInformationExtension
    {
        public static string GetOSInformation()
        {
            return RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture;
        }

        public static string GetEnvironmentInformation()
        {
            return RuntimeInformation.FrameworkDescription;
        }

        public static string GetInstallationType()
        {
            return RuntimeInformation.RuntimeIdentifier;
        }
    }
}
