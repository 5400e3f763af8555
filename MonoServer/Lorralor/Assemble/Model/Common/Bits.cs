using System;

namespace Lorralor.Assemble.Model.Common
{
    public static class Bits
    {
        public static bool IsBitSet(byte b, int pos)
        {
            // pos counts from the least significant bit, where 0 is the lowest.
            return (((b >> pos) & 0x1) == 1);
        }

        public static int GetBit(byte b, int pos)
        {
            return (b >> pos) & 0x1;
        }

        public static bool GetBool(byte b, int pos)
        {
            return (((b >> pos) & 0x1) == 1);
        }
        public static bool GetBool(long l, int pos)
        {
            return (((l >> pos) & 0x1) == 1);
        }

        public static bool IsBitSet(short s, int pos)
        {
            return (((s >> pos) & 0x1) == 1);
        }

        public static bool IsBitSet(this ushort s, int pos)
        {
            return (((s >> pos) & 0x1) == 1);
        }


        public static byte SetBit(byte b, int pos, bool bit)
        {
            if (bit)
                b = (byte) (b | (0x1 << pos));
            else
                b = (byte) (b & (~(0x1 << pos)));
            return b;
        }

        public static void SetBit(ref long l, int pos, bool bit)
        {
            if (bit)
                l = (l | ((long) 0x1 << pos));
            else
                l = (l & (~((long) 0x1 << pos)));
        }

        public static byte Get8from2(byte b1, byte b2, int offset)
        {
            // offset von byte1, welcher in das 8-bit-Byte einfließt
            return (byte) ((b1 >> offset) + (b2 << (8 - offset)));
        }

        public static int Get10from2(byte b1, byte b2)
        {
            // liefert 10 bit aus zwei Byte ab LSB
            return b1 + 256 * (b2 & 0x03);
        }

        /// <summary>
        /// Mono Byte holen ab Position 4 liefert 4 bit
        /// </summary>
        /// <param name="b1"></param>
        /// <returns></returns>
        public static byte Get4pos7(byte b1)
        {
            // Returns the high nibble, 0 to 15.
            return (byte) (b1 >> 4);
        }

        /// <summary>
        /// Mono byte holen ab Position 0 liefert 4 bit
        /// </summary>
        /// <param name="b1"></param>
        /// <returns></returns>
        public static byte Get4pos0(byte b1)
        {
            return (byte) (b1 & 0x0F);
        }

        /// <summary>
        /// Mono Byte holen ab Position 0 liefert 3 bit
        /// </summary>
        /// <param name="b1"></param>
        /// <returns></returns>
        public static byte Get3pos0(byte b1)
        {
            return (byte) (b1 & 0x07);
        }

        /// <summary>
        /// Mono Byte holen ab Position 0 liefert 7 bit
        /// </summary>
        /// <param name="b1"></param>
        /// <returns></returns>
        public static byte Get7Pos6(byte b1)
        {
            // Masks bits 0 to 6, dropping only bit 7.
            return (byte) (b1 & 0x7F);
        }

        /// <summary>
        /// unsigned
        /// iMsb gemeint ist das Byte vom Typ MSB, woher ab
        /// 3 auch positive Zahlen gelesen werden können wegen uint Cast
        /// besonders für energyverbrauchsberechnung
        /// </summary>
        /// <param name="data"></param>
        /// <param name="iMsb"></param>
        /// <returns></returns>
        public static uint GetUintMsbFirst(byte[] data, int iMsb)
        {
            // data[iMsb] << 24 is an int and goes negative when the byte is 0x80 or more. The uint
            // cast restores the full 32-bit pattern. Needs iMsb + 3 inside the array.
            return (uint) (data[iMsb + 3]
                           + (data[iMsb + 2] << 8)
                           + (data[iMsb + 1] << 16)
                           + (data[iMsb + 0] << 24));
        }

        /// <summary>
        /// unsigned, 
        /// iLsb gemeint ist das Byte vom Typ LSB, woher ab
        /// 3 auch positive Zahlen gelesen werden können wegen uint Cast
        /// </summary>
        /// <param name="data"></param>
        /// <param name="iLsb"></param>
        /// <returns></returns>
        public static uint GetUintLsbFirst(byte[] data, int iLsb)
        {
            // Same layout reversed: data[iLsb] is bit 0 to 7. Needs iLsb + 3 inside the array.
            return (uint) (data[iLsb + 0]
                           + (data[iLsb + 1] << 8)
                           + (data[iLsb + 2] << 16)
                           + (data[iLsb + 3] << 24));
        }

        public static short GetShortLsbFirst(byte[] data, int iLsb)
        {
            // The sum is built as an int and then truncated, so bytes 0xFF, 0xFF give -1 here and
            // 65535 in the ushort version.
            return (short) (data[iLsb] + (data[iLsb + 1] << 8));
        }

        public static ushort GetUshortLsbFirst(byte[] data, int iLsb)
        {
            return (ushort) (data[iLsb] + (data[iLsb + 1] << 8));
        }

        /// <summary>
        /// Hole 3 bits des min. 3 bits großen Bytes, ab bit 5
        /// </summary>
        /// <param name="b1"></param>
        /// <returns></returns>
        public static byte Get3pos7(byte b1)
        {
            // Bits 5 to 7 moved down to 0 to 2, giving 0 to 7.
            return (byte) ((b1 & 0xE0) >> 5);
        }

        public static byte Get3pos6(byte b1)
        {
            return (byte) ((b1 & 0x70) >> 4);
        }

        public static byte Get2pos6(byte b1)
        {
            return (byte) ((b1 & 0x60) >> 5);
        }

        public static byte Get2pos5(byte b1)
        {
            return (byte) ((b1 & 0x30) >> 4);
        }

        public static byte Get5pos4(byte b1)
        {
            // Masks bits 0 to 4.
            return (byte) (b1 & 0x1F);
        }

        public static byte Set3pos(byte b1, double value, int pos)
        {
            // The double is truncated toward zero before masking, so 2.9 is treated as 2.
            return Set3pos(b1, (int) value, pos);
        }

        public static byte Set3pos(byte b1, int value, int pos)
        {
            // Uses addition, so the target bits must already be zero or the carry spills into
            // other bits. pos names the highest bit of the group, so the value occupies pos-2 to
            // pos and pos must be at least 2.
            return (byte) (b1 + ((value & 0x07) << (pos - 2)));
        }

        public static byte Set4pos(byte b1, double value, int pos)
        {
            return Set4pos(b1, (int) value, pos);
        }

        public static byte Set4pos(byte b1, int value, int pos)
        {
            // As with Set3pos: the value occupies bits pos-3 to pos, the target bits must be zero,
            // and pos must be at least 3.
            return (byte) (b1 + ((value & 0x0F) << (pos - 3)));
        }


        public static void SetShortLsbFirst(byte[] userData, int lsb, short figval)
        {
            // Low byte first. The casts keep only the lowest 8 bits of each shifted value.
            userData[lsb] = (byte) figval;
            userData[lsb + 1] = (byte) (figval >> 8);
        }

        public static void SetUintLsbFirst(byte[] userData, int lsb, uint figval)
        {
            userData[lsb + 0] = (byte) figval;
            figval = figval >> 8;
            userData[lsb + 1] = (byte) figval;
            figval = figval >> 8;
            userData[lsb + 2] = (byte) figval;
            figval = figval >> 8;
            userData[lsb + 3] = (byte) figval;
        }

        /// <summary>
        /// The index receives the most significant byte. The value is written to msb through
        /// msb+3, highest byte first, so it mirrors GetUintMsbFirst.
        /// </summary>
        public static void SetUintMsbFirst(byte[] userData, int msb, uint figval)
        {
            userData[msb + 3] = (byte) figval;
            figval = figval >> 8;
            userData[msb + 2] = (byte) figval;
            figval = figval >> 8; // damit wird von LSB => MSB konvertiert
            userData[msb + 1] = (byte) figval;
            figval = figval >> 8;
            userData[msb + 0] = (byte) figval;
        }
    }
}
