namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Kind of a communication interface, stored as one byte; CommunicationInterface.ToComPort
	/// creates its driver.
	/// </summary>
	public enum CommunicationInterfaceTypes : byte
	{
		/// <summary>
		/// The numbers are the stored byte, so existing members must keep their values. None is 0,
		/// which is also what default(CommunicationInterfaceTypes) gives.
		/// </summary>
		None = 0,
		Futus = 1,
		FutusModbus = 2,
		EapModbus = 3,
		EapModbusTcp = 4,
		Beckhoff = 5,
		MBus = 6,
		KNXIP = 7,
		KNXTinySerial = 8,
		ModbusRTU = 9,
		ModbusIP = 10,
		DaliIP = 11,
		DaliRS232 = 12,
		SmiRS485 = 13,
		PhoenixModbus = 14,
		PhoenixAxl = 15,
		OblerioModbus = 16,
		Oblerio = 17,
		OblerioSRC = 18,
		OblerioSRCExtension = 19,
		OblerioSRCDali = 20,
		EnoceanESP3 = 21,
		EnoceanEVC = 22,
		CustomBusEthernet = 23,
		CustomBusSerial = 24,
		Codesys = 25,
		Snmp = 26,
		NayaxRS232 = 27,
		OpcXml = 28,
		OpcDa = 29,
		OpcUa = 30,
		BacnetIP = 31,
		DundH = 32,
		Raspberry = 33,
		OCPP = 34,
		MQTT = 35,
		MecMeter = 36,
		Consolinno = 37,
	}
}
