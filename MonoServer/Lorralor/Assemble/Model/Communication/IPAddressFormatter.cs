namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// IPv4 addresses held as numbers (first octet in the highest byte).
    /// </summary>
    public static class IPAddressFormatter
    {
        public static string LongToIP(long address)
        {
            return ((address >> 24) & 0xFF) + "." + ((address >> 16) & 0xFF) + "." + ((address >> 8) & 0xFF) + "." + (address & 0xFF);
        }
    }
}
