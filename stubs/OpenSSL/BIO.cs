// Stand-in for openssl-net's OpenSSL.Core.BIO (library not served here): a memory buffer.
namespace OpenSSL.Core
{
    public class BIO
    {
        internal readonly byte[] Data;

        public BIO(byte[] buf)
        {
            Data = buf;
        }
    }
}
