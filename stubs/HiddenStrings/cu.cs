// Stand-in for the project's hidden lookup `cu` (ModbusComPort.Initialize logs its texts): the
// hidden text is not decoded; each lookup returns its own name.
namespace Lorralor.Assemble.Model.Common
{
    public static class cu
    {
        public static string yb() { return "yb"; }
        public static string gng() { return "gng"; }
        public static string yc() { return "yc"; }
    }
}
