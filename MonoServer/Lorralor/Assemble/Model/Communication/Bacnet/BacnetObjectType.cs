namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// BACnet object types (their numbers in the object identifier).
    /// </summary>
    public enum BacnetObjectType : uint
    {
        Analog_Input = 0,
        Analog_Output = 1,
        Analog_Value = 2,
        Binary_Input = 3,
        Binary_Output = 4,
        Binary_Value = 5,
        Multi_State_Input = 13,
        Multi_State_Output = 14,
        Multi_State_Value = 19,
        Integer_Value = 45,
    }
}
