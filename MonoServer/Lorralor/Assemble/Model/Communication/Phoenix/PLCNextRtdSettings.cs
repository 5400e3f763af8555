namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    // Fields of an RTD channel's configuration word (ModuleConfiguration.SetTemperatureConfigValues):
    // wires bits 14-15, filter 12-13, R0 8-11, resolution 6-7, sensor type 0-5.

    internal enum PLCNextLeiter : byte
    {
        ZweiLeiter = 0,
        DreiLeiter = 1,
        VierLeiter = 2,
    }

    internal enum PLCNextFilter : byte
    {
        MS120 = 0,
        MS100 = 1,
        MS60 = 2,
        MS40 = 3,
    }

    internal enum PLCNextR0 : byte
    {
        R100 = 0,
        R10 = 1,
        R20 = 2,
        R30 = 3,
        R50 = 4,
        R120 = 5,
        R200 = 6,
        R240 = 7,
        R300 = 8,
        R400 = 9,
        R500 = 10,
        R1000 = 11,
    }

    internal enum PLCNextAuflösung : byte
    {
        GradC1 = 0,
        GradC2 = 1,
    }

    /// <summary>
    /// Inaktiv (15) is the channel word "000F" of an unconfigured channel.
    /// </summary>
    internal enum PLCNextSensortyp : byte
    {
        PtDIN = 0,
        NiDIN = 2,
        Kty81_110 = 5,
        Linear0_5 = 10,
        Inaktiv = 15,
    }
}
