/*
 * Lists four control kinds, from 0 to 3: gear, device and two vendor-specific variants.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum KindOfControl
    {
        ControlGear = 0,
        ControlDevice = 1,
        ControlOsram = 2,
        ControlTridonic = 3
    }
}
