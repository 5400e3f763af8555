namespace Lorralor.Assemble.Model.Modules
{
	/// <summary>
	/// Hardware module types of the I/O drivers; AnyModulMfc.ModulType holds the number.
	/// </summary>
	public enum ModulTypes
	{
		/// <summary>
		/// The numbers are stored in serialized modules and matched in PLCnextSystem, where
		/// ModulType is also compared as a byte. Existing values must not change.
		/// </summary>
		None = 0,
		Consolinno16Temperature = 1,
		Consolinno4AnalogIO = 2,
		Consolinno4PWMOutput = 3,
		Consolinno8Relay = 4,
		ConsolinnoLeaflet = 5,
		PhoenixAXLFAI2AO2 = 6,
		PhoenixAXLFAI8 = 7,
		PhoenixAXLFDI32 = 8,
		PhoenixAXLFDI8DO81 = 9,
		PhoenixAXLFDI8DO83 = 10,
		PhoenixAXLFMAMBUS = 11,
		PhoenixAXLFRSUNI = 12,
		PhoenixAXLFRTD41H = 13,
		PhoenixAXLFRTD81F = 14,
		PhoenixAXLSEAI4I420 = 15,
		PhoenixAXLSEAI4U010 = 16,
		PhoenixAXLSEAO4I420 = 17,
		PhoenixAXLSEAO4U010 = 18,
		PhoenixAXLSECNT1 = 19,
		PhoenixAXLSEDI161 = 20,
		PhoenixAXLSEDO161 = 21,
		PhoenixAXLSEDOR2W230 = 22,
		PhoenixAXLSEDOR2W230EA = 23,
		PhoenixAXLSERS485 = 24,
		PhoenixAXLSERTD4PT100 = 25,
		PhoenixAXLSERTD4PT1000 = 26,
		PhoenixAXLSESCA = 27,
	}
}
