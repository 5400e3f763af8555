/*
 * Holds two groups of code. The first is static conversion helpers: firmware version checks,
 * colour packing, epoch time conversion, a hand-written Base64 codec, byte and file name
 * formatting, and digit-by-digit parsers. The second is a time-delay queue. Each DelayValue stamps
 * a sample with an input time and an output time, which is the input time plus the delay.
 * DelayValueQueue keeps these samples in a growable ring buffer. EnqueueValueNow first drops newer
 * entries that would come out no later than the new sample, then dequeues entries whose output
 * time has passed, then appends the new sample. The running sums of value × ticks that these steps
 * maintain let ComputeAvg return a time-weighted average and a coverage percentage.
 */
namespace Lorralor.Assemble.Model.Common {
    using System;
    using System.Globalization;
    using System.IO;
    using System.Drawing;
    using System.Collections.Generic;
	using Lorralor.Assemble.Model;
	using Lorralor.Assemble.Model.Communication;
	using Lorralor.Assemble.Model.Compatibility;

    /// <summary>
    /// Stateless helpers; the only static data are the epoch offset and the two Base64 symbol
    /// characters.
    /// </summary>
    public static class ConvertExt {
        /// <summary>
        /// Milliseconds from DateTime's zero point to 1970-01-01, because a tick is 100 ns and
        /// 10000 ticks make one millisecond.
        /// </summary>
        static readonly long offset = new DateTime(1970, 1, 1).Ticks / 10000;

        public static bool CheckFirmwareCompatiblity(int schemaVersion, string firmwareVersion) {
            if (string.IsNullOrEmpty(firmwareVersion) == true) {
                return false;
            }

            int v1, v2, v3, v4;
            // The flag makes parsing start after the "Controller" marker; the components come from
            // single characters of the remaining text.
            ConvertExt.GetVersionNumber(firmwareVersion, out v1, out v2, out v3, out v4, true);

            bool result = false;

            // Every newer schema is treated as compatible without looking at the firmware.
            if (schemaVersion > 37) {
                result = true;
            } else {
                if (schemaVersion == 37) {
                    if (v1 < 5 || (v1 == 5 && v2 < 4) || (v1 == 5 && v2 == 4 && v3 < 1)) {
                        result = true;
                    }
                } else {
                    if (schemaVersion == 36) {
                        if (v1 < 5 || (v1 == 5 && v2 < 4)) {
                            result = true;
                        }
                    } else { 
                        if (schemaVersion == 35) {
                            if (v1 < 5 || (v1 == 5 && v2 < 3) || (v1 == 5 && v2 == 3 && v3 < 4)) {
                                result = true;
                            }
                        } else {
                            if (schemaVersion == 34) {
                                if (v1 < 5 || (v1 == 5 && v2 < 3) || (v1 == 5 && v2 == 3 && v3 < 3)) {
                                    result = true;
                                }
                            } else {
                                if (schemaVersion == 33) {
                                    if (v1 < 5 || (v1 == 5 && v2 < 3) || (v1 == 5 && v2 == 3 && v3 < 2)) {
                                        result = true;
                                    }
                                } else {
                                    if (schemaVersion == 32) {
                                        if (v1 < 5 || (v1 == 5 && v2 < 3) || (v1 == 5 && v2 == 3 && v3 < 1)) {
                                            result = true;
                                        }
                                    } else {
                                        if (schemaVersion == 31) {
                                            if (v1 < 5 || (v1 == 5 && v2 < 3)) {
                                                result = true;
                                            }
                                        } else {
                                            if (schemaVersion == 30) {
                                                if (v1 < 5 || (v1 == 5 && v2 < 2) || (v1 == 5 && v2 == 2 && v3 < 1 || v1 == 5 && v2 == 2 && v3 == 1 && v4 < 2)) {
                                                    result = true;
                                                }
                                            } else {
                                                if (schemaVersion == 29) {
                                                    if (v1 < 5 || (v1 == 5 && v2 < 2)) {
                                                        result = true;
                                                    }
                                                } else {
                                                    if (schemaVersion == 28) {
                                                        if (v1 < 5 || (v1 == 5 && v2 < 1) || (v1 == 5 && v2 == 1 && v3 < 1)) {
                                                            result = true;
                                                        }
                                                    } else {
                                                        if (schemaVersion == 27) {
                                                            if (v1 < 5 || (v1 == 5 && v2 < 1)) {
                                                                result = true;
                                                            }
                                                        } else {
                                                            if (schemaVersion == 26) {
                                                                if (v1 < 5 || (v1 == 5 && v2 == 0 && v3 < 2)) {
                                                                    result = true;
                                                                }
                                                            } else {
                                                                if (schemaVersion == 25) {
                                                                    if (v1 < 5 || (v1 == 5 && v2 == 0 && v3 < 1)) {
                                                                        result = true;
                                                                    }
                                                                } else {
                                                                    // Schema 24 is decided here with any major below 5.
                                                                    // The chain that follows starts a fresh comparison
                                                                    // that matches none of its cases for 24, so this
                                                                    // result stands.
                                                                    if (schemaVersion == 24 && v1 < 5) {
                                                                        result = true;
                                                                    }

                                                                    if (schemaVersion == 23) {
                                                                        // Major below 4 qualifies, and so does major 4 with
                                                                        // minor below 2; lower majors already pass the first
                                                                        // test.
                                                                        if (v1 < 4 || (v1 < 5 && v2 < 2)) {
                                                                            result = true;
                                                                        }
                                                                    } else {
                                                                        if (schemaVersion == 22) {
                                                                            if (v1 < 4 || (v1 < 5 && v2 < 2)) {
                                                                                result = true;
                                                                            }
                                                                        } else {
                                                                            if (schemaVersion == 21) {
                                                                                if (v1 < 4 || (v1 < 5 && v2 < 1)) {
                                                                                    result = true;
                                                                                }
                                                                            } else {
                                                                                if (schemaVersion == 20) {
                                                                                    // Schemas 20, 19 and 18 all require a major version
                                                                                    // below 4.
                                                                                    if (v1 < 4) {
                                                                                        result = true;
                                                                                    }
                                                                                } else {
                                                                                    if (schemaVersion == 19) {
                                                                                        if (v1 < 4) {
                                                                                            result = true;
                                                                                        }
                                                                                    } else {
                                                                                        if (schemaVersion == 18) {
                                                                                            if (v1 < 4) {
                                                                                                result = true;
                                                                                            }
                                                                                        } else {
                                                                                            if (schemaVersion == 17) {
                                                                                                // Schema 17 accepts below 3.3 and schema 16 below
                                                                                                // 3.2; schema 15 needs a major below 3.
                                                                                                if (v1 < 3 || (v1 == 3 && v2 < 3)) {
                                                                                                    result = true;
                                                                                                }
                                                                                            } else {
                                                                                                if (schemaVersion == 16) {
                                                                                                    if (v1 < 3 || (v1 == 3 && v2 < 2)) {
                                                                                                        result = true;
                                                                                                    }
                                                                                                } else {
                                                                                                    if (schemaVersion == 15) {
                                                                                                        if (v1 < 3) {
                                                                                                            result = true;
                                                                                                        }
                                                                                                    } else {
                                                                                                        if (schemaVersion == 14) {
                                                                                                            // Schemas 14, 13 and 12 accept 2.x firmware below
                                                                                                            // minor 9, 8 and 7 respectively, and any major below
                                                                                                            // 2.
                                                                                                            if (v1 < 2 || (v1 == 2 && v2 < 9)) {
                                                                                                                result = true;
                                                                                                            }
                                                                                                        } else {
                                                                                                            if (schemaVersion == 13) {
                                                                                                                if (v1 < 2 || (v1 == 2 && v2 < 8)) {
                                                                                                                    result = true;
                                                                                                                }
                                                                                                            } else {
                                                                                                                if (schemaVersion == 12) {
                                                                                                                    if (v1 < 2 || (v1 == 2 && v2 < 7)) {
                                                                                                                        result = true;
                                                                                                                    }
                                                                                                                }
                                                                                                            }
                                                                                                        } 
                                                                                                    }
                                                                                                } 
                                                                                            }
                                                                                        } 
                                                                                    }
                                                                                } 
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    } 
                                                }
                                            }
                                        }
                                    }
                                } 
                            }
                        }
                    }
                }
            }
                                    
			// Stays false for any schema from 0 to 11 and for versions at or above the threshold.
			return result;
        }

        public static string GetVersionNumber(string lastConnectedMFVersion, out int v1, out int v2, out int v3, out int v4, bool isVersionWithController) {
            string strVers = lastConnectedMFVersion;
			if (isVersionWithController) {
                // Parsing starts after the marker text; without the marker IndexOf gives -1 and
                // the text is read from the wrong position.
                strVers = lastConnectedMFVersion.Substring(lastConnectedMFVersion.IndexOf("Controller") + "Controller".Length).Trim();
            }
            // Substring throws when fewer than seven characters remain, because the last component
            // is read at position 6.
            v1 = Convert.ToInt32(strVers.Substring(0, 1));
            v2 = Convert.ToInt32(strVers.Substring(2, 1));
            v3 = Convert.ToInt32(strVers.Substring(4, 1));
            v4 = Convert.ToInt32(strVers.Substring(6, 1));
            return strVers;
        }

        /// <summary>
        /// Packs the colour as 0xRRGGBB and drops alpha; for example R=0x12, G=0x34, B=0x56 gives
        /// 0x123456.
        /// </summary>
        public static UInt32 Color2UInt(Color color) {
            return ((UInt32)color.R << 16) + ((UInt32)color.G << 8) + color.B;
        }

        /// <summary>
        /// The byte casts keep only the low 8 bits of each shift, which isolates each channel; the
        /// returned colour is fully opaque.
        /// </summary>
        public static Color UIntToColor(UInt32 color) {
            byte r = (byte)(color >> 16);
            byte g = (byte)(color >> 8);
            byte b = (byte)color;
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Packs into 16 bits as 5-6-5 with blue in the top five bits, green in the middle six and
        /// red in the low five. White gives 0xFFFF and pure red gives 0x001F.
        /// </summary>
        public static UInt16 Color2Ushort(Color color) {
            return (UInt16)((color.B >> 3 << 11) | ((color.G >> 2) << 5) | (color.R >> 3));
        }

        /// <summary>
        /// Reads the top five, middle six and low five bits, then scales 5-bit fields by 255/31 and
        /// the 6-bit field by 255/63. For example, 0x001F gives b = 31*255/31 = 255.
        /// </summary>
        public static Color Ushort2Color(UInt16 color) {
            int r = color >> 11;
            int g = ((color >> 5) & 0x3f);
            int b = ((color & 0x1f) * 255) / 31;
            g = (g * 255) / 63;
            r = (r * 255) / 31;
            // The low-bit field is passed as red and the high-bit field as blue, which matches the
            // channel order used by Color2Ushort; 0x001F comes back as pure red.
            return Color.FromArgb(b, g, r);
        }

        /// <summary>
        /// Formats as day.month.year-hour:minute:second.millisecond with no zero padding, so seven
        /// minutes prints as "7" rather than "07".
        /// </summary>
        public static string Ticks2String(long lTicks) {
            DateTime d1 = new DateTime(lTicks);
            return d1.Day.ToString() + "." + d1.Month.ToString() + "." + d1.Year.ToString() + "-" +
                d1.Hour.ToString() + ":" + d1.Minute.ToString() + ":" + d1.Second.ToString() + "." + d1.Millisecond.ToString();
        }

        /// <summary>
        /// The epoch is built with the same Kind as the target so that the subtraction compares
        /// like values. Convert.ToInt32 rounds fractional seconds and throws when the span exceeds
        /// the int range.
        /// </summary>
        public static int Date2UnixTime(DateTime target) {
            var date = new DateTime(1970, 1, 1, 0, 0, 0, target.Kind);
            return Convert.ToInt32((target - date).TotalSeconds);

        }

        /// <summary>
        /// The epoch is UTC, so the returned DateTime is UTC.
        /// </summary>
        public static DateTime UnixTime2Date(int unixTimestamp) {
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dtDateTime.AddSeconds(unixTimestamp);
        }

        /// <summary>
        /// Milliseconds since 1970 as used by JavaScript. Integer division drops sub-millisecond
        /// ticks, and the DateTime Kind is ignored, so a local time gives milliseconds counted in
        /// local time.
        /// </summary>
        public static long Date2JSTime(DateTime target) {
            return target.Ticks / 10000 - offset;
        }

        /// <summary>
        /// Same conversion for a raw tick count.
        /// </summary>
        public static long Date2JSTime(long targetTicks) {
            return targetTicks / 10000 - offset;
        }

        /// <summary>
        /// Inverse of Date2JSTime, at millisecond precision; the result has Kind Unspecified.
        /// </summary>
        public static DateTime JSTime2Date(long jsTimestamp) {
            return new DateTime((offset + jsTimestamp) * 10000);
        }

        #region Base64

        /// <summary>
        /// Symbols for Base64 values 62 and 63, shared by the encoder and the decoder so that both
        /// use the same alphabet.
        /// </summary>
        static char _64 = '+';
        static char _63 = '/';

        /// <summary>
        /// Encodes the first pLength bytes, capped at the array length, in 3-byte groups of four
        /// characters, padding with '='. Null data or a zero length gives an empty string. Example:
        /// 4 bytes give 2 groups, 8 characters, ending in "==".
        /// </summary>
        public static string ToBase64(byte[] data, int pLength) {
            int i, k, l, n;
            char[] s;
            int xbl = data == null ? 0 : pLength;
            if (data != null && data.Length < pLength) {
                xbl = data.Length;
            }

            if (xbl == 0) {
                return string.Empty;
            }

            // l is the number of bytes missing from the last group; 5 bytes give 5 % 3 = 2, so l =
            // 1 and one '=' follows.
            l = xbl % 3;
            if (l > 0) {
                l = 3 - l;
            }

            // Rounds up to whole groups: 1–3 bytes give 1 group and 4–6 bytes give 2 groups.
            n = (xbl - 1) / 3 + 1;
            s = new char[n * 4];
            for (k = 0; k < n; k++) {
                bool last = k == n - 1;
                bool zr2 = false, zr1 = false;
                if (last) {
                    // zr2 marks two missing bytes and zr1 at least one. Missing bytes are read as
                    // 0 so the array is never indexed past its end.
                    zr2 = l == 2;
                    zr1 = l > 0;
                }

                i = k * 3;
                byte b0 = data[i];
                byte b1 = zr2 == false ? data[i + 1] : (byte)0;
                byte b2 = zr1 == false ? data[i + 2] : (byte)0;

                // The 24 bits are split into four 6-bit values. Example: bytes 77, 97, 110 give
                // 19, 22, 5, 46, which encode as "TWFu".
                byte t0 = (byte)((b0 & 0xfc) >> 2);

                byte h2 = (byte)((b0 & 0x3) << 4);
                byte t1 = (byte)((b1 & 0xf0) >> 4);
                t1 += h2;

                h2 = (byte)((b1 & 0xf) << 2);
                byte t2 = (byte)((b2 & 0xc0) >> 6);
                t2 += h2;

                byte t3 = (byte)(b2 & 0x3f);

                i = k * 4;
                s[i + 0] = b64(t0);
                s[i + 1] = b64(t1);
                // Padding replaces only the characters that would carry nothing but zero filler
                // bits.
                s[i + 2] = zr2 == true ? '=' : b64(t2);
                s[i + 3] = zr1 == true ? '=' : b64(t3);
            }

            return new string(s);
        }
            
        /// <summary>
        /// Writes each byte in decimal followed by a dot, trailing dot included; {1, 20, 255} gives
        /// "1.20.255.".
        /// </summary>
        public static string ToDecimalString(byte[] data) {
            return ToDecimalString(data, 0, data == null ? 0 : data.Length);
        }

        public static string ToDecimalString(byte[] data, int length) {
            return ToDecimalString(data, 0, length);
        }

        public static string ToDecimalString(byte[] data, int pos, int length) {
            // Null data forces a zero length, which returns an empty string before data is
            // touched.
            length = data == null ? 0 : length;
            if (length == 0) {
                return string.Empty;
            }

            string result = string.Empty;

            // From here on, length holds the end index. If pos + length runs past the array, the
            // end is clamped to the array length.
            if (pos + length > data.Length) {
                length = data.Length;
            } else {
                length = pos + length;
            }

            for (int i = pos; i < length; i++) {
                result = result + data[i].ToString() + ".";
            }
            return result;
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports for the current
        /// platform with fillChar; a null name throws.
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string fileName, char fillChar) {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (var character in invalidChars) {
                fileName = fileName.Replace(character, fillChar);
            }

            return fileName;
        }

        /// <summary>
        /// String fill variant; an empty fillString deletes the invalid characters instead of
        /// replacing them.
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string fileName, string fillString) {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (var character in invalidChars) {
                fileName = fileName.Replace(character.ToString(), fillString);
            }

            return fileName;
        }

        /// <summary>
        /// Maps 0–25 to 'A'–'Z' (65 is 'A'), 26–51 to 'a'–'z', 52–61 to '0'–'9', 62 to '+', and
        /// every other value to '/'.
        /// </summary>
        static char b64(byte b) {
            char x;
            if (b < 26) {
                x = (char)(b + 65);
            } else if (b < 52) {
                x = (char)(b - 26 + 97);
            } else if (b < 62) {
                x = (char)(b - 52 + 48);
            } else if (b == 62) {
                x = _64;
            } else {
                x = _63;
            }

            return x;
        }

        /// <summary>
        /// Decodes groups of four characters into three bytes each and drops one or two bytes for
        /// trailing '='. "TWE=" gives n = 1 and z = 1, so 2 bytes: 77, 97. Input length must be a
        /// multiple of four, since each group reads four characters. Null or empty input gives an
        /// empty array.
        /// </summary>
        public static byte[] FromBase64(this string s) {
            int i;
            int sl = s == null ? 0 : s.Length;
            if (sl == 0) {
                return new byte[] { };
            }

            int k;
            int z = 0;
            // Two '=' are detected through the second-to-last character, and one '=' through the
            // last.
            if (sl > 2 && s[sl - 2] == '=') {
                z = 2;
            } else if (sl > 1 && s[sl - 1] == '=') {
                z = 1;
            }

            byte h2;
            byte[] result;

            int n = (sl - 1) / 4 + 1;
            // Output size is three bytes per group minus the padding count, so padded groups
            // produce exactly the encoded bytes.
            result = new byte[n * 3 - z];
            for (k = 0; k < n; k++) {
                bool last = k == n - 1;
                byte b0, b1, b2;
                bool zr2 = false, zr1 = false;
                if (last) {
                    zr2 = z == 2;
                    zr1 = z > 0;
                }

                i = k * 4;

                // A '=' decodes to 63 here, but its bits land only in the bytes that zr1 and zr2
                // skip, so padding never reaches the output.
                byte t0 = b64(s[i + 0]);
                byte t1 = b64(s[i + 1]);
                byte t2 = b64(s[i + 2]);
                byte t3 = b64(s[i + 3]);

                // Reverses the encoder: six bits of t0 plus the top two of t1; the low four of t1
                // plus the top four of t2; the low two of t2 plus all of t3.
                h2 = (byte)(t0 << 2);
                b0 = (byte)((t1 & 0x30) >> 4);
                b0 += h2;

                h2 = (byte)((t1 & 0xf) << 4);
                b1 = (byte)((t2 & 0x3c) >> 2);
                b1 += h2;

                h2 = (byte)((t2 & 0x03) << 6);
                b2 = t3;
                b2 += h2;

                i = k * 3;
                result[i] = b0;

                if (zr2 == false) {
                    result[i + 1] = b1;
                }

                if (zr1 == false) {
                    result[i + 2] = b2;
                }
            }

            return result;
        }

        /// <summary>
        /// Inverse of the byte mapping. Any character outside A–Z, a–z, 0–9 and '+', including '='
        /// and whitespace, yields 63, the same as '/'.
        /// </summary>
        static byte b64(char b) {
            byte x;
            if (b >= 'A' && b <= 'Z') {
                x = (byte)(b - 65);
            } else if (b >= 'a' && b <= 'z') {
                x = (byte)(b - 97 + 26);
            } else if (b >= '0' && b <= '9') {
                x = (byte)(b - 48 + 52);
            } else if (b == _64) {
                x = 62;
            } else {
                x = 63;
            }

            return x;
        }

        #endregion

        #region Parse-String to numeric value
        /// <summary>
        /// Accumulates decimal digits and reports false if any character is not a digit. Non-digits
        /// are skipped, so "1a2" gives 12 with false. An empty string gives 0 with true. A null
        /// string throws inside the try and returns false. There is no sign handling.
        /// </summary>
        public static bool TryParseInt(string s, out int result) {
            bool ok = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        ok = false;
                    } else {
                        result = result * 10;
                        result += s[i] - '0';
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same digit loop into a ushort; each step is cast back to ushort.
        /// </summary>
        public static bool TryParseUshort(string s, out ushort result) {
            bool ok = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        ok = false;
                    } else {
                        result = (ushort)(result * 10);
                        result += (ushort)(s[i] - '0');
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same digit loop into a byte.
        /// </summary>
        public static bool TryParseByte(string s, out byte result) {
            bool ok = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        ok = false;
                    } else {
                        result = (byte)(result * 10);
                        result += (byte)(s[i] - '0');
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Parses len characters starting at pos without changing the string; s = "ab123", pos 2,
        /// len 3 gives 123. Reading past the end is caught and returns false.
        /// </summary>
        public static bool TryParseByte(ref string s, int pos, int len, out byte result) {
            bool ok = true;
            result = 0;
            try {

                for (int i = 0; i < len; i++) {
                    int x = pos + i;
                    if (s[x] < '0' || s[x] > '9') {
                        ok = false;
                    } else {
					result = (byte)(result * 10);
					result += (byte)(s[x] - '0');
                }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Reads exactly two hex digits at pos and pos + 1, either case; "7f" gives 7*16 + 15 =
        /// 127. A bad digit counts as 0 and clears ok. There is no try, so indexing past the end
        /// throws to the caller.
        /// </summary>
        public static bool TryParseHexByte(string s, int pos, out byte result) {
            bool ok = true;
            result = (byte)(acc(s[pos], ref ok) * 16 + acc(s[pos + 1], ref ok));
            return ok;
        }

        /// <summary>
        /// Accepts only uppercase A–F, which is why acc uppercases before calling it.
        /// </summary>
        public static bool IsNotHexChar(char x) {
            return (x < '0' || x > '9') && (x < 'A' || x > 'F');
        }

        /// <summary>
        /// Returns the digit value and clears the caller's flag on a non-hex character.
        /// </summary>
        private static int acc(char b, ref bool f) {
            char c = Char.ToUpper(b);
            if (IsNotHexChar(c)) {
                f = false;
                return 0;
            } else if (c > '9') {
                return c - 'A' + 10;
            } else {
				return c - '0';
            }
        }

        /// <summary>
        /// Uppercase hex only: lowercase letters fail the range test, set ok false and are skipped.
        /// For example "FF" gives 255 and "Ff" gives 15 with false.
        /// </summary>
        public static bool TryParseHexInt(string s, out int result) {
            bool ok = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        if (s[i] < 'A' || s[i] > 'F') {
                            ok = false;
                            continue;
                        }
                    }
                    result = result * 16;
                    if (s[i] > '9') {
                        result += (byte)(s[i] - 'A' + 10);
                    } else {
                        result += (byte)(s[i] - '0');
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Uppercases with the invariant culture first, so lowercase digits are accepted. sIn must
        /// not be null, because ToUpper runs before the try.
        /// </summary>
        public static bool TryParseHexUInt(string sIn, out UInt32 result) {
            bool ok = true;
            string s = sIn.ToUpper(CultureInfo.InvariantCulture);
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        if (s[i] < 'A' || s[i] > 'F') {
                            ok = false;
                            continue;
                        }
                    }
                    result = result * 16;
                    if (s[i] > '9') {
                        result += (byte)(s[i] - 'A' + 10);
                    } else {
                        result += (byte)(s[i] - '0');
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// 64-bit variant of the same loop; up to 16 hex digits fit.
        /// </summary>
        public static bool TryParseHexULong(string sIn, out UInt64 result) {
            bool ok = true;
            string s = sIn.ToUpper(CultureInfo.InvariantCulture);
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        if (s[i] < 'A' || s[i] > 'F') {
                            ok = false;
                            continue;
                        }
                    }
                    result = result * 16;
                    if (s[i] > '9') {
                        result += (byte)(s[i] - 'A' + 10);
                    } else {
                        result += (byte)(s[i] - '0');
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Decimal digits into a long; a leading '-' counts as invalid, so "-5" gives 5 with false.
        /// </summary>
        public static bool TryParseLong(string s, out long result) {
            bool ok = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        ok = false;
                    } else {
                        result = result * 10;
                        result += s[i] - '0';
                    }
                }
            } catch {
                ok = false;
            }

            return ok;
        }
        #endregion
    }

    /// <summary>
    /// One delayed sample. TicksOut is always TicksIn + DelayTicks. Min and Max start at the
    /// opposite extremes so the first comparison replaces them. AvgTicks and AvgWeight hold this
    /// entry's share of the queue's running integral.
    /// </summary>
    [Serializable]
	public class DelayValue {
		public DoubleN Value;
		public long TicksIn = 0;
		private long _deltaTicks = 0;
		private long _delayTicks = 0;
		private long _ticksOut = 0;
		public long AvgTicks = 0L;
		public double AvgWeight = 0;
		public double Min = Double.MaxValue;
		public double Max = Double.MinValue;

		/// <summary>
		/// TicksIn is the later of the previous input time and lastModifiedTicks, so input times
		/// never go backwards. DeltaTicks is the gap to the previous input, and the caller's
		/// last-input value is advanced. Example: last 1000 and modified 1500 give TicksIn 1500 and
		/// delta 500; modified 800 gives TicksIn 1000 and delta 0.
		/// </summary>
		public DelayValue(DoubleN value, long delay, ref long lLastInputTicks, long lastModifiedTicks) {
			if (lLastInputTicks > lastModifiedTicks) {
				this.TicksIn = lLastInputTicks;
			} else {
				this.TicksIn = lastModifiedTicks;
			}

			this._deltaTicks = TicksIn - lLastInputTicks;
			lLastInputTicks = this.TicksIn;
			this.Value = value;
			// Assigned through the property, after TicksIn, so that TicksOut is computed.
			this.DelayTicks = delay;
		}

		public long DeltaTicks {
			get { return _deltaTicks; }
		}

		public long DelayTicks {
			get { return _delayTicks; }
			// Any change of delay moves the output time with it.
			set {
				_delayTicks = value;
				_ticksOut = TicksIn + _delayTicks;
			}
		}

		public long TicksOut {
			get { return _ticksOut; }
		}
	}

	/// <summary>
	/// A ring buffer of DelayValue entries. Head indexes the oldest entry, tail is the next free
	/// slot, and the count tells full from empty when head equals tail. Public operations that
	/// change the buffer take _delayLock.
	/// </summary>
	public class DelayValueQueue : IDisposable {
        #region Synchronisation
        TraceLockObject _delayLock = new TraceLockObject("DelayValueQueue");
        #endregion

        #region Private data members
        /// <summary>
        /// Starts with NUM_MINIMUM_VALUES slots; CheckMemory replaces the array when it fills.
        /// </summary>
        DelayValue[] _list = null;
		int _delayValuesCount;
		int _queueTail, _queueHead;
		string _name;
		bool _noTrace = false;
		/// <summary>
		/// Kept at 1 or more by the DelayTicks setter, which matters because ComputeAvg divides by
		/// it for the quality figure.
		/// </summary>
		long _delayTicks = 1;
		/// <summary>
		/// Advanced through ref by each DelayValue built in EnqueueValueNow, so each DeltaTicks
		/// measures the gap since the previous sample.
		/// </summary>
		long _lastInputTicks = 0;
		/// <summary>
		/// The most recent dequeued entry that had a value; ComputeAvg uses it for the time until
		/// the head entry comes out.
		/// </summary>
		DelayValue _lastDequeue = null;
		#endregion

		private Ports.PortBaseMfc _port;
		public DoubleN Avg;
		/// <summary>
		/// _integral is the sum of value × ticks and _integralTicks the sum of ticks, taken over
		/// queued entries that have received a following sample.
		/// </summary>
		double _integral = 0;
		long _integralTicks = 0;
		/// <summary>
		/// Percentage of the delay window covered by data, written by the two averaging methods.
		/// </summary>
		private double _quality = 0;

		/// <summary>
		/// The port must not be null, because its name is read here.
		/// </summary>
		public DelayValueQueue(Ports.PortBaseMfc port) {
			_list = new DelayValue[NUM_MINIMUM_VALUES];
			_port = port;
			_name = port.Name;
		}

		public string Name {
			get { return _name; }
			set { _name = value;	}
		}

		/// <summary>
		/// True only when tracing is not switched off locally and the port traces; the setter
		/// changes only the local switch.
		/// </summary>
		public bool Trace {
			get {
				return (!_noTrace && _port != null && _port.Trace);
			}
			set {
				_noTrace = !value;
			}
		}

		public double Quality {
			get { return _quality; }
		}

		///<summary>
		/// Simuliert algebraische Serienlose Verzoegerung Gs(s) = exp(-Td*s), Td = Totzeit
		///</summary>
		public long DelayTicks {
			get { return _delayTicks; }
			// Values below 1 are clamped to 1. The new delay is applied to every queued entry,
			// which moves their output times.
			set {
				if (value < 1) {
					DoDelayTicks(1);
				} else {
					DoDelayTicks(value);
				}
			}
		}

		/// <summary>
		/// Drops all references; the queue cannot be used afterwards because _list is null.
		/// </summary>
		public void Dispose() {
			_port = null;

			if (_list != null) {
				for (int i = 0; i < _list.Length; i++) {
					_list[i] = null;
				}

				_list = null;
			}

			_lastDequeue = null;
        }

		///<summary>
		/// Setzt die Queue auf Null zurueck
		/// Thread sicher
		///</summary>
        public void Reset() {
            MonitorExt.Enter2(_delayLock, _port);
            try {
                if (Trace) { LogMfc.Debug("Port:" + Name + ": Reset DelayValueQueue: DelayValuesCount: " + _delayValuesCount.ToString() + " QueueHead: " + _queueHead.ToString() + " QueueTail: " + _queueTail.ToString()); }
                // Clears only counters and sums; old array slots keep their references until
                // overwritten.
                DoReset();
                // Cleared here and not in DoReset, so Dequeue on an empty queue keeps the last
                // output for ComputeAvg.
                _lastDequeue = null;
            } finally {
                MonitorExt.Exit2(_delayLock, _port);
            }
        }

		private void DoReset() {
			_delayValuesCount = 0;
			_queueHead = 0;
			_queueTail = 0;
			_integral = 0d;
			_integralTicks = 0;
			_quality = 0;
		}

		/// <summary>
		/// Returns the oldest entry without removing it, or null when the queue is empty.
		/// </summary>
		public DelayValue Peek() {
            MonitorExt.Enter2(_delayLock, _port);
            try {
                if (_delayValuesCount > 0) {
                    return _list[_queueHead];
                } else {
                    return null;
                }
            } finally {
                MonitorExt.Exit2(_delayLock, _port);
            }
		}

		/// <summary>
		/// Runs after each insert. It grows the buffer only when the count has reached the array
		/// length, which means the insert has just made head equal tail.
		/// </summary>
		private void CheckMemory() {
			bool extent = false;

			if (_delayValuesCount >= _list.Length) {
				extent = true;
			}

			if (extent) {
				int q = 0;
				int i;
				// New size is twice the count plus NUM_MINIMUM_VALUES; a full buffer of 900 grows
				// to 2700.
				DelayValue[] neu = new DelayValue[Count + Count + NUM_MINIMUM_VALUES];
				q = 0;
				if (_queueHead < _queueTail) {
					for (i = _queueHead; i < _queueTail; i++) {
						neu[q] = _list[i];
						_list[i] = null;
						q++;
					}
				} else {
					// Copies from head to the array end and then from 0 up to tail, unrolling the
					// ring. For example, head 300 in a full 900-slot array copies 300–899 and then
					// 0–299.
					for (i = _queueHead; i < _list.Length; i++) {
						neu[q] = _list[i];
						_list[i] = null;
						q++;
					}

					for (i = 0; i < _queueTail; i++) {
						neu[q] = _list[i];
						_list[i] = null;
						q++;
					}
				}

				_list = neu;
				_queueHead = 0;
				// After the copy, entries sit in order from 0, so head is 0 and tail equals the
				// count.
				_queueTail = _delayValuesCount;

				if (_port != null && _port.Trace) {
					MsgMfc.SendTraceMessage(_port, "Port: " + Name + ": Memory extention: " + _list.Length.ToString() + " (" + NUM_MINIMUM_VALUES.ToString());
				}
			}
		}

		///<summary>
		/// Dequeueing
		/// Thread sicher
		/// Ist die Queue leer wird null zurueck geliefert
		///</summary>
		public DelayValue Dequeue() {
            // Removes the oldest entry. Only an entry with a value becomes _lastDequeue and has
            // its weight subtracted. The method returns _lastDequeue, so a valueless head yields
            // the earlier valued entry, or null.
            MonitorExt.Enter2(_delayLock, _port);
            try {
                if (Trace) { LogMfc.Debug("Port: " + Name + ": Dequeueing: DelayValuesCount: " + _delayValuesCount.ToString() + " QueueHead: " + _queueHead.ToString() + " QueueTail: " + _queueTail.ToString()); }

                if (_delayValuesCount > 0) {
                    DelayValue dr = _list[_queueHead];
                    _list[_queueHead] = null;
                    _queueHead++;

                    if (_queueHead >= _list.Length) {
                        _queueHead = 0;
                    }

                    _delayValuesCount--;

                    if (dr.Value.HasValue) {
                        _lastDequeue = dr;
                        if (_delayValuesCount > 0) {
                            _integral -= dr.AvgWeight;
                            _integralTicks -= dr.AvgTicks;
                        } else {
                            // When the queue empties, the sums are set to exactly zero instead of
                            // subtracted, so no floating-point residue remains.
                            _integral = 0;
                            _integralTicks = 0;
                        }
                    }

                    return _lastDequeue;
                } else {
                    // An empty queue resets its counters and returns null.
                    DoReset();
                    return null;
                }
            } finally {
                MonitorExt.Exit2(_delayLock, _port);
            }
		}

		/// <summary>
		/// Time-weighted average over the delay window, built from three parts. The last output
		/// value is weighted from now until the head's output time. The integral covers the queued
		/// entries. The newest value is weighted from its input time until now. Quality is covered
		/// ticks as a percentage of the delay. Example: delay 100, integral ticks 40, newest input
		/// 30 ticks ago and head output 10 ticks ahead give 80 ticks and quality from 80 + 0.5.
		/// </summary>
		public DoubleN ComputeAvg(byte bDecimalPlaces) {
			MonitorExt.Enter(_delayLock);
			try {
				long ticksNow, currentTicksOut, effectiveTicksOut;
				double currentSum, endSum, tempSum;
				// With no queued entries, the last output value is returned as it stands; with
				// nothing ever dequeued, a CanNotCompute null is returned.
				if (_delayValuesCount < 1) {
					if (_lastDequeue != null) {
						return _lastDequeue.Value;
					} else {
						_quality = 0;
						return (DoubleN)NullReasons.CanNotCompute;
					}
				}

				// A single entry with no earlier output is returned directly with quality 1.
				if (_delayValuesCount == 1 && _lastDequeue == null) {
					_quality = 1;
                    return _list[_queueHead].Value;
				}

				ticksNow = DateTime.Now.Ticks;
				currentTicksOut = 0;
				effectiveTicksOut = 0;
				currentSum = 0;
				endSum = 0;

				if (_lastDequeue != null && _lastDequeue.Value.HasValue) {
					// Clamped at zero, so a head whose output time has already passed adds
					// nothing.
					currentTicksOut = Math.Max(0L, _list[_queueHead].TicksOut - ticksNow);
					if (currentTicksOut > 0) {
						currentSum = _lastDequeue.Value.Value * currentTicksOut;
					}
				}

				DelayValue dv = _list[CountMinusOneIndex()];
				if (dv.Value.HasValue) {
					// The newest entry has no following sample yet, so it is weighted by the time
					// it has been current.
					effectiveTicksOut = ticksNow - dv.TicksIn;
					if (effectiveTicksOut > 0) {
						endSum = dv.Value.Value * effectiveTicksOut;
					}
				}

				long sumTicks = _integralTicks + effectiveTicksOut + currentTicksOut;
				tempSum = _integral + currentSum + endSum;
				double avg = tempSum / sumTicks;

				if (sumTicks >= _delayTicks) {
					_quality = 100;
				} else {
					_quality = MathMfc.Round((100.0d * sumTicks / _delayTicks) + 0.5, 0);
				}

				return (DoubleN)MathMfc.Round(avg, bDecimalPlaces);
			} finally {
				MonitorExt.Exit(_delayLock);
			}
		}



		/// <summary>
		/// Exponential smoothing toward the newest queued value: old 10, newest 20 and factor 0.25
		/// give 12.5. A missing current average starts from 0. Quality is set to 100 whenever the
		/// queue has entries.
		/// </summary>
		public DoubleN ComputeAvgDamp(byte bDecimalPlaces, double timeFactor, DoubleN currentAvg) {
			MonitorExt.Enter(_delayLock);
			try {
				if (_delayValuesCount < 1) {
					if (_lastDequeue != null) {
						return _lastDequeue.Value;
					} else {
						_quality = 0;
						return (DoubleN)NullReasons.CanNotCompute;
					}
				}

				if (_delayValuesCount == 1 && _lastDequeue == null) {
                    _quality = 100;
                    return _list[_queueHead].Value;
				}

				long ticksNow = DateTime.Now.Ticks;
				_quality = 100;

				double oldAverage = 0;
				if (currentAvg.HasValue) {
					oldAverage = currentAvg.Value;
				}

				DelayValue dv = _list[CountMinusOneIndex()];

				// A valueless newest entry or a factor of 0 or less returns the old average,
				// rounded.
				if (dv.Value.HasValue && timeFactor > 0) {
					oldAverage += (dv.Value.Value - oldAverage) * timeFactor;
				}

				return  (DoubleN)MathMfc.Round(oldAverage, bDecimalPlaces);

			} finally {
				MonitorExt.Exit(_delayLock);
			}
		}

		///<summary>
		/// Enqueueing
		/// Thread sicher.
		///</summary>
		public void Enqueue(DelayValue value) {
			MonitorExt.Enter(_delayLock);
			try {
				if (Trace) {
					LogMfc.Debug("Port: " + Name + ": Enqueueing: DelayValuesCount: " + _delayValuesCount.ToString() + " QueueHead: " + _queueHead.ToString() + " QueueTail: " + _queueTail.ToString());
				}

				if (_delayValuesCount > 0) {
					DelayValue dv;
					if (value.Value.HasValue) {
						dv = IncrementalAvgForValue(value);
					} else {
						dv = IncrementalAvgForNoValue(value);
					}

					if (dv != null && dv.Value.HasValue) {
						// The previous tail is held constant until this input, so its span is this
						// entry's DeltaTicks.
						dv.AvgTicks = value.DeltaTicks;
						dv.AvgWeight = dv.Value.Value * value.DeltaTicks;
						_integralTicks += dv.AvgTicks;
						_integral += dv.AvgWeight;
					}
				} else {
					// The first entry's range is its own value; a valueless first entry keeps the
					// extreme start values.
					if (value.Value.HasValue) {
						value.Min = value.Value.Value;
						value.Max = value.Value.Value;
					}
				}

				_list[_queueTail] = value;
				_delayValuesCount++;
				_queueTail++;

				if (_queueTail >= _list.Length) {
					_queueTail = 0;
				}

				// Must come after the insert, since a full buffer is detected only once the count
				// equals the array length.
				CheckMemory();
			} finally {
				MonitorExt.Exit(_delayLock);
			}
		}

		/// <summary>
		/// Not locked; the queue must not be empty, since an empty queue may leave a null slot
		/// here.
		/// </summary>
		public long GetTailTicksOut() {
			return _list[CountMinusOneIndex()].TicksOut;
		}

		/// <summary>
		/// Not locked; same non-empty precondition for the head slot.
		/// </summary>
		public long GetPeekTicksOut() {
			return _list[_queueHead].TicksOut;
		}

		/// <summary>
		/// Drops the newest entry and removes the previous entry's weight, since that weight was
		/// measured up to the dropped entry's arrival. Returns the new tail's output time, or 0
		/// when the queue is or becomes empty.
		/// </summary>
		public long RemoveTail() {
			MonitorExt.Enter(_delayLock);
			try {
				if (Trace) {
					LogMfc.Debug("Port: " + Name + ": Dequeue Tail: DelayValuesCount: " + _delayValuesCount.ToString() + " QueueHead: " + _queueHead.ToString() + " QueueTail: " + _queueTail.ToString());
				}

				if (_delayValuesCount > 0) {
					int neuTailIndex = CountMinusOneIndex();
					_list[neuTailIndex] = null;
					if (_delayValuesCount > 1) {
						//Zweit letzter Wert
						int idx = neuTailIndex - 1;
						if (idx < 0) {
							idx = _list.Length - 1;
						}

						DelayValue newTail = _list[idx];
						_integralTicks -= newTail.AvgTicks;
						_integral -= newTail.AvgWeight;
						newTail.AvgTicks = 0;
						newTail.AvgWeight = 0;
						_delayValuesCount--;
						_queueTail--;
						if (_queueTail < 0) {
							_queueTail = _list.Length - 1;
						}

						return newTail.TicksOut;
					}

					DoReset();
				}

				return 0;
			} finally {
				MonitorExt.Exit(_delayLock);
			}
		}

		/// <summary>
		/// Stamps a new sample with the current local time and the current delay. Each step below
		/// takes the lock on its own.
		/// </summary>
		public void EnqueueValueNow(double inputValue) {
			DelayValue newestValue = new DelayValue((DoubleN)inputValue, DelayTicks, ref _lastInputTicks, DateTime.Now.Ticks);

            #region Remove the newest queued values as long as their ticksOut is not before the ticksOut of the new value
            // After the delay is shortened, queued entries may come out no earlier than the new
            // sample. Dropping them keeps output times strictly increasing along the queue; for
            // example, a tail leaving at 1000 is removed when the new value leaves at 900.
            while (_delayValuesCount > 0 && newestValue.TicksOut <= GetTailTicksOut()) {
                long ticks = RemoveTail();
                if (Trace) { LogMfc.Debug("Throw away outdated values as overwriten: " + new DateTime(ticks) + " (" + new DateTime(newestValue.TicksOut)); }
            }
            #endregion


            #region Dequeue as long as the ticksOut of the oldest queued value is not after the ticksIn of the new value
            // Entries whose output time is at or before the new input time have been passed
            // through; the last valued one becomes _lastDequeue.
            while (Count > 0 && newestValue.TicksIn >= GetPeekTicksOut()) {
                DelayValue oldestValue = Dequeue();
                if (Trace) { LogMfc.Debug("Dequeued value: " + new DateTime(oldestValue.TicksOut) + " (TicksIn: " + new DateTime(newestValue.TicksIn)); }
            }
            #endregion

            #region Enqueue the new value
            Enqueue(newestValue);
            #endregion

        }

		/// <summary>
		/// Index of the newest entry, wrapping to the array end when tail is 0.
		/// </summary>
		private int CountMinusOneIndex() {
			int x = _queueTail - 1;
			if (x < 0) {
				x = _list.Length - 1;
			}

			return x;
		}

		/// <summary>
		/// A valueless sample inherits the newest range and returns the previous tail for
		/// weighting; the caller checks HasValue before using it.
		/// </summary>
		private DelayValue IncrementalAvgForNoValue(DelayValue dr) {
			DelayValue prev = _list[CountMinusOneIndex()];
			dr.Min = prev.Min;
			dr.Max = prev.Max;

			return prev;
		}

		/// <summary>
		/// Each entry's Min and Max cover the values from that entry up to the newest. The walk
		/// goes from newest toward head and widens each range, stopping at the first entry that
		/// already contains the new value, since every older range contains that one. Returns the
		/// previous tail either way.
		/// </summary>
		private DelayValue IncrementalAvgForValue(DelayValue dr) {
			dr.Min = dr.Value.Value;
			dr.Max = dr.Value.Value;
			if (_list == null) {
				LogMfc.Debug("_values == null"); 
				return null;
			}

			int neuTailIndex = CountMinusOneIndex();
			DelayValue r = _list[neuTailIndex];
			if (r == null) {
				LogMfc.Debug("_values[count - " + neuTailIndex.ToString() + "] == null: count: " + _delayValuesCount.ToString()); 
				return null;
			}

			if (_queueHead <= neuTailIndex) {
				for (int i = neuTailIndex; i >= _queueHead; i--) {
					if (this.IncrementalAvgForValue(dr, i)) {
						return r;
					}
				}
			} else {
				// When the ring wraps, the walk covers tail index down to 0 and then the array end
				// down to head.
				int l = _list.Length;
				for (int i = neuTailIndex; i >= 0; i--) {
					if (this.IncrementalAvgForValue(dr, i)) {
						return r;
					}
				}

				for (int i = l - 1; i >= _queueHead; i--) {
					if (this.IncrementalAvgForValue(dr, i)) {
						return r;
					}
				}
			}

			return r;
		}

		/// <summary>
		/// Returns true when the entry's range already contains the value, telling the caller to
		/// stop.
		/// </summary>
		private bool IncrementalAvgForValue(DelayValue dr, int i) {
			DelayValue c = _list[i];
			bool ok = true;

			if (c.Min > dr.Value.Value) { c.Min = dr.Value.Value; ok = false; }
			if (c.Max < dr.Value.Value) { c.Max = dr.Value.Value; ok = false; }

			return ok;
		}

		/// <summary>
		/// Sets the new delay on each entry in the ring and recomputes its output time, skipping
		/// null slots, then stores the delay for new samples.
		/// </summary>
		private void DoDelayTicks(long val) {
			if (_list == null) {
				LogMfc.Debug("_values == null");
				return;
			}

			if (_queueHead < _queueTail) {
				for (int i = _queueHead; i < _queueTail; i++) {
					DelayValue dr = _list[i];
					if (dr != null) {
						dr.DelayTicks = val; 
					}
				}
			} else {
				for (int i = _queueHead; i < _list.Length; i++) {
					DelayValue dr = _list[i];
					if (dr != null) {
						dr.DelayTicks = val;
					}
				}

				for (int i = 0; i < _queueTail; i++) {
					DelayValue dra = _list[i];
					if (dra != null) {
						dra.DelayTicks = val; 
					}
				}
			}
			_delayTicks = val;
		}

		/// <summary>
		/// Initial capacity and the fixed amount added on each growth.
		/// </summary>
		private const int NUM_MINIMUM_VALUES = 900;

		/// <summary>
		/// Read without the lock.
		/// </summary>
		public int Count {
			get { return _delayValuesCount; }
		}
	}
}
