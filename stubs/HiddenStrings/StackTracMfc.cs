// Stand-in for the project's hidden-string lookup Lorralor.Diagnostics.StackTracMfc (alias `cy`):
// the hidden text is not decoded; each lookup returns the number it was given, as text.
namespace Lorralor.Diagnostics
{
    public static class StackTracMfc
    {
        public static string yq(int id) { return id.ToString(); }
    }
}

namespace Lorralor.Assemble.Model.Common
{
    // Files that use `cy` without the alias reach it here.
    public static class cy
    {
        public static string yq(int id) { return id.ToString(); }
    }
}
