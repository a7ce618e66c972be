namespace InstrumentStudio.Core.Panel;

/// <summary>One pairing attempt at a time. Each attempt that opens gets a number; only the current one
/// may close the gate, so a late close from an older attempt leaves a newer one open.</summary>
public sealed class TrayPairGate
{
    private readonly object _lock = new();
    private long _attempt;
    private bool _open;

    public bool TryOpen(out long attempt)
    {
        lock (_lock)
        {
            attempt = 0;
            if (_open) return false;
            _open = true;
            attempt = ++_attempt;
            return true;
        }
    }

    public bool IsCurrent(long attempt)
    {
        lock (_lock) return _open && attempt == _attempt;
    }

    public void Close(long attempt)
    {
        lock (_lock) if (attempt == _attempt) _open = false;
    }
}
