namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Kind of a port, stored as ushort in the schema; PortFactoryMfc creates the port class for it.
	/// </summary>
	public enum PortTypes : ushort
	{
		None = 0,
		Dummy = 1,
		Parameter = 2,
		Scale = 3,
		Sine = 4,
		Delay = 5,
		PID = 6,
		Summary = 7,
		Blink = 8,
		LocalTime = 9,
		Timetable = 10,
		Anomalie = 11,
		Awattar = 12,
		BalanceClient = 13,
		BalanceMaster = 14,
		Emsel = 15,
		EntsoE = 16,
		PowerOptimizer = 17,
		History = 18,
		File = 19,
		KNXIn = 20,
		Modbus = 21,
		ChargePoint = 22,
		Vehicle = 23,
		Analog = 24,
		FastDI = 25,
		Impuls = 26,
		ImpulseDelta = 27,
		ImpulseTotal = 28,
		Temperature = 29,
		TemperatureCustom = 30,
		Mixing = 31,
		Wmz = 32,
		SWITCH_OUTPUT_A = 33,
		OblerioRBG = 34,
		EnergyRadar = 35,
		ShellyPlug = 36,
		ShellyPlusPlug = 37,
		ShellyPro3EM = 38,
		SmartMeter = 39,
	}
}
