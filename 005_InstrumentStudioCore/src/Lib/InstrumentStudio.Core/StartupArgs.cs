/*
 * Parses desktop command-line arguments into a start mode, a list of --run names and all other
 * arguments in their original order.
 */
namespace InstrumentStudio.Core;

/// <summary>
/// Command-line shape shared by the desktop apps. <c>--run NAME</c> repeats.
/// Ordinary paths and existing Studio flags stay in <see cref="Rest"/>.
/// </summary>
public sealed record StartupArgs(StartupMode Mode, IReadOnlyList<string> Run, IReadOnlyList<string> Rest)
{
    public bool HasRun => Run.Count > 0;

    public static StartupArgs Parse(IEnumerable<string> args)
    {
        var values = (args ?? Array.Empty<string>()).ToList();
        var run = new List<string>();
        var rest = new List<string>();
        StartupMode? mode = null;
        for (int i = 0; i < values.Count; i++)
        {
            var arg = values[i];
            if (Is(arg, "--run"))
            {
                // A missing or blank value is not consumed, so a blank value after --run lands in
                // Rest on the next pass.
                if (i + 1 < values.Count && !string.IsNullOrWhiteSpace(values[i + 1]))
                    run.Add(values[++i]);
            }
            else if (arg.StartsWith("--run=", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the six characters of "--run=" and strips quotes, so --run="Piano" adds
                // Piano.
                var name = arg[6..].Trim('"');
                if (name.Length > 0)
                    run.Add(name);
            }
            else if (Is(arg, "--tray"))
                mode = StartupMode.Tray;
            else if (Is(arg, "--panels"))
                mode ??= StartupMode.Panels;
            else if (Is(arg, "--studio"))
                mode ??= StartupMode.Studio;
            else
                rest.Add(arg);
        }
        // --tray overrides any mode, the first of --panels or --studio wins otherwise, and with
        // neither, Studio-only flags in Rest select Studio; ["--panels","--studio"] gives Panels.
        mode ??= rest.Any(r => Is(r, "--instrument") || Is(r, "--debug") ||
                               Is(r, "--activate") || Is(r, "--pack-closed"))
                    ? StartupMode.Studio
                    : StartupMode.Default;
        return new StartupArgs(mode.Value, run, rest);
    }

    private static bool Is(string a, string name) => string.Equals(a, name, StringComparison.OrdinalIgnoreCase);
}
