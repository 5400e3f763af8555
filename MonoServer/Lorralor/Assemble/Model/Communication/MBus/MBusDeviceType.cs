namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// Medium byte of the long header (EN 13757-3).
    /// </summary>
    public enum MBusDeviceType : byte {
        Other = 0x00,
        Oil = 0x01,
        Electricity = 0x02,
        Gas = 0x03,
        Heat = 0x04,
        Steam = 0x05,
        WarmWater = 0x06,
        Water = 0x07,
        HeatCostAllocator = 0x08,
        CompressedAir = 0x09,
        CoolingOutlet = 0x0A,
        CoolingInlet = 0x0B,
        HeatInlet = 0x0C,
        HeatCooling = 0x0D,
        BusSystem = 0x0E,
        /// <summary>
        /// Also the DeviceType of a response read without a long header.
        /// </summary>
        Unknown = 0x0F,
        /// <summary>
        /// 0x10 to 0x14 have no member. Casting such a medium byte still keeps its number.
        /// </summary>
        HotWater = 0x15,
        ColdWater = 0x16,
        DualWater = 0x17,
        Pressure = 0x18,
        AdConverter = 0x19
    }
}
