using System;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    public partial class BacnetServer
    {
        /// <summary>
        /// Tracks the changes a BACnet client makes to one object.
        /// </summary>
        private sealed partial class TraceSheetClass
        {
            private long GetStartTicks() { return _startTicks; }
            private void SetStartTicks(long ticks) { _startTicks = ticks; }
            private void SetLastChangeTicks(long ticks) { _lastChangeTicks = ticks; }
            private void SetLastPollTicks(long ticks) { _lastPollTicks = ticks; }
            private void SetLastReportTicks(long ticks) { _lastReportTicks = ticks; }

            /// <summary>
            /// Counts a change of the object's value written to the schema.
            /// </summary>
            public void SetSchema(ulong instance, string name)
            {
                _changeCount++;
                SetLastChangeTicks(DateTime.UtcNow.Ticks);
                LogMfc.Debug("Bacnet object " + instance + " (" + name + ") changed " + _changeCount + " times");
            }
        }
    }
}
