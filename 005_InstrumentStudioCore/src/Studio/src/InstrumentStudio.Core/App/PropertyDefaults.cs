using System.Linq;

namespace InstrumentStudio.Core.App;

/// <summary>Declared defaults in info.xml's InstrumentStudio extension section (spec/info-xml.md) and the pure helpers behind the Instrument tab's Properties card (reset-to-defaults, and the Wait-for-instrument-to-stop prompt). A reset is only ever a batch of ordinary property undo items, so the undo stack needs no special case.</summary>
public static class PropertyDefaults
{
    /// <summary>True when any stored key has a declared default it doesn't equal — drives the card's Reset-to-defaults enabled state, which drops anything off-default (even hand-edited resolutions off the array).</summary>
    public static bool DiffersFromDefaults(System.Collections.Generic.IReadOnlyDictionary<string, string> stored, System.Collections.Generic.IReadOnlyDictionary<string, string> defaults)
    {
        return System.Linq.Enumerable.Any(stored, kv => defaults.TryGetValue(kv.Key, out var d) && d != kv.Value);
    }

    /// <summary>Batch of ordinary undo items resetting every stored key that has a declared default, ordered by key: one click, undone atomically by one Ctrl+Z press. Null on the target resets the key.</summary>
    public static PropertyUndoStack.Change[] ResetChanges(System.Collections.Generic.IReadOnlyDictionary<string, string> stored, System.Collections.Generic.IReadOnlyDictionary<string, string> defaults)
    {
        return System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(stored, kv => defaults.ContainsKey(kv.Key)), kv => kv.Key, System.StringComparer.Ordinal), kv => new PropertyUndoStack.Change(kv.Key, kv.Value, null!)).ToArray();
    }
}
