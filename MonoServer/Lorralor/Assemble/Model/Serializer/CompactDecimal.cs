/*
 * Encodes a decimal as a one-byte header holding scale, sign and kind, followed by an unsigned
 * 7-bit varint of the 96-bit mantissa, and decodes it back from a stream or a byte array.
 * Serialize first strips trailing zeros, so 1.5m and 1.50m produce the same bytes, then picks the
 * zero, 64-bit or 96-bit kind from the mantissa. Both decoders read the header, dispatch on the
 * kind and rebuild the decimal from three 32-bit words; the array decoder also requires the value
 * to fill the whole buffer, while the stream decoder reads only the bytes it needs.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Lorralor.Assemble.Model.Serializer;

/// <summary>
/// .NET wire format ≤ 15-byte self-describing var-int.
///
/// ─ Layout ───────────────────────────────────────
/// header  (1 byte)
///   bit0-4 : scale 0-28
///   bit5   : sign   (1 = negative)
///   bit6-7 : kind   00=zero 01=u64 11=u96
/// body
///   zero → none
///   u64  → 7-bit little-endian varint of low-64
///   u96  → 7-bit little-endian varint of full 96-bit
/// Max body = 14 bytes → total ≤ 15 bytes.
/// </summary>
public static class CompactDecimal
{
    const byte KindZero  = 0;   // 00000000
    /// <summary>
    /// Kinds sit in the top two bits as 0x40 and 0xC0; the pattern 0x80 is never written and both
    /// decoders reject it.
    /// </summary>
    const byte KindVarU64 = 64, KindVarU96 = 192; // 01xx---- / 11xx----

    #region ── encode ───────────────────────────────────────────
    public static void Serialize(Stream stream, decimal value)
        => stream.Write(Serialize(value));

    /// <summary>Returns compact byte[] (≥1 byte, ≤15 bytes).</summary>
    public static byte[] Serialize(decimal value)
    {
        // Example: 1.500m has mantissa 1500 and scale 3 and becomes 15 with scale 1. Zero comes
        // back as plain 0M, so every zero encodes as the single byte 0x00.
        value = Normalize(value);

        int[] bits = decimal.GetBits(value);
        uint lo  = (uint)bits[0],
             mid = (uint)bits[1],
             hi  = (uint)bits[2];
        bool neg = (bits[3] & 0x80000000) != 0;
        // Decimal scale is at most 28, so the five-bit header field holds it without loss.
        int scale= (bits[3] >> 16) & 0x7F;

        // zero
        if (lo==0 && mid==0 && hi==0)
            return new[]{ (byte)(KindZero | (neg?0x20:0) | (scale&0x1F)) };

        byte[] buf = new byte[15];
        int i = 0;
        byte hdr = (byte)((scale & 0x1F) | (neg?0x20:0));

        // Worked case: 1.5m gives mantissa 15, header 1 | 0x40 = 0x41 and one body byte 0x0F;
        // -1.5m also sets 0x20 for header 0x61. A 64-bit mantissa needs at most 10 varint bytes,
        // so the limit checks in this branch cannot fire.
        if (hi == 0)  // only low-64 needed
        {
            ulong data = ((ulong)mid << 32) | lo;
            buf[i++] = (byte)(hdr | KindVarU64);
            while (data >= 0x80UL)
            {
                if (i >= buf.Length) throw new InvalidOperationException("CompactDecimal: exceeds 15-byte limit.");
                // Low seven bits first, with the high bit set to mark that another byte follows.
                buf[i++] = (byte)((data & 0x7F) | 0x80);
                data >>= 7;
            }
            if (i >= buf.Length) throw new InvalidOperationException("CompactDecimal: exceeds 15-byte limit.");
            buf[i++] = (byte)data;
        }
        else         // need 96-bit
        {
            // 96 bits need at most 14 seven-bit groups, so the header plus body fits the 15-byte
            // buffer.
            if (VarLen96(lo, mid, hi) > 14) throw new InvalidOperationException("CompactDecimal: 96-bit varint > 14 bytes.");
            buf[i++] = (byte)(hdr | KindVarU96);
            i = WriteVarUInt96(buf, i, lo, mid, hi);
        }

        // Returns the buffer itself only when all 15 bytes are used; otherwise copies the used
        // prefix.
        if (i == buf.Length) return buf;
        var trim = new byte[i];
        Buffer.BlockCopy(buf, 0, trim, 0, i);
        return trim;
    }
    #endregion

    #region ── decode ───────────────────────────────────────────
    public static decimal Deserialize(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException("stream");

        // ReadByte returns -1 at end of stream, which is reported as truncation.
        int firstByte = stream.ReadByte();
        if (firstByte < 0) throw new FormatException("Truncated compact-decimal.");
        byte hdr = (byte)firstByte;
        int scale = hdr & 0x1F;
        bool neg = (hdr & 0x20) != 0;
        // The header is decoded as given; a scale field of 29 to 31 makes the decimal constructor
        // throw ArgumentOutOfRangeException.
        byte kind = (byte)(hdr & 0xC0);

        if (kind == KindZero)
        {
            // Keeps the header's sign and scale, so a zero header with those bits set decodes to a
            // signed or scaled zero.
            return new decimal(0, 0, 0, neg, (byte)scale);
        }

        uint lo, mid, hi;
        switch (kind)
        {
            case KindVarU64:
                // The 64-bit value splits into lo and mid; hi stays zero, as in the writer.
                ulong data64 = ReadVarUInt64(stream);
                lo = (uint)data64;
                mid = (uint)(data64 >> 32);
                hi = 0u;
                break;

            case KindVarU96:
                ReadVarUInt96(stream, out lo, out mid, out hi);
                break;

            default:
                throw new FormatException("Unknown compact-decimal kind.");
        }

        return new decimal((int)lo, (int)mid, (int)hi, neg, (byte)scale);
    }

    /// <summary>
    /// Accepts at most 10 bytes: shift runs 0, 7, ..., 63, and a continuation bit on the tenth byte
    /// pushes shift to 70 and throws.
    /// </summary>
    static ulong ReadVarUInt64(Stream s)
    {
        if (s == null) throw new ArgumentNullException("s");
        ulong result = 0; int shift = 0;
        do { int rb = s.ReadByte();
             if (rb < 0) throw new FormatException("Truncated VarUInt64.");
             byte b = (byte)rb;
             result |= ((ulong)(b & 0x7F)) << shift;
             if ((b&0x80)==0) break;
             shift += 7;
        } while (shift <= 63);
        if (shift>63) throw new FormatException("VarUInt64 too long.");
        return result;
    }

	/// <summary>
	/// Same scheme over 96 bits: 14 bytes at shifts 0 to 91, and a continuation on the fourteenth
	/// gives 98 and throws, matching the writer's 14-byte body limit.
	/// </summary>
	static void ReadVarUInt96(Stream s, out uint lo, out uint mid, out uint hi)
    {
        if (s == null) throw new ArgumentNullException("s");
		lo=mid=hi=0;
		int shift=0;
		do
        {
			int rb = s.ReadByte();
			if (rb < 0) throw new FormatException("Truncated VarUInt96.");
			byte b = (byte)rb;
			uint chunk=(uint)(b & 0x7F);
			AddShifted7(ref lo,ref mid,ref hi,chunk,shift);
			if((b&0x80)==0) break;
			shift+=7;
		}
        while(shift<=95);
		if(shift>95) throw new FormatException("VarUInt96 too long.");
	}

    // Helpers and buffer-based deserializer for array fallback (byte[] overload)
    public static decimal Deserialize(byte[] data)
    {
        if (data == null) throw new ArgumentNullException("data");
        if (data.Length == 0) throw new ArgumentException("Empty buffer.", "data");

        int idx = 0;
        byte hdr = data[idx++];
        int scale = hdr & 0x1F;
        bool neg = (hdr & 0x20) != 0;
        byte kind = (byte)(hdr & 0xC0);

        if (kind == KindZero)
        {
            // A zero value is one header byte, so any further byte is rejected.
            if (idx != data.Length) throw new FormatException("Extra bytes after compact-decimal value.");
            return new decimal(0, 0, 0, neg, (byte)scale);
        }

        uint lo, mid, hi;
        switch (kind)
        {
            case KindVarU64:
                {
                    ulong data64 = ReadVarUInt64(data, ref idx);
                    lo = (uint)data64;
                    mid = (uint)(data64 >> 32);
                    hi = 0u;
                    break;
                }
            case KindVarU96:
                {
                    ReadVarUInt96(data, ref idx, out lo, out mid, out hi);
                    break;
                }
            default:
                throw new FormatException("Unknown compact-decimal kind.");
        }

        // The buffer must hold exactly one value; trailing bytes are an error here, whereas the
        // stream overload leaves them unread.
        if (idx != data.Length) throw new FormatException("Extra bytes after compact-decimal value.");
        return new decimal((int)lo, (int)mid, (int)hi, neg, (byte)scale);
    }
    #endregion

    #region ── helpers ──────────────────────────────────────────
    static decimal Normalize(decimal value)
    {
        if (value == 0M) return 0M;
        int[] b = decimal.GetBits(value);
        uint lo=(uint)b[0], mid=(uint)b[1], hi=(uint)b[2];
        int  scale = (b[3]>>16)&0x7F;
        bool neg   = (b[3]&0x80000000)!=0;

        // lo % 10 is only a quick filter; the exact test is the full 96-bit remainder, and a
        // division is kept only when that remainder is zero. Sign is carried through, so -1.50m
        // becomes -1.5m.
        while (scale>0 && (lo%10)==0)
        {
            uint l=lo, m=mid, h=hi;
            uint rem; DivRem96By10(ref l,ref m,ref h,out rem);
            if (rem!=0) break;
            lo=l; mid=m; hi=h;
            scale--;
        }
        return new decimal((int)lo,(int)mid,(int)hi,neg,(byte)scale);
    }
    static void DivRem96By10(ref uint lo, ref uint mid, ref uint hi, out uint rem)
    {
        // Long division from the high word down: the remainder carried into each step is below 10,
        // so t stays under 10 × 2^32 and fits in a ulong.
        ulong t=0;
        t=(t<<32)|hi; hi=(uint)(t/10); t%=10;
        t=(t<<32)|mid; mid=(uint)(t/10); t%=10;
        t=(t<<32)|lo; lo=(uint)(t/10); t%=10;
        rem=(uint)t;
    }
    static uint ReadUInt32LE(byte[] s,int offset)
    {
        if (s == null) throw new ArgumentNullException("s");
        if (offset < 0 || offset + 4 > s.Length) throw new FormatException("Truncated compact-decimal.");
        return (uint)(s[offset] | (s[offset + 1] << 8) | (s[offset + 2] << 16) | (s[offset + 3] << 24));
    }
    static ulong ReadVarUInt64(byte[] s,ref int idx)
    {
        if (s == null) throw new ArgumentNullException("s");
        ulong result=0; int shift=0;
        do{
            if(idx>=s.Length) throw new FormatException("Truncated VarUInt64.");
            byte b=s[idx++];
            result|=((ulong)(b&0x7F))<<shift;
            if((b&0x80)==0) break;
            shift+=7;
        }while(shift<=63);
        if(shift>63) throw new FormatException("VarUInt64 too long.");
        return result;
    }
    static int VarLen96(uint lo, uint mid, uint hi)
    {
        int len=1;
        // Counts seven-bit groups by shifting the 96-bit value right by 7 until it fits in one
        // group; 0x80 gives 2, and 0 gives 1.
        while(hi!=0||mid!=0||lo>=0x80){uint l=(lo>>7)|(mid<<25);uint m=(mid>>7)|(hi<<25);uint h=hi>>7;lo=l;mid=m;hi=h;len++;}
        return len;
    }
    static int WriteVarUInt96(byte[] buf,int i,uint lo,uint mid,uint hi)
    {
        while(hi!=0||mid!=0||lo>=0x80)
        {
            if(i>=buf.Length) throw new InvalidOperationException("CompactDecimal: exceeds 15-byte limit.");
            buf[i++]=(byte)((lo&0x7F)|0x80);
            // Shifts the three words right by 7 as one 96-bit value, moving each word's low bits
            // into the top of the word below.
            uint l=(lo>>7)|(mid<<25);uint m=(mid>>7)|(hi<<25);uint h=hi>>7;
            lo=l;mid=m;hi=h;
        }
        if(i>=buf.Length) throw new InvalidOperationException("CompactDecimal: exceeds 15-byte limit.");
        buf[i++]=(byte)lo;
        return i;
    }
    static void ReadVarUInt96(byte[] s,ref int idx,out uint lo,out uint mid,out uint hi)
    {
        if (s == null) throw new ArgumentNullException("s");
        lo = 0; mid = 0; hi = 0;
        int shift = 0;
        do
        {
            if (idx >= s.Length) throw new FormatException("Truncated VarUInt96.");
            byte b = s[idx++];
            uint chunk = (uint)(b & 0x7F);
            AddShifted7(ref lo, ref mid, ref hi, chunk, shift);
            if ((b & 0x80) == 0) break;
            shift += 7;
        } while (shift <= 95);
        if (shift > 95) throw new FormatException("VarUInt96 too long.");
    }
    /// <summary>
    /// Adds a 7-bit chunk at bit offset shift across the three words; because each chunk lands in
    /// bits that are still zero, the addition acts as a plain OR. Example: shift 28 with chunk 0x7F
    /// puts 0xF0000000 into lo and 0x7 into mid.
    /// </summary>
    static void AddShifted7(ref uint lo,ref uint mid,ref uint hi,uint chunk,int shift)
    {
        // shifts below 32 start in lo, below 64 start in mid, the rest go into hi
        if(shift<32)
        {
            ulong add=((ulong)chunk)<<shift;
            ulong lo64= lo + (ulong)(uint)add;
            lo=(uint)lo64;
            ulong carry=lo64>>32;
            ulong mid64= mid + (ulong)(uint)(add>>32)+carry;
            mid=(uint)mid64;
            carry=mid64>>32;
            if(carry!=0) hi=hi+(uint)carry;
        }
        else if(shift<64)
        {
            int s2=shift-32;
            ulong add=((ulong)chunk)<<s2;
            ulong mid64= mid + (ulong)(uint)add;
            mid=(uint)mid64;
            ulong carry=mid64>>32;
            ulong hi64= hi + (ulong)(uint)(add>>32)+carry;
            hi=(uint)hi64;
        }
        else
        {
            int s3=shift-64;
            // Shift 91 puts the last chunk at bit 27 of hi; bits pushed past 32 are dropped by the
            // uint cast.
            hi=hi+(uint)((ulong)chunk<<s3);
        }
    }
    #endregion
}
