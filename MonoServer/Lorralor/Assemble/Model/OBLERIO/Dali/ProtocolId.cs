/*
 * Groups protocol identifiers in blocks, one block per control kind. Gear values sit below 16,
 * device values at 16 plus an offset, and the two vendor blocks at 32 and 64 plus the same
 * offsets. For example, Macro is 9, 25, 41 and 73.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum ProtocolId
    {
        CommandGear = 1,
		MacroGear = 9,
		RequestModuleDataBaseGear = 6,
		VirtualGroupCommandGear = 8,
		ControlCommandDevice  = 21,
		QueryCommandDevice = 20,
		ConfigurationCommandDevice = 19,
		MacroDevice = 25,
        RequestModuleDataBaseDevice = 22,
        StateBus = 7,
        StateDevice = 23,
		ControlCommandOsram = 37,
		QueryCommandOsram = 36,
		ConfigurationCommandOsram = 35,
		MacroOsram = 41,
        RequestModuleDataBaseOsram = 38,
        StateOsram = 39,
		ControlCommandTridonic = 69,
		QueryCommandTridonic = 68,
		ConfigurationCommandTridonic = 67,
		MacroTridonic = 73,
        RequestModuleDataBaseTridonic = 70,
        StateTridonic = 71
    }
}
