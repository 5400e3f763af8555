/*
 * Outcome codes of a scan: 0 means no error, and 1 to 3 name specific failures.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum ScanResult
    {
        NoError = 0,
        GeneralError = 1,
        InvalidPosition = 2,
        OtherModuleAtPosition = 3
    }
}
