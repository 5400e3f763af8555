namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// Priority of a BACnet write (1 highest .. 16 lowest); None writes without priority.
    /// </summary>
    public enum BacnetPriority : byte
    {
        None = 0,
        Manual_Life_Safety = 1,
        Automatic_Life_Safety = 2,
        Critical_Equipment_Control = 5,
        Minimum_On_Off = 6,
        Manual_Operator = 8,
        Lowest = 16,
    }
}
