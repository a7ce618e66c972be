namespace InstrumentStudio.Core;

// What a panel row can send, and how it names its partner when it has one. Pure.
public static class RowSend
{
    public enum Kind
    {
        None,     // no note that this host can carry
        Input,    // sim input events, by name (the Inputs file)
        KEvent,   // K:<EVENT> value
        Local,    // local:key
        SimVar,   // A:<VAR>,Unit
        XPlane,   // a / in the name: a dataref
    }

    public static Kind Classify(string? name)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return Kind.None;
        if (n.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) return Kind.Input;
        if (n.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) return Kind.KEvent;
        if (n.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) return Kind.Local;
        if (n.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) return Kind.SimVar;
        if (n.Contains('/')) return Kind.XPlane;
        return Kind.None;
    }

    // The NAME a stepped bump sends: the name with its K: prefix kept and one trailing
    // _SET, _INC or _DEC replaced by _INC (up) or _DEC (down).
    public static string KStepPartner(string name, bool up)
    {
        var n = name.Trim();
        var pre = n.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ? n[..2] : "";
        var core = n[pre.Length..];
        foreach (var suffix in new[] { "_SET", "_INC", "_DEC" })
            if (core.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                core = core[..^suffix.Length];
                break;
            }
        return pre + core + (up ? "_INC" : "_DEC");
    }

    // A:<SimVar>,<Unit> → (name, unit); with no unit given, "number" — one driver, one
    // rule for the name tab and the per-note sends.
    public static (string Name, string Unit) SplitSimVar(string name)
    {
        var n = name.Trim();
        if (n.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) n = n[2..];
        var c = n.IndexOf(',');
        return c <= 0 ? (n.Trim(), "number") : (n[..c].Trim(), n[(c + 1)..].Trim());
    }
}
