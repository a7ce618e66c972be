using System.Text.RegularExpressions;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// Pure, UI/platform-free core of the simulator-channel spec parsing: deterministic helpers over
/// plain strings and values.
/// </summary>
public static class SimBindSpec
{
    /// <summary>A whitespace-split token that is one XPL type
    /// (FLOAT/DOUBLE/INT/BYTE/STRING/DATA/Number, array form allowed, case-insensitive).</summary>
    static readonly Regex XplType = new(@"^(INT|FLOAT|DOUBLE|BYTE|STRING|DATA|NUMBER)(\[\d+\])?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>True for a well-formed type token (not a name).</summary>
    public static bool IsXplType(string? s) => !string.IsNullOrWhiteSpace(s) && XplType.IsMatch(s.Trim());
    /// <summary>Name recognition: the dataref-path rule (contains a slash).</summary>
    public static bool IsXplName(string? s) => !string.IsNullOrWhiteSpace(s) && s.Contains('/');
    /// <summary>One candidate: a name, the candidate's declared XPL `Type` and its item index
    /// (0 = none, scalar).</summary>
    public readonly record struct Cand(string? Name, string? Type, int Index);
    /// <summary>Flat FS name + integer index -> the 'Var:index' key (index 0 = none, scalar). Local and
    /// input names, and names that already end in ":N", are returned unchanged.</summary>
    public static string FsKey(string? name, int index) =>
        index > 0 && !string.IsNullOrWhiteSpace(name) && !SimConnectLink.IsLocal(name) &&
        !SimConnectLink.IsInput(name) && !Regex.IsMatch(name, @":\d+$")
            ? $"{name}:{index}" : name!;
    /// <summary>FS EVENT wire values: ((uint)index, (uint)value) when the index comes first, else
    /// ((uint)value, (uint)index).</summary>
    public static (uint Data0, uint Data1) EventPair(int index, double value,
        bool indexFirst = true)
    {
        var idx = unchecked((uint)index); var val = unchecked((uint)(long)Math.Round(value));
        return indexFirst ? (idx, val) : (val, idx);
    }
    /// <summary>The XPL composed wire type ($"{Type}[{Index}]"): a type token already carrying a path
    /// ("INT[2]") is left alone; the wire default is FLOAT.</summary>
    public static string XplWire(string? type, int index)
    {
        type = string.IsNullOrWhiteSpace(type) ? "FLOAT" : type!.Trim();
        return index > 0 && !type.Contains('[') ? $"{type}[{index}]" : type;
    }
    /// <summary>Item selection off an array value by 1-based index: a scalar or index 0 returns the
    /// value as is; an out-of-range index yields null.</summary>
    public static object? PickIndex(object? v, int index)
    {
        if (index <= 0 || v is not Array a) return v;
        return index - 1 < a.Length ? a.GetValue(index - 1) : null;
    }
    /// <summary>Keeps the better (lower) candidate rank; the flag tells whether <paramref name="k"/> won.</summary>
    public static (int Best, bool Value) Fallback(int best, int k) =>
        k > best ? (best, false) : (k, true);
    /// <summary>A flat token list: an optional trailing type token; everything else becomes a
    /// candidate. The Type/Index pair lands on every candidate uniformly.</summary>
    public static List<Cand> FromFlat(IReadOnlyList<string> items, bool xpl, int index)
    {
        var c = new List<Cand>();
        var toks = items.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
        if (toks.Count == 0) return c;
        string type;
        if (xpl) { type = toks.Count > 1 && IsXplType(toks[^1]) ? toks[^1] : "FLOAT"; if (toks.Count > 1 && IsXplType(toks[^1])) toks.RemoveAt(toks.Count - 1); }
        else { type = toks.Count > 1 ? toks[^1] : "Number"; if (toks.Count > 1) toks.RemoveAt(toks.Count - 1); }
        foreach (var t in toks) c.Add(new(t, type, index));
        return c;
    }
}
