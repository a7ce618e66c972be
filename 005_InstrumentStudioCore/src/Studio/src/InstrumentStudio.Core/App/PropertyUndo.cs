using System.Linq;

namespace InstrumentStudio.Core.App;

/// <summary>Undo/redo stack for Instrument tab property edits. Each changed field records the value BEFORE and AFTER its commit; one checkbox click, toggle flick or swatch pick is one change, and a batch (Reset properties to defaults) undoes atomically. Undo applies the BEFORE values, redo the AFTER. Pure model; bounded at 100 batches. Pure app-logic policy (.NET-owned; the Avalonia host matrix binds it).</summary>
public sealed class PropertyUndoStack
{
    public readonly record struct Change(string Name, string Before, string After);

    private readonly System.Collections.Generic.List<Change[]> _undo = new();
    private readonly System.Collections.Generic.List<Change[]> _redo = new();
    public int Limit { get; init; } = 100;

    public bool CanUndo { get { return _undo.Count > 0; } }
    public bool CanRedo { get { return _redo.Count > 0; } }

    /// <summary>Records one or more changed fields as a single atomic batch (empty calls and all-equal batches add nothing). A fresh record clears the redo stack.</summary>
    public void Record(string name, string before, string after)
    {
        RecordBatch(new[] { new Change(name, before, after) });
    }

    public void RecordBatch(System.Collections.Generic.IEnumerable<Change> changes)
    {
        var toAdd = System.Linq.Enumerable.Where(changes, c => c.Before != c.After).ToArray();
        if (toAdd.Length == 0) { return; }
        _undo.Add(toAdd);
        if (_undo.Count > Limit) { _undo.RemoveAt(0); }
        _redo.Clear();
    }

    /// <summary>Applies the most recent batch in reverse: pops it onto the redo stack and returns its BEFORE set for the caller to commit. Null when nothing is recorded.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Name, string Value)>? Undo()
    {
        if (_undo.Count == 0) { return null; }
        var batch = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(batch);
        return System.Linq.Enumerable.Select(batch, x => (x.Name, x.Before)).ToArray();
    }

    /// <summary>Reapplies the most recently undone batch: pops it back onto the undo stack and returns its AFTER set. Null when nothing has been undone.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Name, string Value)>? Redo()
    {
        if (_redo.Count == 0) { return null; }
        var batch = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(batch);
        return System.Linq.Enumerable.Select(batch, x => (x.Name, x.After)).ToArray();
    }

    /// <summary>Forgets the whole history (project switch, reload from disk).</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>Whether Ctrl+Z/Y at this moment should drive property undo instead of the text field's own native undo: only on the Instrument tab, and only when focus is not in a plain text box (a focused property box with no pending keystrokes still changes property state, so property undo applies there too).</summary>
    public static bool Applies(string tab, bool textFocused, bool focusedIsPropField, bool propFieldHasPendingEdit)
    {
        return tab == "Instrument" && (!textFocused || (focusedIsPropField && !propFieldHasPendingEdit));
    }
}
