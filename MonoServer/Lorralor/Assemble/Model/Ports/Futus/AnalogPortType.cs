namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Signal of an analog port (its ConfigType).
    /// </summary>
    public enum AnalogPortType : byte
    {
        None = 0,
        Ai0_20mA_4Channels = 1,
        Out0_20mA = 2,
    }
}
