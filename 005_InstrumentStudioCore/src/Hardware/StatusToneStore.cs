using System;
using System.Linq;

namespace InstrumentStudio.Core.Hardware;

/// The tone of a status line, judged from its words.
public static class StatusTones
{
    private static readonly string[] Errors =
        { "could not", "failed", "error", "not found", "did not answer", "pin conflict", "cannot", "can't", "exception", "missing:" };
    private static readonly string[] Warnings =
        { "warning", "still has", "load an instrument", "no buttons", "not installed", "choose a controller", "pick ", "missing", "restart the instrument", "not connected", "save wiring to keep" };

    public static StatusTone Of(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return StatusTone.Neutral;
        // Judge the end, not the whole text: success lines narrate history ("Backup failed. Retrying...
        // Backup saved").
        var tail = string.Join("\n", text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4)).ToLowerInvariant();
        if (Errors.Any(w => tail.Contains(w))) return StatusTone.Error;
        if (Warnings.Any(w => tail.Contains(w))) return StatusTone.Warning;
        return StatusTone.Neutral;
    }

    /// The swatch color for each tone.
    public static string Color(StatusTone tone) => tone switch
    {
        StatusTone.Warning => "#E5C07B",
        StatusTone.Error   => "#E06C6C",
        _                  => "#8A8F99",
    };
}
