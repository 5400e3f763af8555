namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Sensor of a temperature port (its ConfigType): element and wiring.
    /// </summary>
    public enum TemperaturePortType : byte
    {
        None = 0,
        Pt100_4 = 1,
        Pt1000_3 = 2,
        Pt1000_4 = 3,
        Ni1000_3 = 4,
    }
}
