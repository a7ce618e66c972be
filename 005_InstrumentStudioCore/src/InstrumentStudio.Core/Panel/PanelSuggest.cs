namespace InstrumentStudio.Core.Panel;

/// <summary>What to do about an aircraft change.</summary>
public sealed record PanelSuggestion(string Path, PanelDocument Document, PanelAutoMode Mode, string Message);

/// <summary>
/// Working out which panel belongs with the aircraft the simulator just loaded, without touching the UI - so it can sit under test.
/// </summary>
public static class PanelSuggest
{
    /// <summary>How a panel's saved auto-select choice reads, whatever spelling it has in the file.</summary>
    public static PanelAutoMode ModeOf(string? autoSelect) => (autoSelect ?? "").Trim().ToLowerInvariant() switch
    {
        "switch" or "true" or "on" => PanelAutoMode.Switch,     // true/on: how the flag was first written down
        "off" or "false" or "none" => PanelAutoMode.Off,
        _ => PanelAutoMode.Suggest,                            // anything else, including blank
    };

    /// <summary>The name an aircraft goes by on these panels: the title the simulator reports, else the type code, else the folder.</summary>
    public static string AircraftLabel(LoadedAircraft a)
    {
        if (!string.IsNullOrWhiteSpace(a.Title)) return a.Title.Trim();
        if (!string.IsNullOrWhiteSpace(a.Icao)) return a.Icao.Trim();
        // ...\Some_Aircraft\model.ATC_NAME.txt → the aircraft's own folder.
        var p = a.Path.Replace('\\', '/').TrimEnd('/');
        var folder = Path.GetFileName(Path.GetDirectoryName(p) ?? "");
        return folder.Length > 0 ? folder : Path.GetFileNameWithoutExtension(p) is { Length: > 0 } name ? name : "An aircraft";
    }

    /// <summary>"A320_Neo is loaded. The panel …" - kept separate from Pick so a test can hold it without building a whole instrument.</summary>
    public static string MessageFor(LoadedAircraft a, PanelDocument doc)
        => $"{AircraftLabel(a)} is loaded. The panel “{doc.Name}” is set up for it.";

    /// <summary>
    /// The panel that fits <paramref name="a"/> best, as a suggestion - or nothing.
    /// <para>
    /// <paramref name="currentPath"/> is the panel that already owns the window; <paramref name="current"/> is the document on screen, which may be unsaved. A panel already in use is left alone, so loading its own aircraft is not a nag; the more specific of two matching panels is the one asked for; a panel not set to be helpful is skipped. Equal scores keep the first one listed.
    /// </para>
    /// </summary>
    public static PanelSuggestion? Pick(LoadedAircraft a, IEnumerable<(string Path, PanelDocument Doc)> panels,
                                        string? currentPath = null, PanelDocument? current = null)
    {
        if (current is not null && AircraftMatch.PanelMatches(current, a)) return null;

        (string Path, PanelDocument Doc)? best = null;
        var score = -1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var panel in panels)
        {
            if (string.IsNullOrWhiteSpace(panel.Path) || !seen.Add(Norm(panel.Path))) continue;
            if (!AircraftMatch.PanelMatches(panel.Doc, a)) continue;
            var s = AircraftMatch.Specificity(panel.Doc, a);
            if (s <= score || ModeOf(panel.Doc.AutoSelect) == PanelAutoMode.Off) continue;
            best = panel; score = s;
        }
        if (best is not { } pick) return null;

        if (currentPath is not null && Norm(currentPath) == Norm(pick.Path)) return null;
        var mode = ModeOf(pick.Doc.AutoSelect);
        return mode == PanelAutoMode.Off ? null : new PanelSuggestion(pick.Path, pick.Doc, mode, MessageFor(a, pick.Doc));
    }

    private static string Norm(string p)
    {
        try { return Path.GetFullPath(p); } catch { return p; }
    }

    /// <summary>
    /// Copies one instrument property from the panel that already owns its window onto the incoming panel's instance of the same build, when both sides take that property. Exact name match only - no guessing across instruments.
    /// <para>
    /// A NICE carrying two knobs in one window has two properties, "Knob 1" and "Knob 2"; each pairs with its own counterpart, so switching panels moves both, not one. Returns whether anything changed, so a change to neither is not written to disk. Testable: no window, no simulator, no filesystem.
    /// </para>
    /// </summary>
    public static bool CopyProperty(PanelInstrument? running, PanelInstrument target, string name, string? text)
    {
        var value = running is null
            ? text                                        // the live value the control holds
            : running.Properties.TryGetValue(name, out var s) ? s : null;   // the running panel's saved value
        var had = target.Properties.TryGetValue(name, out var existing);
        if (value is null) return had && target.Properties.Remove(name);   // nothing running: fall back to the target's default
        if (had && existing == value) return false;                 // already that - nothing to save
        target.Properties[name] = value;                            // present on the target: bring it over
        return true;
    }
}

/// <summary>The text size a panel asks for, and how the two places it is applied agree on one.</summary>
public static class PanelTextScale
{
    /// <summary>Smallest and largest scale the control allows: below half it stops being legible and at twice it stops fitting.</summary>
    public const double Min = 0.5, Max = 2.0;

    /// <summary>How far one click of the control moves.</summary>
    public const double Step = 0.05;

    /// <summary>The value a panel actually uses: unset means 1, anything outside the range is clamped, and the result is rounded to the nearest <see cref="Step"/> so a hand-edited file can't carry a value the control cannot show. Null stays null - the instrument's own default.</summary>
    public static double? Normalize(double? value)
    {
        if (value is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return null;
        v = Math.Round(Math.Clamp(v, Min, Max) / Step) * Step;
        v = Math.Round(v, 2);
        return Math.Abs(v - 1d) < 1e-9 ? null : v;   // 1 is the default: not worth writing into a save
    }

    /// <summary>The scale as the float the control takes; 1 when unset.</summary>
    public static float Effective(double? value) => (float)(Normalize(value) ?? 1d);

    /// <summary>How the current value reads next to the control: "1x", "1.4x".</summary>
    public static string Label(double? value) => (Normalize(value) ?? 1d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
}
