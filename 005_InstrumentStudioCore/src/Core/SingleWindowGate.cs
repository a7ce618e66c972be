using System;

namespace InstrumentStudio.Core;

/// <summary>
/// At most one instrument window is open at any time (ADR 018, user priority 1). The core decides whether
/// opening is allowed; what the runner does about the answer, restoring a minimized window and bringing it
/// to the front, is toolkit-neutral.
/// </summary>
public sealed class SingleWindowGate
{
    private object? _current;

    /// <summary>True while a window is open: the next open is refused, and runners restore and raise that one.</summary>
    public bool IsOpen => _current is not null;

    /// <summary>The instrument whose window is open, or null when none is. Opaque here: no UI type enters the core.</summary>
    public object? Current => _current;

    /// <summary>Claims the gate for the window. True unless one is open already.</summary>
    public bool TryOpen(object window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (_current is not null)
        {
            return false;
        }
        _current = window;
        return true;
    }

    /// <summary>Releases the gate when this window closes (idempotent, and ignores stale callers).</summary>
    public void Closed(object window)
    {
        if (ReferenceEquals(_current, window))
        {
            _current = null;
        }
    }

    /// <summary>
    /// What runners do with a request to open an instrument while the gate is busy, in this order: restore
    /// the window when it was minimized, then bring it forward. Activation alone does not restore a
    /// minimized window.
    /// </summary>
    public readonly record struct Attention(bool Restore, bool Activate);

    /// <summary>The standard answer to "the window is already open".</summary>
    public static Attention ForExisting(bool minimized) => new(minimized, true);
}
