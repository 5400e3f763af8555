/*
 * Byte-sized codes for ISO 8601 time resolutions; values rise with interval length.
 */
namespace Lorralor.Assemble.Model.Common
{
    public enum EntsoeTimeResolutions : byte
    {
        PT60M = 3,
        PT30M = 2,
        PT15M = 1,
        P1D = 4,
        P1M = 5,
    }
}
