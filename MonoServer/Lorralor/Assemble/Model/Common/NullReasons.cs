namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Why a value is empty, stored as one byte before the value. HasValue (0xFF) marks a value;
	/// String marks a text value.
	/// </summary>
	public enum NullReasons : byte
	{
		Initial = 0,
		Init = Initial,
		None = Initial,
		Undefined = 1,
		Unknown = 2,
		UNKNOWN = Unknown,
		UnknowError = 3,
		NoValue = 4,
		NoData = 5,
		NoInput = 6,
		NoInputSensor = 7,
		NoInputResult = 8,
		NoOutputResult = 9,
		MissingArguments = 10,
		MissingValue = 11,
		MISSING = MissingValue,
		InvalidArgument = 12,
		InvalidValue = 13,
		ValueIsEmpty = 14,
		CanNotCompute = 15,
		Overflow = 16,
		OutOfRange = 17,
		ValuerOutOfRange = 18,
		ValueOutOfRange = 19,
		Error_OutOfRange = 20,
		CommunicationError = 21,
		CommunicationFault = 22,
		SlaveResponseFault = 23,
		Timeout = 24,
		ModulTimeout = 25,
		MonitoringTimeout = 26,
		Failure = 27,
		Disturbance = 28,
		ConfigError = 29,
		DeviceNotConfigured = 30,
		DeviceDefect = 31,
		ModulSpecialProblem = 32,
		NotWriteable = 33,
		WriteValueFailed = 34,
		CommandNotPossible = 35,
		NotAvailable = 36,
		NotAllowed = 37,
		NotApplicable = 38,
		OutOfOrder = 39,
		NoMQTTValue = 40,
		Normal = 41,
		Element = 42,
		String = 0xFE,
		HasValue = 0xFF
	}
}
