using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// How a scale list maps a value: along the lines between its points, or to the Y of the
	/// last point whose X is not above the value.
	/// </summary>
	public enum ValueMapTypes : byte
	{
		Line = 0,
		Value = 1
	}

	/// <summary>
	/// X/Y points, in ascending X, that map an input value to an output value.
	/// </summary>
	public class ScaleValueList : ISerializableList
	{
		public ScaleValue[] Values = new ScaleValue[0];

		public int Count
		{
			get { return Values.Length; }
		}

		public Array Array
		{
			get { return Values; }
		}

		public void Create(int iCount)
		{
			Values = new ScaleValue[iCount];
			for (int i = 0; i < iCount; i++)
			{
				Values[i] = new ScaleValue(0, 0);
			}
		}

		/// <summary>
		/// Interpolates on the line through the two points around x; outside the points the
		/// first or last line is extended. E.g. points (0,0) and (10,100) map 2.5 to 25.
		/// </summary>
		public DoubleN ConvertLine(double x, byte decimalPlaces)
		{
			if (Count < 2)
			{
				return NullReasons.NoInput;
			}
			int i = 1;
			while (i < Count - 1 && x > Values[i].X)
			{
				i++;
			}
			ScaleValue a = Values[i - 1];
			ScaleValue b = Values[i];
			if (b.X == a.X)
			{
				return NullReasons.CanNotCompute;
			}
			return (a.Y + (x - a.X) * (b.Y - a.Y) / (b.X - a.X)).Round(decimalPlaces);
		}

		/// <summary>
		/// The Y of the last point whose X is not above x; below the first point: NoInput.
		/// </summary>
		public DoubleN ConvertValue(double x, byte decimalPlaces)
		{
			DoubleN result = NullReasons.NoInput;
			foreach (ScaleValue value in Values)
			{
				if (value.X <= x)
				{
					result = value.Y.Round(decimalPlaces);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// A value that may be empty, with the reason why.
	/// </summary>
	public interface INullableValue
	{
		bool HasValue { get; }

		NullReasons NullReason { get; }
	}
}
