/*
 * Lists six addressing modes, from 0 to 5: short, group and broadcast, each in a Cmd form and a
 * Dapc form.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum AddressType
    {
        ShortAddressCmd = 0,
        GroupAddressCmd = 1,
        BcastAddressCmd = 2,
        ShortAddressDapc = 3,
        GroupAddressDapc = 4,
        BcastAddressDapc = 5
    }
}
