// Stand-in for the resources BinaryResource1/2 of the model assembly: the cipher material of
// CommBase (initial vector and TEA key, base64) is hidden; these are test values, not the maker's.
namespace Lorralor.Assemble.Model.Properties
{
    internal static class Resources
    {
        internal static string BinaryResource1 { get { return "dGVzdGl2MDE="; } }

        internal static string BinaryResource2 { get { return "dGVzdC1rZXktMDEyMzQ1Ng=="; } }
    }
}
