// Stand-in for the runtime's licence key check. The key scheme is the maker's and can't be had:
// a key it is given is stored in the data folder, and the runtime is never activated.
using System.IO;

namespace Lorralor.Assemble.Model.Compatibility
{
    public static class LicenseKey
    {
        public static bool IsValid()
        {
            return false;
        }

        public static void SaveNewKey(byte[] key)
        {
            Directory.CreateDirectory(FlashMfc.VolumeName);
            File.WriteAllBytes(Path.Combine(FlashMfc.VolumeName, "License.key"), key);
            LogMfc.Debug("License key saved (" + key.Length + " bytes)");
        }
    }
}
