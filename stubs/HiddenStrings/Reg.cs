// Stand-in for the project's hidden-string lookup Reg: returns the key it was given, as text.
namespace Lorralor.Assemble.Model.Common
{
    public static class Reg
    {
        public static string Get(string key) { return key; }
    }
}
