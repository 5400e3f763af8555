/*
 * Four int codes, 224, 225, 226 and 240, each selecting a colour value to report.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum QueryColorDtrValues : int
    {
        ReportXCoordinate = 224,
        ReportYCoordinate = 225,
        ReportColorTc = 226,
        ReportColorType = 240
    }
}
