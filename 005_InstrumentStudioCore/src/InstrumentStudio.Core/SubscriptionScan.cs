using System.Text;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// Subscription pre-pass for the lint harness (docs/automation/plugin-testing-method.md §3a):
/// the Terminal session only pushes datarefs a script has subscribed, so a headless run must
/// discover the harness's own <c>xpl_dataref_subscribe("path", type)</c> / <c>fsx_variable_subscribe
/// ("name", "unit")</c> calls before execution. Pure text scan — whitespace, newlines and <c>--</c>
/// comments may separate argument tokens, but a call that is itself commented out still counts
/// (fixtures as written don't do that). String literals only: dynamic names are unknowable, accepted.
/// </summary>
public static class SubscriptionScan
{
    public sealed record Result(IReadOnlyList<string> Xpl, IReadOnlyList<string> Sim);

    private static readonly Regex Call = new(@"\b(xpl_dataref_subscribe|(?:fsx|msfs|fs2020|fs2024)_variable_subscribe)\s*\(",
        RegexOptions.Compiled);
    private static readonly Regex XplType = new(@"^(FLOAT|INT|DOUBLE|STRING|BYTE|DATA|BOOL)(\[\d*\])?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static Result ScanText(string lua)
    {
        var xpl = new List<string>();
        var sim = new List<string>();
        foreach (Match m in Call.Matches(lua))
        {
            var args = ReadStrings(lua, m.Index + m.Length);
            if (m.Groups[1].Value == "xpl_dataref_subscribe")
            {
                foreach (var a in args)
                    if (!XplType.IsMatch(a) && a.Length > 0 && !xpl.Contains(a)) xpl.Add(a);
            }
            else
                for (int i = 0; i < args.Count; i += 2)
                    if (args[i].Length > 0 && !sim.Contains(args[i])) sim.Add(args[i]);
        }
        return new Result(xpl, sim);
    }

    /// <summary>Scan every <c>.lua</c> under <paramref name="root"/> (recursive), 200-file walk cap.
    /// A missing root returns empty.</summary>
    public static Result ScanFolder(string root)
    {
        var xpl = new List<string>();
        var sim = new List<string>();
        try
        {
            if (!Directory.Exists(root)) return new Result(xpl, sim);
            foreach (var path in Directory.EnumerateFiles(root, "*.lua", SearchOption.AllDirectories).Take(200))
            {
                string text;
                try { text = File.ReadAllText(path); }
                catch { continue; }
                var file = ScanText(text);
                foreach (var v in file.Xpl) if (!xpl.Contains(v)) xpl.Add(v);
                foreach (var v in file.Sim) if (!sim.Contains(v)) sim.Add(v);
            }
        }
        catch { /* scan failure → treat as absent, not a crash */ }
        return new Result(xpl, sim);
    }

    /// <summary>Comma-separated Lua string literals starting at <paramref name="i"/>;
    /// stops at the first non-whitespace/comma char that isn't a quote or a <c>--</c> comment.</summary>
    private static List<string> ReadStrings(string s, int i)
    {
        var list = new List<string>();
        while (true)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
            if (i + 1 < s.Length && s[i] == '-' && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++; // skip comment, keep scanning tokens
                continue;
            }
            if (i >= s.Length || (s[i] != '"' && s[i] != '\'')) return list;
            char q = s[i++];
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != q && s[i] != '\n')
            {
                if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[i + 1]); i += 2; continue; }
                sb.Append(s[i++]);
            }
            i++;
            list.Add(sb.ToString().Trim());
        }
    }
}
