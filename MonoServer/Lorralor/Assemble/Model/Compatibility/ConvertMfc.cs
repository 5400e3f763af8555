using System;
using System.Globalization;

namespace Lorralor.Assemble.Model.Compatibility
{
	/// <summary>
	/// Conversions between text, hex and numbers.
	/// </summary>
	public static partial class ConvertMfc
	{
		/// <summary>
		/// "0A1B" gives { 0x0A, 0x1B }; a guid's dashes are skipped.
		/// </summary>
		public static byte[] HexString2Bytes(string hex)
		{
			hex = (hex ?? string.Empty).Replace("-", string.Empty);
			byte[] data = new byte[hex.Length / 2];
			HexString2Bytes(hex, data, 0);
			return data;
		}

		public static void HexString2Bytes(string hex, byte[] data, int offset)
		{
			hex = (hex ?? string.Empty).Replace("-", string.Empty);
			for (int i = 0; i + 1 < hex.Length && offset + i / 2 < data.Length; i += 2)
			{
				data[offset + i / 2] = byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
		}

		public static string Bytes2HexString(byte[] data)
		{
			return Convert.ToHexString(data);
		}

		/// <summary>
		/// Parses with the invariant culture ("1.5").
		/// </summary>
		public static bool TryParseDouble(string text, out double value)
		{
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// Parses "1.5" as well as "1,5".
		/// </summary>
		public static bool TryParseAnyDouble(string text, out double value)
		{
			return TryParseDouble(text, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out value);
		}
	}
}
