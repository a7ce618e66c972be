namespace InstrumentStudio.Core;

/// <summary>A two-slot hand-off between the picture the renderer draws into and the one
/// the panel shows.</summary>
public sealed class ShownPicture<T> where T : class
{
    /// <summary>What the panel is showing right now.</summary>
    public T Shown { get; private set; } = null!;

    /// <summary>What the renderer is allowed to write this frame. Null before the first
    /// <see cref="Install"/>.</summary>
    public T Painting { get; private set; } = null!;

    /// <summary>Install a freshly rendered picture: the current one becomes what the
    /// renderer may overwrite, and the one before that is handed back for its owner to
    /// dispose, unless it is still held by one of the slots.</summary>
    /// <param name="next">The picture the renderer just finished. Must not be null.</param>
    /// <returns>The superseded picture to dispose, or null when it is still in use.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="next"/> was null.</exception>
    public T Install(T next)
    {
        if (next is null) throw new ArgumentNullException(nameof(next));

        var superseded = Painting;
        Painting = Shown;
        Shown = next;

        return superseded is null || ReferenceEquals(superseded, next)
            || ReferenceEquals(superseded, Shown) || ReferenceEquals(superseded, Painting)
            ? null!
            : superseded;
    }

    /// <summary>Whether <paramref name="item"/> is one of the two slots.</summary>
    /// <param name="item">The instance to check, by reference.</param>
    /// <returns>True when either slot is that exact instance.</returns>
    public bool InUse(T item) => ReferenceEquals(item, Shown) || ReferenceEquals(item, Painting);
}
