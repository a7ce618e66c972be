namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// A one-slot hand-off between the render thread and the encoder thread. Publishing replaces whatever was pending
/// and counts the frame it overwrote, so a frame the encoder could not keep up with surfaces as a drop rather than
/// as silent queueing.
/// </summary>
public sealed class LatestFrame<T> where T : class
{
    private readonly object _gate = new();

    private T? _pending;

    public int Dropped { get; private set; }

    public int Published { get; private set; }

    public bool Pending
    {
        get { lock (_gate) { return _pending != null; } }
    }

    /// <summary>
    /// Returns what the slot held before it, so a frame that counts as nothing still hands its buffer back: a
    /// repeat has no consumer waiting on it.
    /// </summary>
    public T? Publish(T frame, bool countReplacement = true)
    {
        lock (_gate)
        {
            T? overwritten = _pending;
            if (overwritten != null && countReplacement)
            {
                Dropped++;
            }
            _pending = frame;
            Published++;
            return overwritten;
        }
    }

    public bool TryTake(ref T? frame)
    {
        lock (_gate)
        {
            frame = _pending!;
            _pending = null;
            return frame != null;
        }
    }
}
