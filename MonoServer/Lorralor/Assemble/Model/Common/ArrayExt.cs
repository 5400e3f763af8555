using System;

namespace Lorralor.Assemble.Model.Common
{
    public static class ArrayExt
    {
        public static byte[] CopyFromByteArray(this byte[] source, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        public static byte[] AddByteArrays(this byte[] first, byte[] second)
        {
            // When one side is null, the other array itself is returned, not a copy. Both null
            // returns null.
            if (first == null) return second;
            if (second == null) return first;
            byte[] result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        /// <summary>Cuts the buffer to the given length; false when it is shorter.</summary>
        public static bool EnsureLength(ref byte[] data, int length)
        {
            if (data == null || data.Length < length) return false;
            // Resize assigns a new array to data. Other references still point to the old, longer
            // array.
            if (data.Length > length) Array.Resize(ref data, length);
            return true;
        }
    }
}
