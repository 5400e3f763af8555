// Stand-in for the project's hidden-string lookup StringLookup: returns the number it was given, as text.
public static class StringLookup
{
    public static string aj(int id) { return id.ToString(); }
    public static string et(int id) { return id.ToString(); }
}
