// Stand-in for libSystemModuleAndCore.so of the PLCnext firmware (bound by the first commit's
// 003 MonoServer/Model/PHOENIX/PLCnext/ArpSystemModulePINVOKE.cs at /usr/lib, not served here):
// ArpSystemModule_Load2 loads the runtime of the stand-in ArpPlcAnsiC with the project in dir
// (0 = loaded, 3 = the project folder does not exist).
namespace MonoServer.Model.PHOENIX.PLCnext;

internal class ArpSystemModulePINVOKE
{
    public static int ArpSystemModule_Load2(string dir, string applicationName, string acfSettingsPath)
    {
        return ArpPlcAnsiC.LoadSystem(dir, applicationName, acfSettingsPath);
    }
}
