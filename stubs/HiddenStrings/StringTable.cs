// Stand-in for the project's hidden-string lookup StringTable: returns the number it was given, as text.
namespace Lorralor.Assemble.Model.Common
{
    public static class StringTable
    {
        public static string Get(int id) { return id.ToString(); }
    }
}
