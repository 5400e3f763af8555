namespace Lorralor.Assemble.Model.Ports.Extensions.KNX
{
    /// <summary>
    /// KNX datapoint main types a KNX input can take; the value is the main type number.
    /// </summary>
    public enum DataPointTypes : byte
    {
        DPT1 = 1,
        DPT5 = 5,
        DPT6 = 6,
        DPT7 = 7,
        DPT8 = 8,
        DPT9 = 9,
        DPT12 = 12,
        DPT13 = 13,
        DPT14 = 14,
        DPT16 = 16,
    }
}
