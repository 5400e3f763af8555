namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// What a port requests from its meter. CFMU resets the meter application and reads all its
    /// data frames; any other value is sent as the C field of a single short frame (REQ_UD2 is 0x5B).
    /// </summary>
    public enum CFields : byte {
        NONE = 0x00,
        CFMU = 0x01
    }
}
