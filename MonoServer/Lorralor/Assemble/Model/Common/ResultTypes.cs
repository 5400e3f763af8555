namespace Lorralor.Assemble.Model.Common
{
    /// <summary>Severity of a result, from least to most severe (ResultInfo.Add relies on the order).</summary>
    public enum ResultTypes : byte
    {
        NONE,
        TRACE,
        INFO,
        WARNING,
        ERROR,
        ALARM
    }
}
