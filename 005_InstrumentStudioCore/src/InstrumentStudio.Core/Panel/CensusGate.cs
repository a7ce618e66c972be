namespace InstrumentStudio.Core.Panel
{
    /// <summary>Whether the rate-limited census poll may run on this entry.
    ///
    /// Locked, whole-call: without the lock two callers could both enter a not-due
    /// window before either advanced the next due time, and both would run. The lock
    /// makes the decision and the stamp one step.</summary>
    public sealed class CensusGate
    {
        readonly object _gate = new();
        long _next;

        public bool TryEnter(long utcTicks, long intervalTicks)
        {
            lock (_gate)
            {
                if (utcTicks < _next) return false;
                _next = utcTicks + intervalTicks;
                return true;
            }
        }
    }
}
