using System;
using System.Collections.Generic;
using System.Globalization;

namespace InstrumentStudio.Core;

/// <summary>
/// The in-process simulator bus: holds dataref values, delivers writes to subscribers and services reads.
/// </summary>
/// <remarks>
/// It replaces the previous TCP loopback between Studio and its simulator. It is that loopback exposed: the
/// bus <i>is</i> the simulator, and <see cref="Write"/> is the simulator's write handler. Two refinements:
/// a subscriber owns its dataref (so its writes do not come back to it), and a write of the wrong shape
/// (a single value sent where an array is expected) does not replace the value. Neither was enforced by the
/// socket; both are in Studio's XPLM decoder.
/// </remarks>
public class SimBus
{
    /// <summary>While true, <see cref="Write"/> is the simulator's, so its owner may still update it.</summary>
    protected bool OwnerWriting;

    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);
    private readonly List<(string Ref, string Type, Action<object?> Cb)> _subs = new();
    protected readonly HashSet<string> Owned = new(StringComparer.Ordinal);
    private readonly HashSet<string> _overridden = new(StringComparer.Ordinal);
    private bool _overrideWriting;

    /// <summary>True when the dataref has a value (not merely a subscription).</summary>
    public bool TryGet(string dataref, out object? value)
        => _values.TryGetValue(dataref, out value) && value is not null;

    /// <summary>The current value as a <see cref="double"/> (0 when unknown or non-numeric).</summary>
    public double Read(string dataref)
        => _values.TryGetValue(dataref, out var v) && v is IConvertible c
            ? ToDoubleOrZero(c) : 0d;

    private static double ToDoubleOrZero(IConvertible c)
    {
        try { return Convert.ToDouble(c, CultureInfo.InvariantCulture); }
        catch (FormatException) { return 0d; }
        catch (InvalidCastException) { return 0d; }
    }

    /// <summary>A write from Studio overriding the simulated value (the simulator's own writes still apply).</summary>
    public void WriteOverride(string dataref, object? value)
    {
        _overridden.Add(dataref);
        _overrideWriting = true;
        try { Write(dataref, value); } finally { _overrideWriting = false; }
    }

    /// <summary>Ends every Studio override: the simulator drives the datarefs again.</summary>
    public void ClearOverrides() => _overridden.Clear();

    /// <summary>True while Studio's write overrides the simulator for the dataref.</summary>
    public bool IsOverridden(string dataref) => _overridden.Contains(dataref);

    /// <summary>The simulator's write handler: stores and delivers the value (see the class summary).</summary>
    public void Write(string dataref, object? value)
    {
        var overriding = _overrideWriting;
        _overrideWriting = false;
        if (!overriding && _overridden.Contains(dataref)) { return; }
        if (!overriding && !OwnerWriting && Owned.Contains(dataref)) { return; }
        _values.TryGetValue(dataref, out var old);
        if (old is Array && value is not Array && value is not null) { return; }
        _values[dataref] = value;
        if (!Equals(old, value)) { Fire(dataref, value); }
    }

    /// <summary>A measured (or otherwise simulated) input: recorded and delivered like a write, unless Studio overrides the dataref.</summary>
    public void Inject(string dataref, object? value)
    {
        if (_overridden.Contains(dataref)) { return; }
        _values.TryGetValue(dataref, out var old);
        if (old is Array && value is not Array && value is not null) { return; }
        _values[dataref] = value;
        if (!Equals(old, value)) { Fire(dataref, value); }
    }

    /// <summary>
    /// Subscribes to a dataref (a simulated output); the current value is delivered at once when there is one.
    /// <paramref name="type"/> is the dataref type handed to the subscriber ("unknown" while under research,
    /// as it was in Studio's first decoder build).
    /// </summary>
    public void Subscribe(string dataref, string type, Action<object?> callback)
    {
        _subs.Add((dataref, type, callback));
        if (_values.TryGetValue(dataref, out var v)) { callback(v); }
    }

    /// <summary>Removes every subscription that uses the callback.</summary>
    public void Unsubscribe(Action<object?> callback) => _subs.RemoveAll(s => s.Cb == callback);

    /// <summary>How many callbacks are subscribed (the per-instrument census test reads this).</summary>
    public int SubscriberCount => _subs.Count;

    private void Fire(string dataref, object? value)
    {
        // A snapshot, so a callback may unsubscribe or write without disturbing the delivery.
        foreach (var (r, _, cb) in _subs.ToArray())
        {
            if (r == dataref) { cb(value); }
        }
    }
}
