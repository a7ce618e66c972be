namespace InstrumentStudio.Core.Panel;

/// <summary>One physical screen with its shown number.</summary>
public sealed record NumberedScreen(ScreenInfo Screen, int Number);

/// <summary>
/// The one canonical display numbering, shared by the editor's display settings and the runtime
/// overlay strip. It is driven by the screens' own device names, never by position.
///
/// The number read is Windows' own display number (the digit in <c>\\.\DISPLAY2</c>). It is then
/// reassigned 1..N by a deterministic rule. When every screen has a parseable number and the numbers are
/// distinct, the shown number is the rank by ascending <c>WindowsNumber</c> (lowest Windows number →
/// Display 1 … highest → Display N). Otherwise the list order is kept (number = position). That covers no
/// screens, unparseable names and duplicate numbers. The primary is not pinned to 1.
/// </summary>
public static class DisplayNumbering
{
    static readonly System.Text.RegularExpressions.Regex Device = new(
        @"DISPLAY(\d+)\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Windows' own display number from a device name (<c>\\.\DISPLAY2</c> → 2); null when unparseable.</summary>
    public static int? WindowsNumber(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return null;
        var m = Device.Match(deviceName);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 ? n : null;
    }

    /// <summary>
    /// Shown numbers 1..N for the given window-manager order. They are ranked by ascending Windows number
    /// when every screen has a parseable distinct number (see <see cref="DisplayNumbering"/>). Otherwise
    /// the window-manager order is kept (number = position).
    /// </summary>
    public static IReadOnlyList<NumberedScreen> Order(IReadOnlyList<ScreenInfo> screens)
    {
        var numbers = screens.Select(s => WindowsNumber(s.DeviceName)).ToList();
        if (screens.Count > 0 && numbers.All(n => n.HasValue) && numbers.Distinct().Count() == numbers.Count)
            return screens.Select((s, i) => (s, n: numbers[i]!.Value))
                .OrderBy(x => x.n).Select((x, rank) => new NumberedScreen(x.s, rank + 1)).ToList();
        return screens.Select((s, i) => new NumberedScreen(s, i + 1)).ToList();
    }

    /// <summary>
    /// Message for a saved display that cannot be used:
    /// <list type="bullet">
    /// <item>no screens at all;</item>
    /// <item>a DeviceName that is not in the list (the index is clamped);</item>
    /// <item>a ScreenIndex out of range, including a negative one.</item>
    /// </list>
    /// Returns null when the saved display is usable.
    /// </summary>
    public static string? MissingText(PanelDisplay display, IReadOnlyList<ScreenInfo> screens)
    {
        if (screens.Count == 0) return "saved display not found (no screens); using the first screen";
        if (!string.IsNullOrWhiteSpace(display.DeviceName))
            return screens.Any(s => string.Equals(s.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase))
                ? null : $"saved display {display.DeviceName} not found; using screen {Math.Clamp(display.ScreenIndex, 0, screens.Count - 1) + 1} of {screens.Count}";

        return display.ScreenIndex >= screens.Count || display.ScreenIndex < 0
            ? $"saved display {display.ScreenIndex + 1} not found; using screen {Math.Clamp(display.ScreenIndex, 0, screens.Count - 1) + 1} of {screens.Count}"
            : null;
    }

    /// <summary>
    /// Resolves a saved display to the raw window-manager index. The DeviceName is tried first; otherwise
    /// the ScreenIndex is used, clamped.
    /// </summary>
    public static int Resolve(PanelDisplay display, IReadOnlyList<ScreenInfo> screens)
    {
        if (screens.Count == 0) return 0;
        if (!string.IsNullOrWhiteSpace(display.DeviceName)) {
            var named = screens.FirstOrDefault(s => string.Equals(s.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (named is not null) return named.RawIndex;
        }

        // a negative or too large index falls back to the nearest valid screen (Clamp)
        return Math.Clamp(display.ScreenIndex, 0, screens.Count - 1);
    }
}
