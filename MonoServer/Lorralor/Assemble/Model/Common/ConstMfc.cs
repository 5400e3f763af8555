namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Central constants for the control server: protocol command codes, sentinel values, value
	/// ranges, polling intervals, address limits and I/O terminal channel counts. All members
	/// except two interval settings are compile-time consts. Consuming assemblies embed const
	/// values when they are built, so changing a value here requires those assemblies to be
	/// rebuilt.
	/// </summary>
	public static class ConstMfc
	{
    /// <summary>
    /// The FlexA prefix and the three timetable operation names below are matched as exact,
    /// case-sensitive strings.
    /// </summary>
    public const string TimetablePrefixFlexA = "FlexA";
    /// <summary>
    /// Operation name for writing a schedule in the FlexA timetable group.
    /// </summary>
    public const string TimetableScheduleFlexA = "setSchedule";
    /// <summary>
    /// Operation name for writing a forecast in the FlexA timetable group.
    /// </summary>
    public const string TimetableForecastFlexA = "setForecast";
    /// <summary>
    /// Operation name for reading measurements in the FlexA timetable group.
    /// </summary>
    public const string TimetableMeasurementFlexA = "getMeasurement";
    #region SystemConstants

    //**********************************
    //********** SYSTEM ****************
    //**********************************

    /// <summary>
    /// KNX maximal string lenght is 14
    /// </summary>
    public const int KNX_MAX_STRING_LENGTH = 14;

    /// <summary>
    /// This uses a 24-hour clock with no fractional seconds, so values that differ by less than one
    /// second format to the same text. In .NET custom formats ':' is the culture's time separator,
    /// so the output depends on the culture used for formatting.
    /// </summary>
    public const string SqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Das ist der feste Port für den Terminal-Server.
    /// </summary>
    public const int TerminalServerPort = 30000;

    /// <summary>
    /// Der Port auf dem der Webserver und der Terminal-Servers aufgesete ist.
    /// </summary>
    public const int ServerPort = 50000;

    /// <summary>
    /// IP/DNS Adresse des M0-Servers für den Terminal-Server.
    /// </summary>
    public const string ServerIP = "203.0.113.10";

    /// <summary>
    /// Interface name für BERT Intern.
    /// </summary>
    public const string BertInternInterfaceName = "Bert Intern";

    /// <summary>
    /// Baud Rate für Futus.
    /// </summary>
    public const int FutusBaudRate = 9600;

		/// <summary>
		/// A Sharingblock has 512 Bytes.
		/// </summary>
		public const int TransferBlockSize = 512;


		/// <summary>
		/// 4088 Bits/ 8 = 511 / 4= 127* 4;
		/// </summary>
		public const int DoubleSchemaBlockSize = 508;

    /// <summary>
    /// delta between .net ticks and microticks
    /// </summary>
    public const long MicroTicksDifference = 504911232000000000;
    
    /// <summary>
    /// Periode in der das Logging von aktuell gelogeden Onlinewerten in die Historydatenbank geschrieben werden.
    /// </summary>
    public const int OnlineHistoryInterval = 300;

    /// <summary>
    /// PArameter für das Erstellen von Nachrichten Werten
    /// 64KB/ 5 Daten Points per second 13107 Wert
    /// per minute ca. 786KB
    /// per hour ca. 48MB der RAM
    /// </summary>
    public const int OnlineMessageInterval = 30;
    
    /// <summary>
    /// Periode in der das Netzwerk aktualisiert wird.
    /// </summary>
    public const int OnlineNetworkInterval = 12;

    /// <summary>
    /// kleinster Wert im System wenn Boolean genutzt wird.
    /// </summary>
    public const int BooleanMinValue = 0;

    /// <summary>
    /// grösster Wert im System wenn Boolean genutzt wird.
    /// </summary>
    public const int BooleanMaxValue = 100;

    /// <summary>
    /// kleinster Wert im System wenn Double genutzt wird.
    /// </summary>
    public const double DoubleMinValue = -9223372036854775000;

    /// <summary>
    /// grösster Wert im System wenn Double genutzt wird.
    /// </summary>
    public const double DoubleMaxValue = 9223372036854775000;

    /// <summary>
    /// Wert der als 100% bei Integer Composite Windows genutzt wird.
    /// </summary>
    public const double DoubleMaxIntegerValue = 2251799813685248;

    /// <summary>
    /// Integer zeit im Sekunden innerhalb welches ein Datenpunkt einen minimalen Wert liefern muss.
    /// (WatchDogIntervall des Motorola Controller Boards -> ca 15 minten)
    /// </summary>
    public const int WatchdogInterval = 900;

    /// <summary>
    /// Standard Polling Interval in ms.
    /// </summary>
    public const int PollingInterval = 1000;

    /// <summary>
    /// Polling Intervall in ms.
    /// </summary>
    public const int PollingIntervalFastOblerio = 75;

    /// <summary>
    /// Polling Intervall in ms.
    /// </summary>
    public const int PollingIntervalFastFutus = 50;

    /// <summary>
    /// die kürzeste alle Pollingintervalle in ms
    /// </summary>
    public const int PollingIntervalFast = 25;

    /// <summary>
    /// Polling Intervall in ms fpr MBus Read Request.
    /// </summary>
    public const int PollingIntervalMBus = 60000;

    /// <summary>
    /// kleinster int Wert im System wenn uint genutzt wird.
    /// </summary>
    public const int TimeRangeMinValue = 100000000;
    /// <summary>
    /// grösster int Wert im System wenn uint genutzt wird.
    /// </summary>
    public const int TimeRangeMaxValue = 823592359;

    /// <summary>
    /// kleinster int Wert im System wenn unit genutzt wird.
    /// </summary>
    public const int StringMinValue = 00000000;
    /// <summary>
    /// grösster int Wert im System wenn uint genutzt wird.
    /// </summary>
    public const int StringMaxValue = 200;

    /// <summary>
    /// Get Wert, wenn kein neuer Wert eingegangen ist
    /// </summary>
    public const int DefaultGetValueInterval = 30;

		/// <summary>
		/// Standard Bert Adresse
		/// getestet
		/// </summary>
		public const ulong DefaultBertAdresse = 0x8;

		/// <summary>
		/// HIstoryspeicher-Limit
		/// </summary>
		///  008_178_MEM_Limit_static
		public const int MemoryStreamLimit = 65000;

    /// <summary>
    /// Delimiter für Destination_IP der SMS,Messages,Handy, Email
    /// </summary>
    public const char DestinationIpSplitter = ';';

    /// <summary>
    /// Path Delimiter für Pfade der Szenenbilder Visu BG
    /// </summary>
    public const char PathDelim = '/';
    #endregion

    #region IDs

    /// <summary>
    /// Info Type
    /// </summary>
    public const string ResultTypeInfo = "INFO: ";
    /// <summary>
    /// Warning Type
    /// </summary>
    public const string ResultTypeWarning = "WARN: ";
    /// <summary>
    /// Error Type
    /// </summary>
    public const string ResultTypeError = "ERROR: ";
    /// <summary>
    /// Alarm Type
    /// </summary>
    public const string ResultTypeAlarm = "ALARM: ";
    /// <summary>
    /// Trace Type
    /// </summary>
    public const string ResultTypeTrace = "TRACE: ";
    /// <summary>
    /// System message
    /// </summary>
    public const string ResultTypePortMessage = "USER: ";
    /// <summary>
    /// Portmessages only for server process (like set time)
    /// </summary>
    public const string ResultTypeSystem = "SYSTEM: ";

    /// <summary>
    /// Futus enum prefix.
    /// </summary>
    public const string FutusEnumPrefix = "Futus";

    /// <summary>
    /// ungültige Adresse
    /// </summary>
    public const ushort NoAddress = 0xFFFF;

    /// <summary>
    /// Wert für ungültige Datenbank-Adressen. (Nur für die Datenbank! ansonsten uint!)
    /// </summary>
    public const short NoAddressDb = -1;

    /// <summary>
    /// Multiplikator für aktuelle Interfacenummern
    /// Beispiel: 1, 100.000, 200.000.
    /// </summary>
    public const ulong InterfaceMultiplikator = 100000;

    /// <summary>
    /// No address for ID.
    /// </summary>
    public const ulong NoAddressID = 6553565535;

    /// <summary>
    /// Start Adresse für Phisikalisches Konfigurationsmodul
    /// </summary>
    public const ushort ExtensionStartAddress = 1;

    /// <summary>
    /// Start Adresse FutusClassic Konfigurationsmodule.
    /// </summary>
    public const ushort StartAddress = 1;

    /// <summary>
    /// maximal device address.
    /// </summary>
    public const ushort MaxAddress = 0xFFFE;

    /// <summary>
    /// Connector Id für: kein Con
    /// </summary>
    public const byte NoConId = 0xFF;

    /// <summary>
    /// Connectorcount für: kein Con
    /// </summary>
    public const byte NoConnectorCount = 0;

    /// <summary>
    /// minimale Anzahl Connector im Portmessage (1. Connector wird für jeden Membertyp benötigt.
    /// </summary>
    public const byte MinConnectorCount = 1;

    /// <summary>
    /// Modus Index bei nicht vorhandener Automatik
    /// </summary>
    public const int NoModusIndex = -1;

    /// <summary>
    /// Keine Modus- Freigabe erteilt
    /// </summary>
    public const byte NoModusByte = 0xFF;

    /// <summary>
    /// Standard Anzahl Bedienergebnisse im Portmessage.
    /// </summary>
    public const byte StandardConnectorCount = 2;

    /// <summary>
    /// maximale Anzahl Connector im Portmessage (alle IDs wichtig!)
    /// </summary>
    public const byte MaxConnectorCount = 16;

    /// <summary>
    /// für Schieberegisterwerte
    /// </summary> 
    public const byte MaxConnectorCount200 = 200;

    /// <summary>
    /// für 6*10 Minitimer
    /// </summary>
    public const byte MaxConnectorCount60 = 60;

    /// <summary>
    /// Anzahl der Zeiträume des Schaltzeitrahmens
    /// </summary>
    public const byte MaxTimeRangeCount = 30;

    /// <summary>
    /// Modus ungueltig
    /// </summary>
    public const byte NoModus = 0;

    /// <summary>
    /// Empfangsintervall deaktiviert
    /// </summary>
    public const uint GetIntervalInactive = 0xFFFFFFFF;

    /// <summary>
    /// Empfangsintervall in der DB deaktiviert
    /// </summary>
    public const int GetIntervalInactiveDB = -1;

    /// <summary>
    /// Empfangsintervall = Punkt wird bei jeder Änderung empfangen
    /// </summary>
    public const uint GetIntervalAnyChange = 0x00000000;

    #region ConIDs
		/// <summary>
		/// Istwert
		/// </summary>
		public const byte ConIDCurrent = 1;

		/// <summary>
		/// Freigabe
		/// </summary>
		public const byte ConIDFreigabe = 2;
		/// <summary>
		/// Quittierung
		/// </summary>
		public const byte ConIDQuit = 3;
		/// <summary>
		/// Alarm
		/// </summary>
		public const byte ConIDAlarm = 4;
		/// <summary>
		/// Switch on value
		/// </summary>
		public const byte ConIDAMin = 5;
		/// <summary>
		/// Switch off value
		/// </summary>
		public const byte ConIDAMax = 6;
		/// <summary>
		/// Offset Sollwertlage
		/// </summary>
		public const byte ConIDKalibri = 7;
		/// <summary>
		/// Hysterese
		/// </summary>
		public const byte ConIDHysterese = 8;
		/// <summary>
		/// Interruptmode for DIs
		/// </summary>
		public const byte ConIDInterrupt = 9;
		/// <summary>
		/// Inverse Alarmverknüpfung
		/// </summary>
		public const byte ConIDAInvers = 10;

		/// <summary>
		/// Connector id for manual mode. It sits in the gap between the basic ids 1 to 10 and the
		/// first limit id, 32.
		/// </summary>
		public const byte ConIDManualMode = 20;

		/// <summary>
		/// Connector id for the automatic current value. It directly follows the manual mode id.
		/// </summary>
		public const byte ConIDCurrentAuto = 21;
		/// <summary>
		/// Grenzwert Multi 01
		/// </summary>
		public const byte ConIDMulti1 = 32;

		/// <summary>
		/// Zweiter Grenzwert
		/// </summary>
		public const byte ConIDMulti2 = 48;

		/// <summary>
		/// Dritter Grenzwert.
		/// </summary>
		public const byte ConIDMulti3 = 64;

		/// <summary>
		/// vierter Grenzwert
		/// </summary>
		public const byte ConIDMulti4 = 80;

		/// <summary>
		/// fünfter Grenzwert.
		/// </summary>
		public const byte ConIDMulti5 = 96;

		/// <summary>
		/// Sechster Grenzwert.
		/// </summary>
		public const byte ConIDMulti6 = 112;

		/// <summary>
		/// siebter Grenzwert.
		/// </summary>
		public const byte ConIDMulti7 = 128;

		/// <summary>
		/// achter Grenzwert.
		/// </summary>
		public const byte ConIDMulti8 = 144;
    #endregion
    #endregion

    /// <summary>
    /// Firmware marker string that identifies simulation, compared as an exact text.
    /// </summary>
    public const string FwSimulator = "SIMULATE";
    

    #region SOLL-Parameter
    #region Zeit
    /// <summary>
    /// Minimal zulässige Jahreszahl (bei Jahreszahlen zwischen 1900 und 2999)
    /// </summary>
    public const int PARA_YEAR_MIN = 1900;
    /// <summary>
    /// Maximal zulässige Jahreszahl (bei Jahreszahlen zwischen 1900 und 2999)
    /// </summary>
    public const int PARA_YEAR_MAX = 2999;
    #endregion

    /// <summary>
    /// KNX DPT min (1..16)
    /// </summary>
    public const byte KNXDPTMin = 1;

		/// <summary>
		/// KNX DPT max (1..16)
		/// </summary>
		public const byte KNXDPTMax = 16;

		/// <summary>
		/// Max WTD Intervall in Sekunden.
		/// </summary>
		public const int WTD_MAX_INTERVALL = 86400;

    /// <summary>
    /// Min WTD Intervall in Sekunden.
    /// </summary>
    public const int WTD_MIN_INTERVALL = 10;

    /// <summary>
    /// KH und GH: Parameter: PID: negtiv sinnvoll (absteigende Heizkurve)
    /// </summary>
    public const int PARA_PID_MIN = -999;
    /// <summary>
    /// KH und GH: Parameter: PID: positiv sinnvoll (ansteigende Heizkurve)
    /// </summary>
    public const int PARA_PID_MIN_Positiv = 1;
    /// <summary>
    /// KH und GH: Parameter: PID: max
    /// </summary>
    public const int PARA_PID_MAX = 999;

    /// <summary>
    /// CPU: Parameter: PID: min
    /// </summary>
    public const int PARA_CPUPID_MIN = 1;
    /// <summary>
    /// CPU: Parameter: PID: max
    /// </summary>
    public const int PARA_CPUPID_MAX = 250;

    /// <summary>
    /// DV: Parameter: Mixer Laufzeit in s: min (realmin = 0.1s/10)
    /// </summary>
    public const int PARA_MIXER_LAUFZEIT_MIN = 1;
    /// <summary>
    /// DV: Parameter: Mixer Laufzeit in s: max
    /// </summary>
    public const int PARA_MIXER_LAUFZEIT_MAX = 999;

    /// <summary>
    /// DV: Parameter: Impulsmesszeit in s: min (realmin = 0.1s/10)
    /// </summary>
    public const int PARA_MIXER_MESSZEIT_MIN = 1;
    /// <summary>
    /// DV: Parameter: Impulsmesszeit in s max
    /// </summary>
    public const int PARA_MIXER_MESSZEIT_MAX = 99;

    /// <summary>
    /// AMPEL: Parameter: Temperaturkalibrierung (min) in Klimatron Einheiten
    /// </summary>
    public const int PARA_TEMP_KALIBRI_MIN = -10;
    /// <summary>
    /// AMPEL: Parameter: Temperaturkalibrierung (max) in Klimatron Einheiten
    /// </summary>
    public const int PARA_TEMP_KALIBRI_MAX = 10;
    #endregion


    #region SENSOR -> Eingänge
    /// <summary>
    /// {EINGANG} ....
    /// die Eingaenge 
    ///		NULL_GRAD_CELCUIS = 273
    ///		MODBUS_EINGANG_NA = -32767; // Fehlerhaften Kanal am Oblerio Modbus
    ///		EINGANG_NA = -273;     //using a temp range of -50 to 200  max 473  min 223
    ///		EINGANG_EMPTY = -272;
    ///		EINGANG_AN = 1;
    ///		EINGANG_AUS = 0;
    ///		AUSGANG_NA = -1;
    /// code in yukon
    /// </summary>
    public const int NULL_GRAD_CELSIUS = 273;
		/// <summary>
		/// Fehlerhaften Kanal am Oblerio Modbus
		/// </summary>
		public const int MODBUS_EINGANG_NA = -32767;

		/// <summary>
		/// This equals short.MinValue (-32768), one below MODBUS_EINGANG_NA. Both sentinels lie
		/// outside any real 16-bit reading, so neither can be mistaken for a measured value.
		/// </summary>
		public const int MODBUS_EINGANG_EMPTY = -32768;
		/// <summary>
		/// This is NULL_GRAD_CELSIUS negated, which puts it below the lowest valid Celsius input
		/// (EINGANG_TEMPC_MIN, -50). A real temperature can never collide with it.
		/// </summary>
		public const int EINGANG_NA = -273;
		/// <summary>
		/// One above EINGANG_NA. It marks an empty input, as distinct from a failed or unavailable
		/// one, and is still far below the valid range.
		/// </summary>
		public const int EINGANG_EMPTY = -272;
		/// <summary>
		/// Digital input on. Together with EINGANG_AUS this forms a 0/1 pair, unlike the 0..100
		/// Boolean range used elsewhere in the system.
		/// </summary>
		public const int EINGANG_AN = 1;
		/// <summary>
		/// Digital input off.
		/// </summary>
		public const int EINGANG_AUS = 0;
		/// <summary>
		/// Marks an output as unavailable. It is -1, which is below every output minimum of 0, so
		/// it cannot be read as a valid setting.
		/// </summary>
		public const int AUSGANG_NA = -1;
    #endregion


    #region Arduino Commmands
    #region Wartezeiten
    /// <summary>
    /// kommt ìn serialInTerminated vor
    /// </summary>
    public const int WAIT_NORMAL = 35;
		/// <summary>
		/// code in yukon
		/// </summary>
		public const int WAIT_DEFAULT = 200;
		/// <summary>
		/// code in yukon
		/// </summary>
		public const int WAIT_LONG = 50;
		/// <summary>
		/// kommt in serialInTerminated vor
		/// </summary>
		public const int WAIT_LONG90 = 90;
		/// <summary>
		/// Waartezeit für Neustart
		/// </summary>
		public const int WAIT_EXTRA_LONG = 300;

		/// <summary>
		/// kommt in ResolveModules vor
		/// </summary>
		public const int WAIT_CONNECT = 50;
		/// <summary>
		/// code in yukon
		/// </summary>
		public const int WAIT_FLASH = 800;
		/// <summary>
		/// WAIT_INFINITE
		/// </summary>
		public const int WAIT_INFINITE = -1;
    #endregion

		#region Ranges
		/// <summary>
		/// Lowest accepted module bus address. Addresses below 10 are outside this range.
		/// </summary>
		public const int MinModuleAddress = 10;
		/// <summary>
		/// The highest module address is 255, so any address in the range fits in a single byte.
		/// </summary>
		public const int MaxModuleAddress = 255;
    #endregion

    #region FAULTS
    //FAULTS
    //------

    /// <summary>
    /// COMMUNICATION_TIMEOUT
    /// </summary>
    public const int COMMUNICATION_TIMEOUT = 63;
		/// <summary>
		/// TIMES_TO_ASK
		/// </summary>
		public const int TIMES_TO_ASK = 5;
		/// <summary>
		/// Retry count for flash operations. This is twice TIMES_TO_ASK, to allow for slower flash
		/// responses.
		/// </summary>
		public const int TIMES_TO_ASK_FLASH = 10;
		/// <summary>
		/// Retry count for output changes. This is the largest of the retry counts.
		/// </summary>
		public const int TIMES_TO_ASK_CHANGE_AUSGANG = 15;
		/// <summary>
		/// für InitTemperaturModul z.B.
		/// </summary>
		public const int TIMES_TO_ASK_INIT = 10;
		/// <summary>
		/// code: TIMES_TO_SIGNAL_RETRY
		/// </summary>
		public const int TIMES_TO_SIGNAL_RETRY = 2;
		/// <summary>
		/// Generelle Kommunikationszeichen
		/// GENERAL_SEND_START
		/// </summary>
		public const int GENERAL_SEND_START = 77;
		/// <summary>
		/// GENERAL_RECEIVE_START
		/// </summary>
		public const int GENERAL_RECEIVE_START = 83;
		/// <summary>
		/// ANSER_CORRECT
		/// </summary>
		public const int ANSWER_CORRECT = 33;
		/// <summary>
		/// ANSWER_WRONG
		/// </summary>
		public const int ANSWER_WRONG = 63;
		/// <summary>
		/// BusSlaveSndMinAdress
		/// </summary>
		public const byte BusSlaveSndMinAdress = 1;
		/// <summary>
		/// Maximal zulässige Busadresse eines Sendeteilnehmers (0..65535)
		/// BusSlaveSndMaxAdress
		/// </summary>
		public const ushort BusSlaveSndMaxAdress = 0xFFFF;

		/// <summary>
		/// BusSlaveRcvMinAdress
		/// </summary>
		public const byte BusSlaveRcvMinAdress = 1;
		/// <summary>
		/// Maximal zulässige Busadresse eines Sendeteilnehmers (0..65535)
		/// BusSlaveRcvMaxAdress
		/// </summary>
		public const ushort BusSlaveRcvMaxAdress = 0xFFFF;
		/// <summary>
		/// FutusSerieMinAddress
		/// </summary>
		public const ushort FutusSerieMinAddress = 1;
		/// <summary>
		/// FutusSerieMaxAddress
		/// </summary>
		public const ushort FutusSerieMaxAddress = 245;

		/// <summary>
		/// Default PWM Frequenz in Hertz.
		/// </summary>
		public const int DefaultPWMFrequence = 1000;

    /// <summary>
    /// Max PWM Frequenz in Hertz.
    /// </summary>
    public const int MaxPWMFrequence = 2000;

    /// <summary>
    /// MInimum PWM Frequenz in Hertz.
    /// </summary>
    public const int MinPWMFrequence = 400;

    /// <summary>
    /// Default PWM Frequenz in Hertz.
    /// </summary>
    public const int DefaultPWMFrequenceAO = 3333;

		/// <summary>
		/// Max PWM Frequenz in Hertz.
		/// </summary>
		public const int MaxPWMFrequenceSRCAO = 1000000000;

		/// <summary>
		/// MInimum PWM Frequenz in Hertz.
		/// </summary>
		public const int MinPWMFrequenceSRCAO = 3333;

		/// <summary>
		/// Default PWM Frequenz in Hertz.
		/// </summary>
		public const int DefaultPWMFrequenceUO = 5000;

		/// <summary>
		/// Max PWM Frequenz in Hertz.
		/// </summary>
		public const int MaxPWMFrequenceSRCUO = 1000000000;

		/// <summary>
		/// MInimum PWM Frequenz in Hertz.
		/// </summary>
		public const int MinPWMFrequenceSRCUO = 1000;
  #endregion
  #endregion


  #region Codes
  #region ANALOG
  /// <summary>
  /// ANALOG_ASK_CONFIG
  /// </summary>
  public const int ANALOG_ASK_CONFIG = 80;
		/// <summary>
		/// ANALOG_AUSGANG_CHANGE
		/// </summary>
		public const int ANALOG_AUSGANG_CHANGE = 32;
		/// <summary>
		/// ANALOG_AUSGANG_STATUS_CODE
		/// </summary>
		public const int ANALOG_AUSGANG_STATUS_CODE = 144;
		/// <summary>
		/// ANALOG_CONFIG_AUSGANG_010V
		/// </summary>
		public const int ANALOG_CONFIG_AUSGANG_010V = 32;
		/// <summary>
		/// ANALOG_CONFIG_EINGANG_010V
		/// </summary>
		public const int ANALOG_CONFIG_EINGANG_010V = 112;
		/// <summary>
		/// ANALOG_CONFIG_EINGANG_420MA
		/// </summary>
		public const int ANALOG_CONFIG_EINGANG_420MA = 128;
		/// <summary>
		/// ANALOG_CONFIG_EINGANG_PWM
		/// </summary>
		public const int ANALOG_CONFIG_EINGANG_PWM = 144;
		/// <summary>
		/// ANALOG_CONFIG_AUSGANG_PWM
		/// </summary>
		public const int ANALOG_CONFIG_AUSGANG_PWM = 145;


		/// <summary>
		/// ANALOG_EINGANG_010V_ASK_IN
		/// </summary>
		public const int ANALOG_EINGANG_010V_ASK_IN = 112;
		/// <summary>
		/// ANALOG_EINGANG_420MA_ASK_IN
		/// </summary>
		public const int ANALOG_EINGANG_420MA_ASK_IN = 128;

		/// <summary>
		/// ANALOG_SET_CONFIG
		/// </summary>
		public const int ANALOG_SET_CONFIG = 48;
    #endregion

  #region ALLGMEIEN MODUL-CODES
  #region ASK-CODES
  /// <summary>
  /// Aufforderung, die Softwareversion eines Moduls anzuzeigen
  /// ASK_FIRMWARE_CODE
  /// </summary>
  public const int ASK_FIRMWARE_CODE = 66;

		/// <summary>
		/// Aufforderung vom Master an ein Modul, sich mit der eindeutigen Adresse des „CHANGE_ADRESS_CODE“ zu wundern,
		/// also zurückzumelden, nachdem ihm die neue Adresse auf seinen PIC-Adreeßbereich geschrieben worden ist.
		/// ASK_MODULTYPE_CODE
		/// </summary>
		public const int ASK_MODULTYPE_CODE = 64;

    /// <summary>
    /// Aufforderung vom Master an ein Modul, ein RESET durchzuführen.
    /// RESET_MODUL_CODE
    /// </summary>
    public const int RESET_MODUL_CODE = 250;
    #endregion

    #region CHANGE-CODEs
    /// <summary>
    /// Aufforderung zur Änderung der Busadresse: Hier wird die neue Busadresse im Bereich PIC-Adreßbereich gespeichert.
    /// CHANGE_ADRESS_CODE
    /// </summary>
    public const int CHANGE_ADRESS_CODE = 65;
    #endregion

    #region AUSGANG

    #region ASK-CODEs

    /// <summary>
    /// AUSGANG_ASK_KOMBI_MODE
    /// </summary>
    public const int AUSGANG_ASK_KOMBI_MODE = 80;

    #endregion

    #region CHANGE-CODEs

    /// <summary>
    /// AUSGANG_CHANGE
    /// </summary>
    public const int AUSGANG_CHANGE = 32;
		/// <summary>
		/// AUSGANG_CHANGE2
		/// </summary>
		public const int AUSGANG_CHANGE2 = 160;

		#endregion

		#region DATA-CODEs
		/// <summary>
		/// AUSGANG_010V_MAX
		/// </summary>
		public const int AUSGANG_010V_MAX = 10;
		/// <summary>
		/// AUSGANG_010V_MIN
		/// </summary>
		public const int AUSGANG_010V_MIN = 0;
		/// <summary>
		/// AUSGANG_PWM_MAX
		/// </summary>
		public const int AUSGANG_PWM_MAX = 100;
		/// <summary>
		/// AUSGANG_PWM_MIN
		/// </summary>
		public const int AUSGANG_PWM_MIN = 0;
		/// <summary>
		/// AUSGANG_KOMBI_CLEAR2
		/// </summary>
		public const int AUSGANG_KOMBI_CLEAR2 = 40;
		/// <summary>
		/// AUSGANG_KOMBI_ONLY1OF2
		/// </summary>
		public const int AUSGANG_KOMBI_ONLY1OF2 = 41;

		/// <summary>
		/// AUSGANG_PHASE_MAX
		/// </summary>
		public const int AUSGANG_PHASE_MAX = 100;
		/// <summary>
		/// AUSGANG_PHASE_MIN
		/// </summary>
		public const int AUSGANG_PHASE_MIN = 0;
		/// <summary>
		/// AUSGANG_RELAIS_MAX
		/// </summary>
		public const int AUSGANG_RELAIS_MAX = 100;
        /// <summary>
        /// AUSGANG_RELAIS_MIN
        /// </summary>
        public const int AUSGANG_RELAIS_MIN = 0;
        
        /// <summary>
        /// AUSGANG_RESET_ASK
        /// </summary>
        public const int AUSGANG_RESET_ASK = 90;
		/// <summary>
		/// AUSGANG_RESET_OFF
		/// </summary>
		public const int AUSGANG_RESET_OFF = 0;
		/// <summary>
		/// AUSGANG_RESET_ON
		/// </summary>
		public const int AUSGANG_RESET_ON = 255;
		/// <summary>
		/// AUSGANG_RESET_SET
		/// </summary>
		public const int AUSGANG_RESET_SET = 91;

		/// <summary>
		///  Anforderung des Statuswertes im Normalbetrieb (EDCODE)
		/// AUSGANG_STATUS_CODE
		/// kommt sporadisch in 008_ArduinoApi vor: serialInTerminated(WAIT_LONG90, 48);
		/// </summary>
		public const int AUSGANG_STATUS_CODE = 48;
		/// <summary>
		/// AUSGANG_CONFIG_PHASE_ANSCHNITT
		/// </summary>
		public const int AUSGANG_CONFIG_PHASE_ANSCHNITT = 033;
		/// <summary>
		/// AUSGANG_CONFIG_PHASE_WELLE
		/// </summary>
		public const int AUSGANG_CONFIG_PHASE_WELLE = 034;
		/// <summary>
		/// AUSGANG_CONFIG
		/// </summary>
		public const int AUSGANG_CONFIG = 16;

		/// <summary>
		/// AUSGANG_CONFIG_PID
		/// </summary>
		public const int AUSGANG_CONFIG_PID = 15;

		/// <summary>
		/// AUSGANG_ASK_CONFIGURATION
		/// </summary>
		public const int AUSGANG_ASK_CONFIGURATION = 96;
    #endregion
    #endregion
    #region EINGANG
    #region CHANGE-CODEs
    #endregion

    #region ASK-CODEs
    #region 010_211
    /// <summary>
    /// Upper bound in volts for 0-10 V inputs. It matches AUSGANG_010V_MAX.
    /// </summary>
    public const int EINGANG_010V_MAX = 10;
		/// <summary>
		/// Lower bound in volts for 0-10 V inputs.
		/// </summary>
		public const int EINGANG_010V_MIN = 0;
		/// <summary>
		/// PWM inputs are expressed as a percentage from 0 to 100.
		/// </summary>
		public const int EINGANG_PWM_MAX = 100;
		/// <summary>
		/// Lower bound of the PWM percentage.
		/// </summary>
		public const int EINGANG_PWM_MIN = 0;
		/// <summary>
		/// Upper bound in milliamps for current-loop inputs.
		/// </summary>
		public const int EINGANG_420MA_MAX = 20;
		/// <summary>
		/// The current loop starts at 4 mA rather than 0, so a reading below 4 lies outside the
		/// valid range.
		/// </summary>
		public const int EINGANG_420MA_MIN = 4;
		/// <summary>
		/// The value 80 is also used by ANALOG_ASK_CONFIG and AUSGANG_ASK_KOMBI_MODE. Which of
		/// these a code means depends on the type of module that receives it.
		/// </summary>
		public const int EINGANG_ASK_CONFIGURATION = 80;

		/// <summary>
		/// code: EINGANG_ASK_IN
		/// </summary>
		public const int EINGANG_ASK_IN = 32;
		/// <summary>
		/// code: EINGANG_CONFIG
		/// vorher code: EINGANG_CONFIG_B
		/// </summary>
		public const int EINGANG_CONFIG = 48;
		/// <summary>
		/// code: EINGANG_CONFIG_IMPULSZAEHLER
		/// </summary>
		public const int EINGANG_CONFIG_IMPULSZAEHLER = 37;
		/// <summary>
		/// code: EINGANG_CONFIG_NA
		/// </summary>
		public const int EINGANG_CONFIG_NA = 32;
		/// <summary>
		/// code: EINGANG_CONFIG_STRAHLUNGSSENSOR
		/// </summary>
		public const int EINGANG_CONFIG_STRAHLUNGSSENSOR = 35;
		/// <summary>
		/// code: EINGANG_CONFIG_STROEMUNGSWAECHTER
		/// </summary>
		public const int EINGANG_CONFIG_STROEMUNGSWAECHTER = 36;
		/// <summary>
		/// code: EINGANG_CONFIG_WIDERSTAND
		/// </summary>
		public const int EINGANG_CONFIG_WIDERSTAND = 39;
		/// <summary>
		/// code: EINGANG_CONFIG_WMZ
		/// </summary>
		public const int EINGANG_CONFIG_WMZ = 40;
		/// <summary>
		/// code: EINGANG_CONFIG_TEMP_KTY10
		/// </summary>
		public const int EINGANG_CONFIG_TEMP_KTY10 = 34;
		/// <summary>
		/// code: EINGANG_CONFIG_TEMP_PT1000
		/// </summary>
		public const int EINGANG_CONFIG_TEMP_PT1000 = 33;
		/// <summary>
		/// code: EINGANG_CONFIG_TEMP_RAUMTAKTY10
		/// </summary>
		public const int EINGANG_CONFIG_TEMP_RAUMTAKTY10 = 41;

		/// <summary>
		/// code: EINGANG_STRAHLUNG_MAX
		/// </summary>
		public const int EINGANG_STRAHLUNG_MAX = 1400;
		/// <summary>
		/// code: EINGANG_STRAHLUNG_MIN
		/// </summary>
		public const int EINGANG_STRAHLUNG_MIN = 0;
		/// <summary>
		/// code: EINGANG_WIDERSTAND_MAX
		/// </summary>
		public const int EINGANG_WIDERSTAND_MAX = 10000;
		/// <summary>
		/// code: EINGANG_WIDERSTAND_MIN
		/// </summary>
		public const int EINGANG_WIDERSTAND_MIN = 0;
		/// <summary>
		/// code: EINGANG_TEMPK_MAX
		/// </summary>
		public const int EINGANG_TEMPK_MAX = 473;
		/// <summary>
		/// code:EINGANG_TEMPK_MIN
		/// </summary>
		public const int EINGANG_TEMPK_MIN = 223;
		/// <summary>
		/// code:EINGANG_TEMPC_MAX
		/// </summary>
		public const int EINGANG_TEMPC_MAX = 200;
		/// <summary>
		/// code:EINGANG_TEMPC_MIN
		/// </summary>
		public const int EINGANG_TEMPC_MIN = -50;
		/// <summary>
		/// code: EINGANG_THERM_MIN
		/// </summary>
		public const int EINGANG_THERM_MIN = 0;
		/// <summary>
		/// code: EINGANG_THERM_MAX
		/// </summary>
		public const int EINGANG_THERM_MAX = 1000;

		/// <summary>
		/// code: EINGANG_LUX_MIN
		/// </summary>
		public const int EINGANG_LUX_MIN = 150;
		/// <summary>
		/// code: EINGANG_LUX_MAX
		/// </summary>
		public const int EINGANG_LUX_MAX = 1950;
    #endregion


    /// <summary>
    /// Aufforderung vom Master an ein Modul, sich zu identifizieren. Das Modul antwortet mit dem "MODULTYPE_CODE"
    /// FIND_MODULE_CODE
    /// </summary>
    public const int FIND_MODULE_CODE = 251;
    /// <summary>
    /// MODULTYPE_ANALOG
    /// </summary>
    public const int MODULTYPE_ANALOG = 23;
    /// <summary>
    /// MODULTYPE_ANALOG_OUT
    /// </summary>
    public const int MODULTYPE_ANALOG_OUT = 25;
    /// <summary>
    /// MODULTYPE_ANALOG_MIX
    /// </summary>
    public const int MODULTYPE_ANALOG_MIX = 26;

		/// <summary>
		/// MODULTYPE_PHASE
		/// </summary>
		public const int MODULTYPE_PHASE = 22;
    /// <summary>
    /// MODULTYPE_RELAIS 
    /// </summary>
    public const int MODULTYPE_RELAIS = 21;

		/// <summary>
		/// MODULTYPE_TEMPERATUR
		/// </summary>
		public const int MODULTYPE_TEMPERATUR = 20;
		/// <summary>
		/// MODULTYPE_CPU
		/// </summary>
		public const int MODULTYPE_CPU = 19;
		/// <summary>
		/// MODULTYPE_PID
		/// FTCode des Konfigurationsmoduls.
		/// </summary>
		public const int MODULTYPE_PID = 24;
		/// <summary>
		/// Bert CPU-Controller
		/// FTCode
		/// </summary>
		public const int MODULTYPE_BERT = 30;
		/// <summary>
		/// Bert Mini CPU-Controller
		/// FTCode
		/// </summary>
		public const int MODULTYPE_BERTMINI = 31;
    /// <summary>
    /// FTCode for Futus Serie MIX module
    /// </summary>
    public const int MODULTYPE_FUTUSSERIE_MIX = 40;
    /// <summary>
    /// FTCode for Futus Serie TEMPERATUR module
    /// </summary>
    public const int MODULTYPE_FUTUSSERIE_TEMPERATUR = 43;
    /// <summary>
    /// FTCode for Futus Serie RELAIS module
    /// </summary>
    public const int MODULTYPE_FUTUSSERIE_RELAIS = 41;
    /// <summary>
    /// FTCode for Futus Serie ANALOG module
    /// </summary>
    public const int MODULTYPE_FUTUSSERIE_ANALOG = 42;







    #region PID-SMAPLE POSITIONEN
    /// <summary>
    /// PID_TEMP1_POSITION
    /// </summary>
    public const int PID_TEMP1_POSITION = 1;
    /// <summary>
    /// PID_TEMP2_POSITION
    /// </summary>
    public const int PID_TEMP2_POSITION = 3;

    /// <summary>
    /// PID_STROEMUNG1_POSITION
    /// </summary>
    public const int PID_STROEMUNG1_POSITION = 2;
    /// <summary>
    /// PID_STROEMUNG2_POSITION
    /// </summary>
    public const int PID_STROEMUNG2_POSITION = 4;

    /// <summary>
    /// PID_PHASE1_POSITION
    /// </summary>
    public const int PID_PHASE1_POSITION = 6;
    /// <summary>
    /// PID_PHASE2_POSITION
    /// </summary>
    public const int PID_PHASE2_POSITION = 7;
    /// <summary>
    /// PID_010V_POSITION
    /// </summary>
    public const int PID_010V_POSITION = 8;

    /// <summary>
    /// PID_ASSINGPOSITION1
    /// </summary>
    public const int PID_ASSINGPOSITION1 = 6;
    /// <summary>
    /// PID_ASSINGPOSITION2
    /// </summary>
    public const int PID_ASSINGPOSITION2 = 7;

    /// <summary>
    /// PID_MODE_INVERS
    /// </summary>
    public const int PID_MODE_INVERS = 50;
    /// <summary>
    /// PID_MODE_010V
    /// </summary>
    public const int PID_MODE_010V = 100;
    /// <summary>
    /// PID1_STATUS_EIN
    /// </summary>
    public const int PID1_STATUS_EIN = 200;
    /// <summary>
    /// PID1_STATUS_AUS
    /// </summary>
    public const int PID1_STATUS_AUS = 201;

    /// <summary>
    /// PID2_STATUS_EIN
    /// </summary>
    public const int PID2_STATUS_EIN = 205;
    /// <summary>
    /// PID2_STATUS_AUS
    /// </summary>
    public const int PID2_STATUS_AUS = 206;
    #endregion

    #region PID010V-SAMPLE POSITIONEN
    /// <summary>
    /// PID010V_TEMP_POSITION
    /// </summary>
    public const int PID010V_TEMP_POSITION = 5;
    /// <summary>
    /// PID010V_STROEMUNG_POSITION
    /// </summary>
    public const int PID010V_STROEMUNG_POSITION = 6;
    /// <summary>
    /// PID010V_010V_POSITION
    /// </summary>
    public const int PID010V_010V_POSITION = 2;
    #endregion

    #region WMZ-SAMPLE-POSITIONEN
    /// <summary>
    /// WMZ_ASSINGPOSITION1
    /// </summary>
    public const int WMZ_ASSINGPOSITION1 = 1;
    /// <summary>
    /// WMZ_TEMP1_POSITION1
    /// </summary>
    public const int WMZ_TEMP1_POSITION1 = 3;
    /// <summary>
    /// WMZ_TEMP2_POSITION1
    /// </summary>
    public const int WMZ_TEMP2_POSITION1 = 4;

    /// <summary>
    /// WMZ_ASSINGPOSITION2
    /// </summary>
    public const int WMZ_ASSINGPOSITION2 = 2;
    /// <summary>
    /// WMZ_TEMP1_POSITION2
    /// </summary>
    public const int WMZ_TEMP1_POSITION2 = 5;
    /// <summary>
    /// WMZ_TEMP2_POSITION2
    /// </summary>
    public const int WMZ_TEMP2_POSITION2 = 6;
    #endregion

    #region WATCHDOG
    /// <summary>
    /// Watchdog aktivieren (ESEG500)
    /// ACTIVATE_WATCHDOG
    /// </summary>
    public const int ACTIVATE_WATCHDOG = 110;
    /// <summary>
    /// Watchdog deaktivieren (ESEG500)
    /// DEACTIVATE_WATCHDOG
    /// </summary>
    public const int DEACTIVATE_WATCHDOG = 111;
    /// <summary>
    /// Watchdogzeit setzen
    /// SET_WATCHDOG_TIME
    /// </summary>
    public const int SET_WATCHDOG_TIME = 112;
    /// <summary>
    /// Watchdogzeit abfragen
    /// GET_WATCHDOG_TIME
    /// </summary>
    public const int GET_WATCHDOG_TIME = 113;

    /// <summary>
    /// Watchdogstatus: zurückgesetzt
    /// WATCHDOG_RESETTED
    /// </summary>
    public const int WATCHDOG_RESETTED = 0;
    /// <summary>
    /// Watchdogstatus: nicht zurückgesetzt
    /// WATCHDOG_NOT_RESETTED
    /// </summary>
    public const int WATCHDOG_NOT_RESETTED = 1;
    /// <summary>
    /// Watchdogstatus: deaktiviert
    /// WATCHDOG_STOPPED
    /// </summary>
    public const int WATCHDOG_STOPPED = 2;

    /// <summary>
    /// WTD-Schalter zuordnen
    /// WTD_SET_TIME
    /// </summary>
    public const byte WTD_SET_TIME = 16;

    /// <summary>
    /// WTD-Schalter ändern
    /// WTD_SET_STATE
    /// </summary>
    public const byte WTD_SET_STATE = 15;

    /// <summary>
    /// UART4-Command-Code
    /// UART4_SET_STATE
    /// </summary>
    public const byte UART4_SET_STATE = 14;

    /// <summary>
    /// CHECK_PIC
    /// </summary>
    public const byte CHECK_PIC = 13;
    /// <summary>
    /// PIC_ADRESSHIGH
    /// </summary>
    public const byte PIC_ADRESSHIGH = 255;
    /// <summary>
    /// PIC_ADRESSLOW
    /// </summary>
    public const byte PIC_ADRESSLOW = 255;
    #endregion

    #region RTC
    /// <summary>
    /// SET_RTC_Time
    /// </summary>
    public const int SET_RTC_Time = 130;

    /// <summary>
    /// GET_RTC_Time
    /// </summary>
    public const int GET_RTC_Time = 131;

    /// <summary>
    /// NO_RTC_AVAILABLE
    /// </summary>
    public const int NO_RTC_AVAILABLE = 100;

    /// <summary>
    /// NO_RTC_Time_Set
    /// </summary>
    public const int NO_RTC_Time_Set = 131;
    #endregion
    #endregion
    #endregion
    #endregion
    #endregion

    #region Provider-Communicatuon
    #region Beckhoff
    /// <summary>
    /// ------------------------------------
    /// Beckhoff
    /// ------------------------------------
    /// Indexgroup
    /// </summary>
    public const int Beckhoff_NoIndexGroup = 0;

		/// <summary>
		/// Basis IndexGroup for the process image
		/// 0x10002
		/// </summary>
		public const int Beckhoff_IndexGroupBasis = 65538;

		/// <summary>
		/// 0xF020 Eingänge
		/// </summary>
		public const int Beckhoff_IndexGroupInputs = 61472;

		/// <summary>
		/// 0xF030 Ausgänge
		/// </summary>
		public const int Beckhoff_IndexGroupOutputs = 61488;

		/// <summary>
		/// 0x4020 CX
		/// </summary>
		public const int Beckhoff_IndexGroupCXADS = 16416;

		/// <summary>
		/// size of each index group area
		/// </summary>
		public const int Beckhoff_IndexGroupAreaSize = 4096;

		/// <summary>
		/// integer output
		/// </summary>
		public const int Beckhoff_IndexGroupIntOutput = 1;

		/// <summary>
		/// status integer input
		/// </summary>
		public const int Beckhoff_IndexGroupIntInput = 2;

		/// <summary>
		/// binary output
		/// </summary>
		public const int Beckhoff_IndexGroupBoolOutput = 3;

		/// <summary>
		/// status binary input
		/// </summary>
		public const int Beckhoff_IndexGroupBoolInput = 4;

		/// <summary>
		/// Index offset start value
		/// </summary>
		public const int Beckhoff_IndexOffsetStart = 0;

		/// <summary>
		/// input index start value of CX Module
		/// </summary>
		public const int Beckhoff_InputIndexStartCX = 4;

		/// <summary>
		/// value should be set for input not connected.
		/// </summary>
		public const int Beckhoff_InputNotConnected = 8500;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL3021 = 1;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL3022 = 2;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL3051 = 1;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL3052 = 2;

		/// <summary>
		/// 4 Ports
		/// </summary>
		public const int Beckhoff_KL3054 = 4;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL3061 = 1;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL3062 = 2;

		/// <summary>
		/// 4 Ports
		/// </summary>
		public const int Beckhoff_KL3064 = 4;

		/// <summary>
		/// 4 Channel
		/// </summary>
		public const int Beckhoff_KL3454 = 4;

		/// <summary>
		/// 8 Channel
		/// </summary>
		public const int Beckhoff_KL3458 = 8;

		/// <summary>
		/// 4 Channel
		/// </summary>
		public const int Beckhoff_KL3464 = 4;

		/// <summary>
		/// 8 Channel
		/// </summary>
		public const int Beckhoff_KL3468 = 8;

		/// <summary>
		/// 1 Eingang
		/// </summary>
		public const int Beckhoff_KL4001 = 1;

		/// <summary>
		/// 2 Eingänge
		/// </summary>
		public const int Beckhoff_KL4002 = 2;

		/// <summary>
		/// 4 Eingänge
		/// </summary>
		public const int Beckhoff_KL4004 = 4;

		/// <summary>
		/// 4 Channel
		/// </summary>
		public const int Beckhoff_KL4404 = 4;

		/// <summary>
		/// 8 Channel
		/// </summary>
		public const int Beckhoff_KL4408 = 8;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KM4602 = 2;

		/// <summary>
		/// 8 Canal digital input
		/// </summary>
		public const int Beckhoff_KL1408 = 8;

		/// <summary>
		/// 16 Canal digital input
		/// </summary>
		public const int Beckhoff_KL1809 = 16;

		/// <summary>
		/// 8 Canal digital output
		/// </summary>
		public const int Beckhoff_KL2408 = 8;

		/// <summary>
		/// 16 Canal digital output
		/// </summary>
		public const int Beckhoff_KL2809 = 16;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL3201 = 1;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL3202 = 2;

		/// <summary>
		/// 4 Ports
		/// </summary>
		public const int Beckhoff_KL3204 = 4;

		/// <summary>
		/// 8 Ports
		/// </summary>
		public const int Beckhoff_KL3208 = 8;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL2602 = 2;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL2622 = 2;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL2652 = 2;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KL2722 = 2;

		/// <summary>
		/// 4 Ports
		/// </summary>
		public const int Beckhoff_KM2614 = 4;

		/// <summary>
		/// 2 Ports
		/// </summary>
		public const int Beckhoff_KM2652 = 2;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL2751 = 1;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL2761 = 1;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL2791 = 1;

		/// <summary>
		/// 1 Channel digital input
		/// </summary>
		public const int Beckhoff_KL1501 = 1;

		/// <summary>
		/// 2 Channel digital input
		/// </summary>
		public const int Beckhoff_KL1512 = 2;

		/// <summary>
		/// 1 Port
		/// </summary>
		public const int Beckhoff_KL3311 = 1;
    
    /// <summary>
    /// 2 Ports
    /// </summary>
    public const int Beckhoff_KL3312 = 2;
    
    /// <summary>
    /// 4 Ports
    /// </summary>
    public const int Beckhoff_KL3314 = 4;
		
    #endregion

    #region Modbus
    /// <summary>
    /// ------------------------------------
    /// Modbus
    /// ------------------------------------
    /// Input address start
    /// </summary>
    public const int Phoenix_Modbus_InputAddressStart = 0;

		/// <summary>
		/// Output address start
		/// </summary>
		public const int Phoenix_Modbus_OutputAddressStart = 512;

    //Numbers for PLCnext
    /// <summary>
    /// Input address start PLCnext
    /// </summary>
    public const ushort Phoenix_Modbus_PLCNEXT_InputAddressStart = 8000;

    /// <summary>
    /// Output address start PLCnext
    /// </summary>
    public const ushort Phoenix_Modbus_PLCNEXT_OutputAddressStart = 9000;

    /// <summary>
    /// 2 analog inputs -10...10 V
    /// </summary>
    public const int Phoenix_IBILAI2 = 2;

    /// <summary>
    /// Analog output for connecting a modul with 2 analog inputs
    /// </summary>
    public const int Phoenix_IBILAI4 = 4;

    /// <summary>
    /// Analog output for connecting a modul with 2 analog inputs
    /// </summary>
    public const int Phoenix_IBILAI8 = 8;

    /// <summary>
    /// 1 analog outputs -10...10 V
    /// </summary>
    public const int Phoenix_IBILAO1 = 1;

    /// <summary>
    /// 2 analog outputs - 10...10 V
    /// </summary>
    public const int Phoenix_IBILAO2 = 2;

		/// <summary>
		/// 2 digital inputs
		/// </summary>
		public const int Phoenix_IBIL24DI2 = 2;

		/// <summary>
		/// 2 digital inputs - 4Bit ???
		/// </summary>
		public const int Phoenix_IBIL24DI2_4bit = 2;

		/// <summary>
		/// 4 digital inputs
		/// </summary>
		public const int Phoenix_IBIL24DI4 = 4;

		/// <summary>
		/// 8 digital inputs
		/// </summary>
		public const int Phoenix_IBIL24DI8 = 8;

		/// <summary>
		/// 16 digital inputs
		/// </summary>
		public const int Phoenix_IBIL24DI16 = 16;

		/// <summary>
		/// 32 digital inputs
		/// </summary>
		public const int Phoenix_IBIL24DI32 = 32;

		/// <summary>
		/// AC input
		/// </summary>
		public const int Phoenix_IBIL120DI1 = 1;

		/// <summary>
		/// AC input
		/// </summary>
		public const int Phoenix_IBIL230DI1 = 1;

		/// <summary>
		/// 2 digital outputs
		/// </summary>
		public const int Phoenix_IBIL24DO2 = 2;

		/// <summary>
		/// 2 digital outputs - 4Bit ???
		/// </summary>
		public const int Phoenix_IBIL24DO2_4bit = 2;

		/// <summary>
		/// 4 digital outputs
		/// </summary>
		public const int Phoenix_IBIL24DO4 = 4;

		/// <summary>
		/// 8 digital outputs
		/// </summary>
		public const int Phoenix_IBIL24DO8 = 8;

		/// <summary>
		/// 16 digital outputs
		/// </summary>
		public const int Phoenix_IBIL24DO16 = 16;

		/// <summary>
		/// 32 digital outputs
		/// </summary>
		public const int Phoenix_IBIL24DO32 = 32;

		/// <summary>
		/// ??? IB IL DO1 AC   2878913 STS: AC output module (low voltage/ultrasonic shielded)
		/// AC output module (low voltage/ultrasonic shielded)
		/// </summary>
		public const int Phoenix_IBILDO1AC = 1;

		/// <summary>
		/// ??? IB IL DO4 AC   2878929 STS: AC output module (low voltage/ultrasonic shielded)
		/// AC output module (low voltage/ultrasonic shielded)
		/// </summary>
		public const int Phoenix_IBILDO4AC = 4;

		/// <summary>
		/// Thermoresistance measurement input module (Pt 1000/Pt 500/Ni 1000/KTY10 to 240 Ohm)
		/// </summary>
		public const int Phoenix_IBILTEMP2 = 2;

		/// <summary>
		/// Thermoresistance measurement input module (Pt 1000/Pt 500/Ni 1000/KTY10 to 240 Ohm)
		/// </summary>
		public const int Phoenix_IBILTEMP4 = 4;

		/// <summary>
		/// Thermoresistance measurement input module (Pt 1000/Pt 500/Ni 1000/KTY10 to 240 Ohm)
		/// </summary>
		public const int Phoenix_IBILTEMP8 = 8;

		/// <summary>
		/// 24...230V relais outputs
		/// </summary>
		public const int Phoenix_IBIL24_230DOR1 = 1;

		/// <summary>
		/// 24...230V relais outputs
		/// </summary>
		public const int Phoenix_IBIL24_230DOR4 = 4;

		/// <summary>
		/// 24...230V relais outputs
		/// </summary>
		public const int Phoenix_IBIL24_230DOR4_8bit = 4;

		/// <summary>
		/// 2 24..48V relais outputs
		/// </summary>
		public const int Phoenix_IBIL24_48DOR2 = 2;

		/// <summary>
		/// Impuls input 4 Bit BCD code
		/// </summary>
		public const int Phoenix_IBILS0 = 1;

		/// <summary>
		/// 4 input thermocouppler module. 3 digital inputs
		/// </summary>
		public const int Phoenix_IBILTHERMO4 = 4;

		/// <summary>
		/// 8 input thermocouppler module. 3 digital inputs
		/// </summary>
		public const int Phoenix_IBILTHERMO8 = 8;
    #endregion
    #region Modbus_OBLERIO

    /// <summary>
    /// ------------------------------------
    /// Modbus_OBLERIO
    /// ------------------------------------
    /// Input address start
    /// </summary>
    public const int Oblerio_Modbus_InputAddressStart = 0;
		/// <summary>
		/// Output address start
		/// </summary>
		public const int Oblerio_Modbus_OutputAddressStart = 512;

		/// <summary>
		/// DALI devices address.
		/// </summary>
		public const int OblerioDaliDeviceStart = 2;

		/// <summary>
		/// DALI Groups address.
		/// </summary>
		public const int OblerioDaliGroupStart = 66;

		/// <summary>
		/// DALI Scenes address.
		/// </summary>
		public const int OblerioDaliSceneStart = 82;

		/// <summary>
		/// Standard timeout to read rs485 input data.
		/// </summary>
		public const int DefaultOblerioRS485ReadTimeout = 100;

		/// <summary>
		/// Standard baudrate for oblerio MBus devices.
		/// </summary>
		public const int DefaultOblerioMBusBaudRate = 2400;

		/// <summary>
		/// Default standard register bit size of rs485 device.
		/// </summary>
		public const int DefaultOblerioRS485Size = 12;

		/// <summary>
		/// Default standard register bit size of rs485 device for phoenix.
		/// </summary>
		public const int DefaultPhoenixRS485Size = 10;
    #endregion
    #endregion

    #region Eap2020   
    /// <summary>
    /// 5700 BASE +Address+0
    /// </summary>
    public const ushort Eap2020Base = 5700;
		/// <summary>
		/// 5800 BASE
		/// </summary>
		public const ushort Eap2020HandBase = 5800;
    #endregion

    #region Simulation

    /// <summary>
    /// Tag ids path for offline nodes.
    /// </summary>
    public const string OfflineTagPath = "/boot/Assemble/OfflineTagIds/";

    /// <summary>
    /// Setting to request client request interval
    /// </summary>
    public static uint ClientRequestInterval = 1;

    /// <summary>
    /// Setting to send online visual date interval
    /// </summary>
    public static uint OnlineVisualInterval = 1;
    #endregion
    /// <summary>
    /// Converts a short module type number into the full seven-digit article number by adding a
    /// range-dependent base. Values of 30000 and above are returned unchanged, so the whole ushort
    /// range gives a result and nothing throws.
    /// </summary>
    public static int GetPhoenixNumber(ushort modultype)
		{
			// The ushort is widened to int so that adding the base values cannot wrap.
			int number = modultype;
			// Type numbers below 4000 get the 1180000 base. For example, 3000 becomes 1183000.
			if (number < 4000)
			{
				// After this step the number is at least 1180000, so none of the following range
				// checks can match. A value below 4000 therefore gets only this one base.
				number += +1180000;
			}
			// This starts a separate if chain, not an else branch of the check above. It takes
			// effect only for inputs from 4000 upward. For example, 5000 becomes 1105000.
			if (number < 8000)
			{
				// The bands below are tested in ascending order. Each else-if only sees values
				// that are at or above the previous limit, so reordering them changes the results.
				number += +1100000;
			}
			else if (number < 8400)
			{
				// This band covers 8000 to 8399. For example, 8200 becomes 1088200.
				number += +1080000;
			}
			else if (number < 10000)
			{
				// This band covers 8400 to 9999. For example, 9000 becomes 1399000.
				number += +1390000;

			}
			else if (number < 20000)
			{
				// This band covers 10000 to 19999. For example, 15000 becomes 2685000.
				number += +2670000;
			}
			else if (number < 30000)
			{
				// This band covers 20000 to 29999. For example, 25000 becomes 2705000.
				number += +2680000;
			}
			// The largest sum is 65535 plus 2680000, which fits easily in an int, so no overflow
			// is possible. An input of 0 yields 1180000.
			return number;
		}
  }
}
