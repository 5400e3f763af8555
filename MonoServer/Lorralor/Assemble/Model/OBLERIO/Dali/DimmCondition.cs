/*
 * Lists four dimming condition options, from 0 to 3, that govern how dimming starts.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum DimmCondition
    {
        DimmOnlyWhenOn = 0,
        StartWithLastLevel = 1,
        StartWithMinLevel = 2,
        StartWithDiscreteLevel = 3
    }
}
