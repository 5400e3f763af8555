/*
 * Holds one value with its arrival time, its release time and the gap since the previous arrival,
 * all in DateTime ticks.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
    [Serializable]
    public class TimedValue
    {
        #region Public Fields

        public long TicksIn;
        public long DeltaTicks;
        public long TicksOut;
        public DoubleN Value;

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Advances the caller's last-input ticks, so successive constructions chain their
        /// DeltaTicks.
        /// </summary>
        public TimedValue(DoubleN value, long delay, ref long lLastInputTicks)
        {
            TicksIn = DateTime.Now.Ticks;
            TicksOut = TicksIn + delay;
            DeltaTicks = TicksIn - lLastInputTicks;
            lLastInputTicks = TicksIn;
            Value = value;
        }

        #endregion Public Constructors
    }
}
