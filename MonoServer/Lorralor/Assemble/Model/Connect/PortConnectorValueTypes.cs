namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// Value type of a connector, stored as one byte. A type may be combined with Number or
	/// Boolean (e.g. Number | Boolean for a parameter that takes both). Bool and Boolean are one
	/// type under two names.
	/// </summary>
	[System.Flags]
	public enum PortConnectorValueTypes : byte
	{
		LinkOnly = 0,
		Number = 1,
		Boolean = 4,
		Bool = Boolean,
		TimeRange = 8,
		String = 16,
		ServiceAndFloatingPoint = 32,
		FromToValue = 64,
		Double = 65,
		Float = 66,
		Real = 67,
		Long = 68,
		Int64 = 69,
		Integer = 70,
		Byte = 71,
		NumberUInt8 = 72,
		Bit = 73,
		YesNo = 74,
		BoolN = 75,
		DoubleN = 76,
		Zeichenkette = 80,
		STRING100 = 81,
		Unicode128 = 82
	}

	/// <summary>
	/// Decimal places of a connector value.
	/// </summary>
	public enum PortConnectorPrecisions : byte
	{
		Integers = 0,
		OnePlace = 1,
		Cent = 2,
		SixPlaces = 6,
		NineChars = 9
	}
}
