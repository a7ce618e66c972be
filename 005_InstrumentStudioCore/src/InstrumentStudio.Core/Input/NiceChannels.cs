namespace InstrumentStudio.Core;

/// <summary>
/// Who the NICE dial answers: every window or streamed panel that shows a NICE target registers
/// with the channel it listens on, and the one activated last takes the dial's steps. Only that
/// owner's <see cref="Pumping"/> scope may pump <see cref="NiceBus"/>; with no owner registered,
/// any pump may.
/// </summary>
public static class NiceChannels
{
    private static readonly object Gate = new();
    private static readonly List<(object Owner, string Channel)> Registered = new();

    [ThreadStatic] private static object? _pumping;

    /// <summary>The registered owners, oldest first.</summary>
    public static IReadOnlyList<object> Owners
    {
        get { lock (Gate) return Registered.Select(r => r.Owner).ToList(); }
    }

    /// <summary>Registers the owner with its channel, or moves it to the front when already registered.</summary>
    public static void Activate(object owner, string channel)
    {
        lock (Gate)
        {
            Registered.RemoveAll(r => ReferenceEquals(r.Owner, owner));
            Registered.Add((owner, string.IsNullOrWhiteSpace(channel) ? "any" : channel.Trim()));
        }
    }

    /// <summary>Drops the owner; the owner activated before it takes the dial again.</summary>
    public static void Unregister(object owner)
    {
        lock (Gate) Registered.RemoveAll(r => ReferenceEquals(r.Owner, owner));
    }

    /// <summary>
    /// Marks the calling thread as pumping for the owner until disposed. While the owner is the one
    /// the dial answers, the bus listens on its channel.
    /// </summary>
    public static IDisposable Pumping(object owner)
    {
        var previous = _pumping;
        _pumping = owner;
        lock (Gate)
            if (Registered.Count > 0 && ReferenceEquals(Registered[^1].Owner, owner))
                NiceBus.PanelChannel = Registered[^1].Channel;
        return new Scope(previous);
    }

    /// <summary>True when the current pump may take the dial's steps.</summary>
    public static bool MayPump
    {
        get
        {
            lock (Gate)
                return Registered.Count == 0
                    || (_pumping != null && ReferenceEquals(Registered[^1].Owner, _pumping));
        }
    }

    private sealed class Scope(object? previous) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _pumping = previous;
        }
    }
}
