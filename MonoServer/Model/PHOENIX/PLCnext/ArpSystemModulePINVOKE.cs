/*
 * Declares a P/Invoke entry into the native ArpSystemModule_Load2 export of a library at a fixed
 * absolute path.
 */
using System.Runtime.InteropServices;

namespace MonoServer.Model.PHOENIX.PLCnext;

internal class ArpSystemModulePINVOKE
{
    [DllImport("/usr/lib/libSystemModuleAndCore.so", EntryPoint = "ArpSystemModule_Load2")]
    public static extern int ArpSystemModule_Load2(string dir, string applicationName, string acfSettingsPath);
}
