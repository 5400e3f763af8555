using System;
using System.Collections.Generic;
using System.Text;
using Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// A received SMS with the storage places it was read from (Columns). A part of a concatenated
	/// SMS has IsUnion set, with its number, the part count and the reference shared by its parts.
	/// </summary>
	internal class SmsMessageMfc
	{
		public Address PhoneNumberFrom;
		public DateTime Date;
		public string SmsContent;
		public List<MessageLocation> Columns = new List<MessageLocation>();
		public bool IsUnion;
		public int UnionNumber;
		public int UnionCount;
		public int UnionIdentifyNumber;

		/// <summary>
		/// Type and plan stay Unknown, and the number is stored unformatted.
		/// </summary>
		internal SmsMessageMfc(string phoneNumberFrom, DateTime date, string smsContent, MessageLocation location)
		{
			PhoneNumberFrom = new Address(phoneNumberFrom, TypeOfAddress.Unknown, NumberingPlan.Unknown);
			Date = date;
			SmsContent = smsContent;
			Columns.Add(location);
		}

		/// <summary>
		/// Reads an SMS-DELIVER PDU given as hex: service centre, first octet, sender, protocol id,
		/// coding scheme, time stamp, user data (with header when the first octet's bit 6 is set).
		/// </summary>
		internal SmsMessageMfc(string pdu, MessageLocation location)
		{
			Columns.Add(location);
			// Expects a complete PDU; a short one throws IndexOutOfRangeException, and odd-length
			// or non-hex text throws FormatException.
			byte[] b = System.Convert.FromHexString(pdu.Trim());
			// b[0] is the service-centre length in octets, so with b[0] = 7 the first octet is at
			// index 8.
			int i = 1 + b[0];
			bool hasHeader = ConvertMfc.TestBit(b[i++], 6);
			// Counts semi-octets (digits), not bytes.
			int digits = b[i++];
			SmsDefinitions.Convert.FromTypeOfAddress(b[i++], out TypeOfAddress typeOfAddress, out NumberingPlan numberingPlan);
			string number;
			if (typeOfAddress == TypeOfAddress.Alphanumeric)
				number = ConvertMfc.Gsm7BitToString(b, i, digits * 4 / 7);
			else
			{
				StringBuilder sb = new StringBuilder(typeOfAddress == TypeOfAddress.International ? "+" : "");
				for (int d = 0; d < digits; d++)
					sb.Append((char)('0' + ((b[i + d / 2] >> (d % 2 * 4)) & 0x0F)));
				number = sb.ToString();
			}
			PhoneNumberFrom = new Address(number, typeOfAddress, numberingPlan);
			// An odd count has a filler nibble: 11 digits take 6 octets.
			i += (digits + 1) / 2;
			// Skips the protocol id.
			i++;
			byte dataCoding = b[i++];
			// Time stamp digits are nibble-swapped: octet 0x42 gives "24".
			string stamp = Swapped(b, i, 6);
			// Bit 3 is the sign, and the digits are swapped BCD: 0x80 gives 08 quarter hours,
			// which is +2 h.
			int zone = (b[i + 6] & 0x07) * 10 + (b[i + 6] >> 4);
			string smsDate = stamp.Substring(0, 2) + "/" + stamp.Substring(2, 2) + "/" + stamp.Substring(4, 2) + "," + stamp.Substring(6, 2) + ":" + stamp.Substring(8, 2) + ":" + stamp.Substring(10, 2)
				+ (ConvertMfc.TestBit(b[i + 6], 3) ? "-" : "+") + zone.ToString("00");
			SmsDefinitions.Convert.TryParseSmsDate(smsDate, out Date);
			i += 7;
			int length = b[i++];
			int headerOctets = 0;
			if (hasHeader)
			{
				// The header length octet does not count itself, hence +1.
				headerOctets = b[i] + 1;
				// Each element is id, length, then that many data bytes, so the next one starts 2
				// + length further on.
				for (int h = i + 1; h < i + headerOctets; h += 2 + b[h + 1])
				{
					if (b[h] == 0x00 || b[h] == 0x08)
					{
						IsUnion = true;
						// Id 0x00 carries an 8-bit reference, id 0x08 a 16-bit big-endian one.
						UnionIdentifyNumber = b[h] == 0x00 ? b[h + 2] : (b[h + 2] << 8) | b[h + 3];
						// Part count and part number are the last two bytes of the element.
						UnionCount = b[h + b[h + 1]];
						UnionNumber = b[h + 1 + b[h + 1]];
					}
				}
			}
			// Bits 3-2 of the coding scheme: 10 is UCS-2, 01 is 8-bit, and anything else is 7-bit.
			if ((dataCoding & 0x0C) == 0x08)
				SmsContent = Encoding.BigEndianUnicode.GetString(b, i + headerOctets, length - headerOctets);
			else if ((dataCoding & 0x0C) == 0x04)
				SmsContent = Encoding.Latin1.GetString(b, i + headerOctets, length - headerOctets);
			else
			{
				// The header is padded to a septet boundary: 6 octets are 48 bits, which is 7
				// septets.
				int headerSeptets = (headerOctets * 8 + 6) / 7;
				// For 7-bit text the length counts septets including the header's, so decoding
				// starts at i and the header septets are cut off.
				SmsContent = ConvertMfc.Gsm7BitToString(b, i, length).Substring(headerSeptets);
			}
		}

		private static string Swapped(byte[] b, int offset, int count)
		{
			StringBuilder sb = new StringBuilder();
			for (int k = offset; k < offset + count; k++)
				sb.Append((char)('0' + (b[k] & 0x0F))).Append((char)('0' + (b[k] >> 4)));
			return sb.ToString();
		}

		public override string ToString()
		{
			return PhoneNumberFrom.PhoneNumber + " " + Date.ToString("yyyy-MM-dd HH:mm:ss") + " " + SmsContent;
		}
	}
}
