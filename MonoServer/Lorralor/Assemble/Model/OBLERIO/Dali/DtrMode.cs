/*
 * The values read as two bits: bit 0 set means DTR1 is used, and bit 1 set means DTR2 is used.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum DtrMode
    {
        WithoutDtr1Dtr2 = 0,
        WithoutDtr2 = 1,
        WithoutDtr1 = 2,
        WithAllDtr = 3
    }
}
