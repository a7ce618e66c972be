using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>The change-watcher's poll cadence, kept in one place so callers do not
    /// repeat the interval.</summary>
    public sealed class CaptureWatch
    {
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

        long _next;

        public bool Due(long utcTicks)
        {
            if (utcTicks < _next) return false;
            _next = utcTicks + Interval.Ticks; // the next entry is due Interval away
            return true;
        }
    }
}
