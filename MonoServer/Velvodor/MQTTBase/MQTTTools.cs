/*
 * Converts a hex string into bytes two characters at a time, so "0A1F" gives {0x0A, 0x1F}. An odd
 * length is rejected, and a pair that is not hex makes byte.Parse throw.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Velvodor.MQTTBase
{
    public static class MQTTTools
    {
        public static byte[] HexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("Hex string length must be even");
            }

            byte[] byteArray = new byte[hexString.Length / 2];
            for (int i = 0; i < byteArray.Length; i++)
            {
                string currentByte = hexString.Substring(i * 2, 2);
                byteArray[i] = byte.Parse(currentByte, System.Globalization.NumberStyles.HexNumber);
            }

            return byteArray;
        }
    }
}
