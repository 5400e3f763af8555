using System;
using System.Text;

namespace Lorralor.Assemble.Model.Compatibility
{
	/// <summary>
	/// SMS text and number encodings: GSM 03.38 7-bit default alphabet packed into octets,
	/// semi-octet phone numbers and UCS2 hex text.
	/// </summary>
	public static partial class ConvertMfc
	{
		// GSM 03.38 default alphabet; index = septet value. 0x1B is the escape to the extension table.
		private const string Gsm7Alphabet =
			"@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
			"¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

		public static bool TestBit(byte b, int pos)
		{
			return ((b >> pos) & 0x1) == 1;
		}

		/// <summary>
		/// Keeps the digits only and drops a leading international prefix 00: "+49 171 0" gives "491710".
		/// </summary>
		public static string FormatPhoneNumber(string phoneNumber)
		{
			StringBuilder digits = new StringBuilder();
			foreach (char c in phoneNumber)
				if (char.IsDigit(c))
					digits.Append(c);
			string number = digits.ToString();
			return number.StartsWith("00") ? number.Substring(2) : number;
		}

		/// <summary>
		/// Semi-octets: digits swapped in pairs, an odd count padded with F: "49171" gives "9471F1".
		/// </summary>
		public static string ToDecimalSemi(string digits)
		{
			if (digits.Length % 2 != 0)
				digits += "F";
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < digits.Length; i += 2)
				sb.Append(digits[i + 1]).Append(digits[i]);
			return sb.ToString();
		}

		/// <summary>
		/// Packs the text's septets into octets, as hex. Characters outside the alphabet become '?'.
		/// </summary>
		public static string ConvertMessageToGsm7Bit(string message)
		{
			byte[] packed = new byte[(message.Length * 7 + 7) / 8];
			for (int i = 0; i < message.Length; i++)
			{
				int septet = Gsm7Alphabet.IndexOf(message[i]);
				if (septet < 0)
					septet = 0x3F;
				int bit = i * 7;
				packed[bit / 8] |= (byte)(septet << (bit % 8));
				if (bit % 8 > 1)
					packed[bit / 8 + 1] |= (byte)(septet >> (8 - bit % 8));
			}
			return Convert.ToHexString(packed);
		}

		/// <summary>
		/// The first count septets packed in data, as text.
		/// </summary>
		internal static string Gsm7BitToString(byte[] data, int offset, int count)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < count; i++)
			{
				int bit = i * 7;
				int value = data[offset + bit / 8] >> (bit % 8);
				if (bit % 8 > 1 && offset + bit / 8 + 1 < data.Length)
					value |= data[offset + bit / 8 + 1] << (8 - bit % 8);
				sb.Append(Gsm7Alphabet[value & 0x7F]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// UCS2 hex, four hex digits a character: "A1" gives "00410031".
		/// </summary>
		public static string UnicodeStr2HexStr(string text)
		{
			return Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text));
		}

		public static string HexStr2UnicodeStr(string hex)
		{
			return Encoding.BigEndianUnicode.GetString(Convert.FromHexString(hex));
		}
	}
}
