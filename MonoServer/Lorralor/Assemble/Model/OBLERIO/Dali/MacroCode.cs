/*
 * Numbers the macro operations from 1 to 30. They cover addressing, blinking and dimming, memory
 * bank and register access, line save and restore, virtual groups and gear operating time. No
 * member has the value 0, so a default-initialized MacroCode matches none of them.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum MacroCode
    {
        AddressingByRandom = 1,
        AddressingByPhysicalSelection = 2,
        ReplaceShortAddress = 3,
        PerformSequence = 4,
        GetSerialNumber = 5,
        SynchonizeDatabase = 6,
        StartBlinking = 7,
        StopBlinking = 8,
        StartDimming = 9,
        StopDimming = 10,
        ClearVirtualGroup = 11,
        GetStatus = 12,
        ReadMemoryBank = 13,
        WriteMemoryBank = 14,
        SaveLine = 15,
        RestoreLine = 16,
        GetOperationTimeGear = 17,
        EraseOperationTimeGear = 18,
        AddToVirtualGroupGear = 19,
        RemoveFromVirtualGroupGear = 20,
        QueryVirtualGroupGear = 21,
        BroadcastConfig = 22,
        ReadRegister = 23,
        WriteRegister = 24,
        DeviceConfig = 25,
        SwitchDaliVoltage = 26,
        DoubleQuery = 27,
        GetGroupMember = 28,
        ExtGearConfig = 29,
        SetOperatingTime = 30
    }
}
