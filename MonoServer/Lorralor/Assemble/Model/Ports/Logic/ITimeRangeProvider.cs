using System;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// A port that tells whether any of its switch times is on at a given time.
    /// </summary>
    public interface ITimeRangeProvider
    {
        bool TestAnySwitchOn(DateTime utc);
    }
}
