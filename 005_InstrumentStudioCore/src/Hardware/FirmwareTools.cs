using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Hardware;

/// The free host tools Studio uses to build and write firmware: whether each is found, and where to get it.
public static class FirmwareTools
{
    private static readonly (string Tool, string Page, Func<string?> Find)[] Tools =
    {
        ("avrdude", "https://github.com/avrdudes/avrdude/releases", DeviceFlasher.FindAvrdude),
        ("arduino-cli", "https://arduino.github.io/arduino-cli/latest/installation/", FirmwareFlasher.FindArduinoCli),
        ("esptool", "https://docs.espressif.com/projects/esptool/en/latest/esp32/installation.html", FirmwareFlasher.FindEsptool),
    };

    /// Each host tool with its download page.
    public static IEnumerable<(string tool, string page)> GetToolsPages() =>
        Tools.Select(t => (t.Tool, t.Page));

    /// One line per tool, found or not; the tone is a warning while any is missing.
    public static (StatusTone tone, string text) Report()
    {
        var lines = new List<string>();
        bool missing = false;
        foreach (var (tool, _, find) in Tools)
        {
            string? path;
            try { path = find(); } catch { path = null; }
            if (path is null) missing = true;
            lines.Add(path is null ? tool + ": not installed" : tool + ": " + path);
        }
        return (missing ? StatusTone.Warning : StatusTone.Neutral, string.Join("\n", lines));
    }
}
