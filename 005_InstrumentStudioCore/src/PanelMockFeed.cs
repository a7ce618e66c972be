namespace InstrumentStudio.Core;

/// <summary>
/// Recorded values replayed back onto the bus as bare overrides.
///
/// Kept apart from the stream for one reason only: WriteOverride must not ride the UI thread,
/// while the stream tick does. Coalesced - the latest value per name wins, because that is what
/// the replay means - and at most one drain is ever scheduled.
/// </summary>
public sealed class PanelMockFeed : IDisposable
{
    private readonly object _gate = new();
    private Dictionary<string, object?>? _pending;
    private bool _clear;
    private bool _scheduled;
    private bool _disposed;

    /// <summary>Whether Dispose has run. Lets a consumer touch the feed without opening a window
    /// for a request the host has already stopped accepting.</summary>
    public bool IsDisposed { get { lock (_gate) return _disposed; } }

    /// <summary>Fold a batch in. Returns true exactly once per drain cycle: the caller schedules
    /// <see cref="Drain"/> on that, and on nothing else.</summary>
    public bool Offer(IEnumerable<KeyValuePair<string, object?>> batch)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            _pending ??= new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object?> kv in batch)
            {
                _pending[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
            }

            if (_scheduled)
            {
                return false;
            }

            _scheduled = true;
            return true;
        }
    }

    /// <summary>Mirror the stream going away: forget the held values and unwrite the ones already
    /// on the bus, which is what a panel would be reading as a default again.</summary>
    public bool OfferClear()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            // A value still pending when the stream stops would be written back after the
            // clear, and the panel would be reading a feed that had already gone.
            _pending = null;
            _clear = true;

            if (_scheduled)
            {
                return false;
            }

            _scheduled = true;
            return true;
        }
    }

    /// <summary>Apply everything folded in since the last drain. Returns how many were written.</summary>
    public int Drain(SimBus bus)
    {
        Dictionary<string, object?>? batch;
        bool clear;
        lock (_gate)
        {
            _scheduled = false;
            if (_disposed)
            {
                _pending = null;
                return 0;
            }

            batch = _pending;
            _pending = null;
            clear = _clear;
            _clear = false;
        }

        if (clear)
        {
            bus.ClearOverrides();
        }

        if (batch is null)
        {
            return 0;
        }

        int written = 0;
        foreach (KeyValuePair<string, object?> kv in batch)
        {
            try
            {
                bus.WriteOverride(kv.Key, kv.Value);
                written++;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("mock feed " + kv.Key + ": " + ex.Message);
            }
        }

        return written;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending = null;
        }
    }
}
