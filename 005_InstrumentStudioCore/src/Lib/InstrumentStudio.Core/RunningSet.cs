namespace InstrumentStudio.Core;

/// <summary>
/// Collection of running play sessions with one MRU-ordered "current".
/// Activating an item makes it current; items stay until removed.
/// </summary>
public sealed class RunningSet<T> where T : class
{
    readonly List<T> _items = new();
    readonly object   _gate = new();

    /// <summary>Fired on any membership or ordering change.</summary>
    public event Action Changed;

    /// <summary>Most recently activated session, or null if none are running.</summary>
    public T Current
    {
        get { lock (_gate) return _items.Count > 0 ? _items[^1] : null; }
    }

    public int Count { get { lock (_gate) return _items.Count; } }

    public IReadOnlyList<T> All { get { lock (_gate) return _items.ToArray(); } }

    /// <summary>Move the item to most recent, adding it if unknown.</summary>
    public void Activate(T item)
    {
        lock (_gate)
        {
            if (_items.Count > 0 && ReferenceEquals(_items[^1], item))
                return;
            _items.RemoveAll(i => ReferenceEquals(i, item));
            _items.Add(item);
        }
        Changed?.Invoke();
    }

    /// <summary>Remove the item. Returns true when it was present.</summary>
    public bool Remove(T item)
    {
        bool removed;
        lock (_gate) removed = _items.RemoveAll(i => ReferenceEquals(i, item)) > 0;
        if (removed) Changed?.Invoke();
        return removed;
    }

    public bool Contains(T item)
    {
        lock (_gate) return _items.Any(i => ReferenceEquals(i, item));
    }
}
