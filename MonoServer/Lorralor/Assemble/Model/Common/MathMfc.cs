using System;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Rounding, sine in degrees and the scaled-integer form of doubles used by the serializer.
	/// </summary>
	public static class MathMfc
	{
		public static double Round(this double value, int decimalPlaces)
		{
			return Math.Round(value, Math.Min(Math.Max(decimalPlaces, 0), 15), MidpointRounding.AwayFromZero);
		}

		public static double Sinus(double degrees)
		{
			return Math.Sin(degrees * Math.PI / 180.0);
		}

		/// <summary>
		/// Splits a double into a flag byte (bit 7 the sign, bits 0..6 the decimal places) and the
		/// value scaled by 10^places as an integer; e.g. -1.25 gives flag 0x82 and 125. Values
		/// that need more places than fit keep 15 of them; NaN gives flag 0x7F.
		/// </summary>
		public static byte ConvertDouble2ULong(double value, out ulong num)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
			{
				num = 0UL;
				return 0x7F;
			}
			byte flag = 0;
			if (value < 0)
			{
				flag = 0x80;
				value = -value;
			}
			byte places = 0;
			double scaled = value;
			while (places < 15 && scaled * 10.0 < 1.8e19 && Math.Abs(scaled - Math.Round(scaled)) > 1e-9 * Math.Max(1.0, scaled))
			{
				places++;
				scaled = value * Math.Pow(10, places);
			}
			num = scaled >= 1.8e19 ? ulong.MaxValue : (ulong)Math.Round(scaled);
			return (byte)(flag | places);
		}

		public static double ConvertULong2Double(byte flag, ulong num)
		{
			if (flag == 0x7F)
			{
				return double.NaN;
			}
			double value = num / Math.Pow(10, flag & 0x7F);
			return (flag & 0x80) != 0 ? -value : value;
		}
	}
}
