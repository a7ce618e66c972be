namespace InstrumentStudio.Core.App;

/// <summary>Keyboard shortcuts per tab (reference sheets F1, Help > Keyboard shortcuts, and the command palette; kept in sync with the Avalonia host's KeyDown handler). Built in tab order; pure.</summary>
public static class ShortcutList
{
    /// <summary>Tab names in tab order; index i is Ctrl+i+1.</summary>
    public static readonly string[] Tabs = new[] { "Panels", "Instrument", "Mock Flight", "Hardware", "Flight Plan Bridge", "Publish" };

    /// <summary>Shortcuts for a tab, followed by the tab-switch shortcuts and F1 (a name without tab-specific shortcuts gets only those).</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Chord, string Action)> For(string tab)
    {
        var list = new System.Collections.Generic.List<(string Chord, string Action)>();
        if (tab == "Instrument")
        {
            list.Add(("F5", "Run the instrument logic (Run button)"));
            list.Add(("Shift+F5", "Stop (Stop button)"));
            list.Add(("Ctrl+Shift+F5", "Restart from the first line of logic.lua (Restart button)"));
            list.Add(("F6", "Debug in VS Code (opens the instrument folder)"));
            list.Add(("Ctrl+N", "New instrument"));
            list.Add(("Ctrl+O", "Open an instrument folder"));
            list.Add(("Ctrl+Shift+O", "Open an instrument package (.siff / .sisx / .zip)"));
            list.Add(("Ctrl+W", "Close instrument"));
            list.Add(("Ctrl+Shift+S", "Save the instrument as a copy with a new UUID"));
            list.Add(("Enter", "In a property field: commit the value and refresh the instrument (restarts it when running)"));
            list.Add(("Enter", "Elsewhere on the tab (not in a multi-line box): restart the running instrument"));
            list.Add(("Ctrl+Z", "Undo the last property change (a field being edited undoes its text instead)"));
            list.Add(("Ctrl+Y", "Redo the property change"));
            list.Add(("Esc", "In the instrument window: close it (stops the run)"));
        }
        else if (tab == "Hardware")
        {
            list.Add(("Ctrl+S", "Save wiring for the loaded instrument"));
            list.Add(("Ctrl+Shift+S", "Export the selected controller (.sishw.json)"));
        }
        for (var i = 0; i < Tabs.Length; i++) { list.Add(("Ctrl+" + (i + 1), "Go to the " + Tabs[i] + " tab")); }
        list.Add(("F1", "This list"));
        return list;
    }
}
