/*
 * Maps a sensor name to a unit string and tells whether its trace should be averaged. The name is
 * matched exactly against three pipe-delimited lists (kW, %, kWh), then against a pair of parallel
 * arrays for other units, and anything unmatched falls back to kWh without averaging. It also
 * exposes device-name prefixes made by joining a device name with the number prefix.
 */
namespace Lorralor.Assemble.Model.Ports.Logic;

public static class FlexASensor
{
    // generic
    static readonly string[] KnownDeviceNames = {
        DeviceNamePV,
        DeviceNameMeter,
        DeviceNameEStorage,
        "weatherStation",
        "electricPowerGrid",
        "electricSource",
        "chargingStation",
        };

    private const string DeviceNamePV = "pv";
    private const string DeviceNameMeter = "meter";
    public const string DeviceNumberPrefix = "-";
    /// <summary>
    /// Resolves to "pv-", and the meter prefix below to "meter-".
    /// </summary>
    public const string DevicePrefixPVProduction = DeviceNamePV + DeviceNumberPrefix;
    public const string DevicePrefixMeter = DeviceNameMeter + DeviceNumberPrefix;
    private const string DeviceNameEStorage = "electricStorage";

    // mapping of fixed units for predefined sensornames
    static readonly string[] UnitOtherList = { "cop", "operatingStatus" , "operatingHours", "tp", "wtp", "volume",
        "pressure", "electricEnergyPriceKWh", "electricEnergyPriceMWh" , "communication"};
    /// <summary>
    /// Parallel to UnitOtherList by index, so both arrays must keep the same order and length; "tp"
    /// maps to "°C" because both sit at index 3.
    /// </summary>
    static readonly string[] UnitOtherValues = { "cop", "int", "h" , "°C", "°C", "m³",
        "bar", "¢/kWh", "€/MWh", "0/1" };
    // kW : start and end with |
    const string UnitKwList = "|electricPowerPlus|electricPowerMinus|thermalPowerPlus|thermalPowerMinus|maxThermalPowerPlus|fuelPowerPlus|fuelPowerMinus|";
    const string UnitPercentList = "|gridOperatorSignal|electricEfficiency|thermalEfficiency|fuelEfficiency|soc|";
    // kWh :start and end with |
    const string UnitKwhList = "|electricEnergyPlus|electricEnergyMinus|electricEnergyState|thermalEnergyPlus|thermalEnergyMinus|thermalEnergyState|fuelEnergyPlus|fuelEnergyMinus|fuelEnergyState|";

    public const string CommunicationUnit = "communication";

    // determine unit and traceAvg
    public static string GetUnit2(string sensorName, out bool traceAvg)
    {
        // Wrapping the name in pipes allows only whole-entry matches: "soc" becomes "|soc|" and is
        // found, while "electricPower" never matches "|electricPowerPlus|". An empty or null name
        // gives "||", which no list contains, so it ends at the default.
        string pattern = "|" + sensorName + "|";
        string unit;
        if (UnitKwList.IndexOf(pattern) >= 0)
        {
            unit = "kW";
            traceAvg = true;
        }
        else if (UnitPercentList.IndexOf(pattern) >= 0)
        {
            unit = "%";
            traceAvg = true;
        }
        else if (UnitKwhList.IndexOf(pattern) >= 0)
        {
            unit = "kWh";
            traceAvg = false;
        }
        else 
        {
            // check for additional units
            for (int iIndex = 0; iIndex < UnitOtherList.Length; iIndex++)
            {
                if (UnitOtherList[iIndex] == sensorName)
                {
                    // operatingStatus still gets its unit "int" but is the one listed name whose
                    // trace is not averaged.
                    traceAvg = sensorName != "operatingStatus"; // all but operatingStatus
                    return UnitOtherValues[iIndex];
                }
            }
            // use defaults
            unit = "kWh";
            traceAvg = false;
        }
        return unit;
    }
}
