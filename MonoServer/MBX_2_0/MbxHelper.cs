namespace MBX_2_0
{
    /// <summary>
    /// Helper class for everyday MBX tasks. Containing helping functions like Split or Merge.
    /// </summary>
    class MbxHelper
    {
        #region Merging and Splitting
        /// <summary>
        /// Combine a byte out of two nibbles
        /// </summary>
        /// <param name="FirstNibble">First Nibble will be on the left</param>
        /// <param name="SecondNibble">Second Nibble will be on the right</param>
        /// <returns>Combined Byte</returns>
        internal static byte CreateByteFromNibbles(byte FirstNibble, byte SecondNibble)
        {
            // The second nibble is masked to four bits but the first is not; bits above the low
            // four are lost only by the byte cast. Example: 0x3 and 0xA give 0x3A.
            return (byte)((FirstNibble << 4) + (SecondNibble & 0x0F));
        }
        /// <summary>
        /// Split a byte into his two nibbles
        /// </summary>
        /// <param name="Input">Byte to split</param>
        /// <param name="FirstNibble">Left nibble</param>
        /// <param name="SecondNibble">Right nibble</param>
        internal static void SplitIntoNibbles(byte Input, out byte FirstNibble,
                                              out byte SecondNibble)
        {
            // Example: 0x3A gives 0x3 and 0xA.
            FirstNibble = (byte)(Input >> 4);
            SecondNibble = (byte)(Input & 0x0F);
        }
        #endregion

        #region Extensions
        /// <summary>
        /// Checks if two byte-arrays are equal.
        /// </summary>
        /// <param name="first">First array</param>
        /// <param name="second">Second array</param>
        /// <returns>false if arrays were not equal or one or both where null, true otherwise</returns>
        internal static bool ArrayEqual(byte[] first, byte[] second)
        {
            // Two null arrays compare as unequal, so a null buffer never matches.
            if ((second == null) || (first == null) || (first.Length != second.Length))
                return false;
            for (int i = 0; i < first.Length; i++)
                if (first[i] != second[i]) return false;
            return true;
        }
        #endregion
    }
}
