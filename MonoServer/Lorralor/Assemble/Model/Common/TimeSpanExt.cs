/*
 * Adds an extension that gives a TimeSpan's length in seconds, as its 100-nanosecond ticks times
 * 1e-7.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
    public static class TimeSpanExt
    {
        #region Public Methods

        public static double GetTotalSeconds(this TimeSpan timespan)
        {
            return timespan.Ticks * 0.0000001;
        }

        #endregion Public Methods
    }
}
