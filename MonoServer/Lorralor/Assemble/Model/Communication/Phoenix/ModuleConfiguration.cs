/*
 * Turns a module's stored settings into the configuration string a Phoenix module expects, and
 * validates the comma-separated RS-485 text form. GetConfigParameter switches on the module type.
 * The universal serial module gets eleven fixed-width hex fields, including lookup indices and a
 * packed 24-bit word. RS-485 gets plain text such as "9600,8,E,1", and M-Bus gets a four-digit hex
 * baud rate. Analog and RTD modules get one four-digit hex word per channel; for RTD modules,
 * SetTemperatureConfigValues edits the default array in place before the fields are concatenated.
 * A module type with no case yields an empty string.
 */
using System;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    using Lorralor.Assemble.Model.PHOENIX;
    using Lorralor.Assemble.Model.Ports;

    /*
     0030 72 0D 0A 24 000000 00 00 00 00 00000000
     * 30={0,3,2,1,0}
     * 24=36 ASCII 
     * Bits 31…18: IBS CMD DB - Communication Settings, quick start
Bits 17…0: Baud rate
Bits 23…16: Bits 7…5: Reserved,
Bit 4…3: Parity,
Bit 2: Number of stop bits,
Bits 1…0 Number data bits - 5 
*/

    internal static class ModuleConfiguration
    {
        /// <summary>
        /// Baud rates the universal module accepts. A rate's position in this table is sent as the
        /// high hex digit of field 1; for example, 9600 is at index 7.
        /// </summary>
        private static int[] _baudRatesUni = new int[] { 110, 300, 600, 1200, 1800, 2400, 4800, 9600, 15625, 19200,
            38400, 57600, 115200, 230400, 250000 };
        /// <summary>
        /// Frame formats for the universal module, written as data bits, parity letter and stop
        /// bits. The position is sent as the low digit of field 1; for example, "8E1" is index 2.
        /// Matching is exact, case-sensitive string equality.
        /// </summary>
        private static string[] _datenbreiteUni = new string[] { "7E1", "7O1", "8E1", "8O1" , "8N1" , "7N1" , "7E2" ,"7O2" ,"8E2" , "8O2" ,
            "8N2" , "7N2" , "801" , "811" , "6N1" 
        };
        /// <summary>
        /// Rates GetParameterRS485 accepts; any other rate makes it return false.
        /// </summary>
        private static int[] _baudRatesRS485 = new int[] { 1200, 2400, 4800, 9600, 15625, 19200, 38400, 57600, 115200, 230400 };
        /// <summary>
        /// Rates allowed for M-Bus; GetConfigParameter replaces any other value with 2400.
        /// </summary>
        private static int[] _baudRatesMBUS = new int[] { 300, 600, 1200, 2400, 4800, 9600, 19200, 38400 };

        /// <summary>
        /// Parses "baud,dataBits,parity,stopBits" and returns true only if all four fields are
        /// valid: a listed RS-485 rate, 7 or 8 data bits, a parity letter N, O or E in either case
        /// (mapped to 0, 1 or 2), and 1 or 2 stop bits. For example, "19200,8,n,1" gives 19200, 8,
        /// 0, 1. The defaults survive only when the field count is wrong. After a later failure,
        /// outputs already parsed keep their values, and a failed TryParse leaves 0.
        /// </summary>
        public static bool GetParameterRS485(string parameter, out int baudRate, out int dataBits, out int parity, out int stopBits)
        {
            // baudRate, dataBits, parity, stopBit, 
            // 9600,8,E,1
            baudRate = 9600;
            dataBits = 8;
            stopBits = 1;
            parity = 2; // Even, "NOE"
            var para = parameter.Split(',');
            if (para.Length != 4)
                return false;
            if (!int.TryParse(para[0], out baudRate))
                return false; 
            if (!_baudRatesRS485.Contains(baudRate))
                return false;
            if (!int.TryParse(para[1], out dataBits))
                return false;
            if (dataBits < 7 || dataBits > 8) 
                return false;
            // Only the first character of the parity field counts, so "Even" is read as E and
            // gives 2.
            parity = "NOE".IndexOf(para[2].ToUpper()[0]);
            if (parity < 0)
                return false;
            if (!int.TryParse(para[3], out stopBits))
                return false;
            if (stopBits < 1 || stopBits > 2)
                return false;
            return true;
        }


        /// <summary>
        /// Returns the configuration text for the module. Every path except M-Bus falls through to
        /// the final loop, which joins the retVal entries with no separator.
        /// </summary>
        public static string GetConfigParameter(AnyModulMfc modul, bool Trace)
        {
            // .0030 72 0D 0A E4 000000 BB 80 00 00 FFFFFFFF
            // Variable Length, must be set before send to device
            // bits 31..18 32=5N1, 26=8N1
            // bits 0..17: baudRate  78=9600

            if (Trace)
            {
                LogMfc.Debug($"ModuleConfiguration.GetHexString {(ModulTypes) modul.ModulType} with {modul.Settings.Count} Settings: ");
                foreach (var setting in modul.Settings)
                {
                    LogMfc.Debug($"..setting {setting.Key} = {setting.Value}");
                }
            }
            var sb = new StringBuilder();
            // Starts empty so that a module type with no case yields an empty string.
            string[] retVal = new string[] { };
            switch ((ModulTypes)modul.ModulType)
            {
                case ModulTypes.PhoenixAXLFRSUNI:
                    // Template of eleven fields. Only fields 0, 1, 5, 6 and 7 are overwritten
                    // below; the rest are sent as written.
                    retVal = new string[] { "30", "72", "0D", "0A", "24", "000000", "00", "00", "00", "00", "00000000" };
                    retVal[0] = "10"; //configurable modul
                    int baudRate;
                    bool BaudRate = false;
                    // These defaults match the 9600 baud used when no rate is stored. A stored
                    // rate must be a decimal number, because Int32.Parse throws otherwise.
                    int indizeBaudRate = 7; // 9600
                    baudRate = 9600;
                    if (modul.Settings.ContainsKey(CustomSettingsType.PhysicalQuantities2))
                    {
                        baudRate = Int32.Parse((string)modul.Settings[CustomSettingsType.PhysicalQuantities2]);
                        indizeBaudRate = 0;
                    
                        while (indizeBaudRate < _baudRatesUni.Length)
                        {
                            if (baudRate == _baudRatesUni[indizeBaudRate])
                            {
                                BaudRate = true;
                                break;
                            }
                            indizeBaudRate++;
                        }
                        if (BaudRate == false)
                        {
                            // An unlisted rate gives index 15, sent as hex digit F, while the
                            // actual rate still goes into the packed word below.
                            indizeBaudRate = 15;
                        }
                    }
                    string Byte = (modul.Settings.ContainsKey(CustomSettingsType.None4)) ? (string)modul.Settings[CustomSettingsType.None4] : "8";
                    string Parity = (modul.Settings.ContainsKey(CustomSettingsType.None3)) ? (string)modul.Settings[CustomSettingsType.None3] : "E";
                    string stopBits = (modul.Settings.ContainsKey(CustomSettingsType.None5)) ? (string)modul.Settings[CustomSettingsType.None5] : "1";
                    // The three settings are concatenated without separators, so 8, E and 1 give
                    // "8E1".
                    var Datenbreite = Byte + Parity + stopBits;

                    if (Trace)
                    {
                        LogMfc.Debug($"PLCnextSystem RSUNI {baudRate},{Byte}-{Parity}-{stopBits}");
                    }
                    BaudRate = false;
                    int indizeBWord = 0;
                    // The bound comes from the rate table, which has the same 15 entries as the
                    // format table, so the search covers every format.
                    while (indizeBWord < _baudRatesUni.Length)
                    {
                        if (Datenbreite == _datenbreiteUni[indizeBWord])
                        {
                            BaudRate = true;
                            break;
                        }
                        indizeBWord++;
                    }
                    if (BaudRate == false)
                    {
                        indizeBWord = 15;
                    }
                    // Field 1 is two hex digits: the rate index followed by the format index. The
                    // defaults give "72", and an unknown rate or format contributes an F.
                    retVal[1] = indizeBaudRate.ToString("X1") + indizeBWord.ToString("X1");
                    // 262143 is 2^18 - 1, the largest value the 18-bit rate field of the packed
                    // word can hold.
                    if (baudRate > 262143) // max value 
                    {
                        baudRate = 262143;
                    }
                    // The packed word is built from the top down: parity code in bits 21-23, a
                    // one-stop-bit flag in bit 20, data bits minus 5 in bits 18-19, and the rate
                    // in bits 0-17.
                    int configValue = 0;
                    if (Parity != "N")
                    {
                        // O, E, "1" and "0" map to indices 0-3 and to the code (index << 1) + 1,
                        // that is 1, 3, 5 and 7. Any text not in that list, including lowercase
                        // letters, leaves the code at 0.
                        int parityIndex = "OE10".IndexOf(Parity);
                        if (parityIndex >= 0)
                        {
                            configValue = (parityIndex << 1) + 1;
                        }
                    }
                    configValue <<= 1;
                    // Only the stop-bit text "1" sets the flag; "2" or anything else leaves it
                    // clear.
                    if (stopBits == "1")
                    {
                        configValue++;
                    }
                    configValue <<= 2;
                    // Data bits must be numeric; 8 contributes 3. Worked for 9600 8E1: parity code
                    // 3, shifted with the flag added gives 7, shifted again gives 28, plus 3 gives
                    // 31, shifted by 18 gives 0x7C0000, and adding 9600 gives 0x7C2580.
                    configValue = configValue + int.Parse(Byte) - 5;
                    configValue <<= 18;
                    configValue = configValue + baudRate;
                    // The value is written most significant byte first into fields 5, 6 and 7, so
                    // the example gives "00007C", "25", "80"; field 5 keeps its six digits. With at
                    // most 8 data bits, these three bytes hold all 24 bits.
                    retVal[7] = (configValue & 0xFF).ToString("X2");
                    configValue >>= 8;
                    retVal[6] = (configValue & 0xFF).ToString("X2");
                    configValue >>= 8;
                    retVal[5] = (configValue & 0xFF).ToString("X6");

                    break;

                // Sends readable text rather than hex fields, in the order GetParameterRS485
                // parses. The values are joined as stored, with no validation here.
                case ModulTypes.PhoenixAXLSERS485:
                    string bPS1 = (modul.Settings.ContainsKey(CustomSettingsType.PhysicalQuantities2)) ? (string)modul.Settings[CustomSettingsType.PhysicalQuantities2] : "9600";
                    string bW1 = (modul.Settings.ContainsKey(CustomSettingsType.None4)) ? (string)modul.Settings[CustomSettingsType.None4] : "8";
                    string p1 = (modul.Settings.ContainsKey(CustomSettingsType.None3)) ? (string)modul.Settings[CustomSettingsType.None3] : "E";
                    string stB1 = (modul.Settings.ContainsKey(CustomSettingsType.None5)) ? (string)modul.Settings[CustomSettingsType.None5] : "1";
                    var DB1 = bPS1 + "," + bW1 + "," + p1 + "," + stB1;
                    retVal = new string[] { DB1 };
                    if (Trace)
                    {
                        LogMfc.Debug($"PLCnextSystem RS485 {DB1}");
                    }
                    break;

                case ModulTypes.PhoenixAXLFMAMBUS:
                    // A missing, non-numeric or unlisted rate falls back to 2400.
                    string dataBits1 = (modul.Settings.ContainsKey(CustomSettingsType.PhysicalQuantities2)) ? (string)modul.Settings[CustomSettingsType.PhysicalQuantities2] : "2400"; 
                    if (!int.TryParse(dataBits1, out baudRate))
                    {
                        baudRate = 2400;
                    }

                    if (!_baudRatesMBUS.Contains(baudRate))
                    {
                        baudRate = 2400;
                    }

                    if (Trace)
                    {
                        LogMfc.Debug($"PLCnextSystem M-BUS {baudRate}");
                    }
                    // Returns directly as four hex digits, so 9600 gives "2580", and the joining
                    // loop is skipped.
                    return baudRate.ToString("X4");

                // Four channel words, zero by default. Ports of ConfigType 3 or 8 set the word at
                // their MAddress minus one to 0006, so a single such port at MAddress 2 yields
                // "0000000600000000". Ports addressed beyond the fourth word are ignored.
                case ModulTypes.PhoenixAXLFAI2AO2:
                    retVal = new string[] { "0000","0000","0000","0000"};
                    for (int i = 0; i < modul.PortListMfc.Values.Length; i++)
                    {
                        var port = (BasicPortBaseMfc)modul.PortListMfc.Values[i];
                        if (port.ConfigType == 3 || port.ConfigType == 8) // 3 = 0..10 Volt, 8 = 0..20 Milliamper
                        {
                            var idx = port.MAddress - 1;
                            if (idx < retVal.Length)
                            {
                                retVal[idx] = "0006"; 
                            }
                        }
                    }
                    break;
                // Same scheme over eight words, but only ConfigType 3 sets 0006.
                case ModulTypes.PhoenixAXLFAI8:

                    retVal = new[] { "0000", "0000", "0000", "0000", "0000", "0000", "0000", "0000" };
                    for (int i = 0; i < modul.PortListMfc.Values.Length; i++)
                    {
                        var port = (BasicPortBaseMfc)modul.PortListMfc.Values[i];
                        if (port.ConfigType == 3) // 3 = 0..10 Volt
                        {
                            var idx = port.MAddress - 1;
                            if (idx < retVal.Length)
                            {
                                retVal[idx] = "0006";
                            }
                        }
                    }
                    break;

                // Four channel words defaulting to 000F, plus two trailing words.
                // SetTemperatureConfigValues never touches those two, because it limits channels
                // to the array length minus two.
                case ModulTypes.PhoenixAXLFRTD41H:
                    retVal = new[] { "000F", "000F", "000F", "000F", "0000", "0000" };
                    SetTemperatureConfigValues(modul, ref retVal);
                    break;
                // Eight channel words and the same two trailing words.
                case ModulTypes.PhoenixAXLFRTD81F:
                    retVal = new[] { "000F", "000F", "000F", "000F", "000F", "000F", "000F", "000F", "0000", "0000" };
                    SetTemperatureConfigValues(modul, ref retVal);
                    break;
            }

            for (var i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i]);
            }

            return sb.ToString();

        }

        /// <summary>
        /// Fills one word per temperature port in config, in place. Wiring and filter apply to the
        /// whole module and come from the settings, defaulting to ZweiLeiter and MS120; unknown
        /// text is logged and replaced by the default. Each port with a channel index below maxpins
        /// and a recognised ConfigType gets its sensor type, R0 and resolution packed together with
        /// those module-wide values. Any other port keeps its default word and is logged as an
        /// error.
        /// </summary>
        private static void SetTemperatureConfigValues(AnyModulMfc modul, ref string[] config)
        {
            var filter = PLCNextFilter.MS120;
            var leiter = PLCNextLeiter.ZweiLeiter;
            // The last two entries are not channel words, so only indices below Length - 2 are
            // written.
            int maxpins = config.Length - 2;

            if (modul.Settings.ContainsKey(CustomSettingsType.PhysicalQuantities3))
            {
                var leiterStr = (string)modul.Settings[CustomSettingsType.PhysicalQuantities3];
                switch (leiterStr)
                {
                    case "2":
                        leiter = PLCNextLeiter.ZweiLeiter; break;
                    case "3":
                        leiter = PLCNextLeiter.DreiLeiter; break;
                    case "4":
                        leiter = PLCNextLeiter.VierLeiter; break;
                    default:
                        LogMfc.Debug($"STCV Address={modul.Address} unknown RTDWire={leiterStr} => using ZweiLeiter");
                        break;
                }
            }

            if (modul.Settings.ContainsKey(CustomSettingsType.PhysicalQuantities4))
            {
                var filterStr = (string)modul.Settings[CustomSettingsType.PhysicalQuantities4];
                switch (filterStr)
                {
                    case "40":
                        filter = PLCNextFilter.MS40; break;
                    case "60":
                        filter = PLCNextFilter.MS60; break;
                    case "100":
                        filter = PLCNextFilter.MS100; break;
                    case "120":
                        filter = PLCNextFilter.MS120; break;
                    default:
                        LogMfc.Debug($"STCV Address={modul.Address} unknown RTDFilter={filterStr} => using MS120");
                        break;
                }
            }

            LogMfc.Debug($"STCV Address={modul.Address} Ports={modul.PortListMfc.Values.Length}");

            for (int i = 0; i < modul.PortListMfc.Values.Length; i++)
            {
                var port = (BasicPortBaseMfc)modul.PortListMfc.Values[i];
                // These are reset for each port so that values from the previous port never carry
                // over. Only type 6 changes the resolution from GradC1.
                PLCNextSensortyp sensortyp = PLCNextSensortyp.Inaktiv;
                PLCNextAuflösung aufloesung = PLCNextAuflösung.GradC1;
                PLCNextR0 r0 = PLCNextR0.R100;
                // Channels are numbered from 1 in MAddress, so MAddress 1 writes config[0].
                var cid = port.MAddress - 1;
                var correctValue = false;
                LogMfc.Debug($"STCV Address={modul.Address} cid={cid} maxPins={maxpins} ConfigType={port.ConfigType}");
                if (cid < maxpins)
                {
                    switch (port.ConfigType)
                    {
                        case 1: // STCTMCFGT00_K100 =    1, // Temp ECSensor Kty81 100Ohm
                            sensortyp = PLCNextSensortyp.Kty81_110;
                            r0 = PLCNextR0.R10;
                            correctValue = true;
                            break;
                        case 50: // STCTMCFGT00_K10 =   50,  // TempN DIN46760 10Ohm
                            sensortyp = PLCNextSensortyp.NiDIN;
                            r0 = PLCNextR0.R100;
                            correctValue = true;
                            break;
                        case 52: // STCTMCFGT00_K200 =	 52, // TempN DIN46760 200Ohm
                            sensortyp = PLCNextSensortyp.NiDIN;
                            r0 = PLCNextR0.R200;
                            correctValue = true;
                            break;
                        case 54: // STCTMCFGT00_K500 =	 54, // TempN DIN46760 500Ohm
                            sensortyp = PLCNextSensortyp.NiDIN;
                            r0 = PLCNextR0.R500;
                            correctValue = true;
                            break;
                        case 53: // STCTMCFGT00_K300 =	 53, // TempN DIN46760 300Ohm
                        case 55: // STCTMCFGT00_K1000 =	 55, // TempN DIN46760 1000Ohm
                            sensortyp = PLCNextSensortyp.NiDIN;
                            r0 = PLCNextR0.R1000;
                            correctValue = true;
                            break;
                        case 51: // STCTMCFGT00_K120 =	 51, // TempN DIN46760 120Ohm
                            sensortyp = PLCNextSensortyp.NiDIN;
                            r0 = PLCNextR0.R120;
                            correctValue = true;
                            break;
                        case 56: // STCTMCFGT00_P100 =	 56, // TempPt DIN46760 100Ohm
                            sensortyp = PLCNextSensortyp.PtDIN;
                            r0 = PLCNextR0.R100;
                            correctValue = true;
                            break;
                        case 2: // STCTMCFGT00_P1000 =	  2, // Temp ECSensor PT1000
                        case 59: // STCTMCFGT00_P1000DIN = 59,  // TempPt DIN46760 1000Ohm
                            sensortyp = PLCNextSensortyp.PtDIN;
                            r0 = PLCNextR0.R1000;
                            correctValue = true;
                            break;
                        case 57: // STCTMCFGT00_P200 =	 57, // TempPt DIN46760 200Ohm
                            sensortyp = PLCNextSensortyp.PtDIN;
                            r0 = PLCNextR0.R200;
                            correctValue = true;
                            break;
                        case 58: // STCTMCFGT00_P500 =	 58, // TempPt DIN46760 500Ohm
                            sensortyp = PLCNextSensortyp.PtDIN;
                            r0 = PLCNextR0.R500;
                            correctValue = true;
                            break;
                        case 6: // STCTMCFGT00_NTC10C = 6 // NTC TC par.0° 
                            sensortyp = PLCNextSensortyp.Linear0_5;
                            aufloesung = PLCNextAuflösung.GradC2;
                            r0 = PLCNextR0.R100;
                            correctValue = true;
                            break;
                        default:
                            break;
                    }
                }

                if (correctValue)
                {
                    // Packs the fields into one 16-bit word (wiring from bit 14, filter from bit
                    // 12, R0 from bit 8, resolution from bit 6, sensor type in the low bits) and
                    // writes it as four hex digits.
                    var cvalue = ((byte)leiter << 14) + ((byte)filter << 12) + ((byte)r0 << 8) + ((byte)aufloesung << 6) + ((byte)sensortyp);
                    config[cid] = cvalue.ToString("X4");
                    LogMfc.Debug($"STCV {port.Name} = {config[cid]}");
                }
                else
                {
                    LogMfc.Debug($"STCV {port.Name} ERROR cid={cid} configType={port.ConfigType}");
                }
            }
        }
    }
}
