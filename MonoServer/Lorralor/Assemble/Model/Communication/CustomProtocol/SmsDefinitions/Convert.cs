/*
 * Converts raw SMS fields into .NET values. TryParseSmsDate splits a timestamp at its timezone
 * sign, parses the date part exactly, and shifts it from the sender's quarter-hour offset to the
 * local offset. FromTypeOfAddress splits one address-type octet into a type of address and a
 * numbering plan.
 */
using System;
using System.Globalization;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;

internal class Convert
{
    /// <summary>
    /// Characters that start the timezone suffix; the date format uses only '/', ',' and ':', so
    /// the first sign found marks the suffix.
    /// </summary>
    private static char[] TZCHARS     = new char[] { '+', '-' };
    /// <summary>
    /// Its Length, 17, is also the smallest index the timezone sign may have, because the date part
    /// must fill the whole format.
    /// </summary>
    private static string SMSDATEFORMAT = "yy/MM/dd,HH:mm:ss";

    internal static bool TryParseSmsDate(string smsDate, out DateTime smsDT)
    {

        int timeIndex = smsDate.IndexOfAny(TZCHARS);
        // Rejects a missing sign (-1), a date part shorter than the format, and a sign in the last
        // position with no digits after it; e.g. "24/03/15,10:20:30+08" passes with index 17.
        if (timeIndex < SMSDATEFORMAT.Length || timeIndex > smsDate.Length - 2)
        {
            smsDT = DateTime.MinValue;
            return false;
        }

        // Parses only the text before the sign, using the invariant culture so regional settings
        // don't change the result; on failure smsDT is DateTime.MinValue and false is returned.
        bool bParse = DateTime.TryParseExact(smsDate.Substring(0, timeIndex),
                                             SMSDATEFORMAT,
                                             CultureInfo.InvariantCulture,
                                             DateTimeStyles.None,
                                             out smsDT);

        if (bParse)
        {
            // The local UTC offset is taken for the present moment, not for the message's date.
            int localTZ = (int) TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            // The suffix, sign included, counts quarter hours, so "+08" is 8, or 120 minutes; if
            // it fails to parse, smsDT keeps the unadjusted date and false is returned.
            bParse = Int32.TryParse(smsDate.Substring(timeIndex), out int currentTZ);
            if (bParse)
            {
                // With a local offset of 60, 10:20:30 plus (60 - 120) minutes gives 09:20:30.
                smsDT = smsDT.AddMinutes(localTZ - (currentTZ * 15));
            }
        }
        return bParse;
    }

    internal static void FromTypeOfAddress(byte octet, out TypeOfAddress typeOfAddress, out NumberingPlan numberingPlan)
    {
        // Both outputs start as Unknown, so they stay Unknown when bit 7 is clear or no pattern
        // below matches.
        typeOfAddress = TypeOfAddress.Unknown;
        numberingPlan = NumberingPlan.Unknown;

        if ((octet & 0x80) is 0x80)
        {
            // TestBit at 6, 5 and 4 selects the type; the eight patterns exclude each other and
            // cover every combination, so exactly one assignment runs, e.g. false, false, true
            // gives International.
            if (!ConvertMfc.TestBit(octet, 6) && !ConvertMfc.TestBit(octet, 5) && !ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.Unknown;
            }

            if (!ConvertMfc.TestBit(octet, 6) && !ConvertMfc.TestBit(octet, 5) && ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.International;
            }

            if (!ConvertMfc.TestBit(octet, 6) && ConvertMfc.TestBit(octet, 5) && !ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.National;
            }

            if (!ConvertMfc.TestBit(octet, 6) && ConvertMfc.TestBit(octet, 5) && ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.NetworkSpecific;
            }

            if (ConvertMfc.TestBit(octet, 6) && !ConvertMfc.TestBit(octet, 5) && !ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.Subscriber;
            }

            if (ConvertMfc.TestBit(octet, 6) && !ConvertMfc.TestBit(octet, 5) && ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.Alphanumeric;
            }

            if (ConvertMfc.TestBit(octet, 6) && ConvertMfc.TestBit(octet, 5) && !ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.Abbreviated;
            }

            if (ConvertMfc.TestBit(octet, 6) && ConvertMfc.TestBit(octet, 5) && ConvertMfc.TestBit(octet, 4))
            {
                typeOfAddress = TypeOfAddress.Abbreviated;
            }

            // TestBit at 3 down to 0 selects the plan; only these eight patterns are recognized
            // and any other leaves Unknown, e.g. false, false, false, true gives ISDNOrPhone.
            if (!ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && !ConvertMfc.TestBit(octet, 1) && !ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.Unknown;
            }

            if (!ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && !ConvertMfc.TestBit(octet, 1) && ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.ISDNOrPhone;
            }

            if (!ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && ConvertMfc.TestBit(octet, 1) && ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.Data;
            }

            if (!ConvertMfc.TestBit(octet, 3) && ConvertMfc.TestBit(octet, 2) && !ConvertMfc.TestBit(octet, 1) && !ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.Telex;
            }

            if (ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && !ConvertMfc.TestBit(octet, 1) && !ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.National;
            }

            if (ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && !ConvertMfc.TestBit(octet, 1) && ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.Private;
            }

            if (ConvertMfc.TestBit(octet, 3) && !ConvertMfc.TestBit(octet, 2) && ConvertMfc.TestBit(octet, 1) && !ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.ERMES;
            }

            if (ConvertMfc.TestBit(octet, 3) && ConvertMfc.TestBit(octet, 2) && ConvertMfc.TestBit(octet, 1) && ConvertMfc.TestBit(octet, 0))
            {
                numberingPlan = NumberingPlan.Reserved;
            }
        }
    }
}
