namespace MBX_2_0
{
    abstract class MBX_DEFINES
    {
        /// <summary>
        /// No Transmissions with only one bit  where allowed in the specified MBX 2.0
        /// </summary>
        public static int MIN_WINDOWSIZE = 1;
    }
}
