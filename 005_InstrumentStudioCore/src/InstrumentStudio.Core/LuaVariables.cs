using System.Globalization;
using KeraLua;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core;

/// <summary>One row in the Locals/Upvalues/Globals panel.</summary>
public sealed record LuaVar(string Name, string Value, string Type, int Ref);

/// <summary>
/// Capture and expansion of Lua variable scopes for the debugger panel, the
/// way a VS Code Variables view works: read the locals and upvalues of the
/// frame at a breakpoint, collect the globals table, and hand out child
/// handles that keep their tables in the registry so they can be expanded
/// lazily. Every capture releases the previous set first, so the held table
/// count stays small however deep the user clicks.
/// </summary>
public sealed class LuaVariables
{
    public const int LocalsRef = 1, UpvaluesRef = 2, GlobalsRef = 3;
    public const int MaxChildren = 300;       // rows shown per expansion
    public const int MaxHandles = 5000;       // held child tables
    public const int MaxText = 200;

    private readonly Script _script;
    private readonly Dictionary<int, int> _handleRef = new();        // handle → registry ref
    private readonly Dictionary<nint, int> _handleOf = new();        // table pointer → handle
    private readonly Dictionary<int, List<LuaVar>> _children = new();
    private int _next = 100;

    public LuaVariables(Script script) => _script = script;

    public IReadOnlyList<LuaVar> Locals => _children.TryGetValue(LocalsRef, out var l) ? l : Array.Empty<LuaVar>();
    public IReadOnlyList<LuaVar> Upvalues => _children.TryGetValue(UpvaluesRef, out var l) ? l : Array.Empty<LuaVar>();
    public IReadOnlyList<LuaVar> Globals => _children.TryGetValue(GlobalsRef, out var l) ? l : Array.Empty<LuaVar>();

    /// <summary>
    /// Snapshot the frame at activation record <paramref name="ar"/>:
    /// fixed-reference trees for Locals, Upvalues and Globals, with table
    /// values as child handles.
    /// </summary>
    public void Capture(Lua l, nint ar)
    {
        Release(l);
        l.CheckStack(8);

        // Locals: index positions run 1..n while the function is active.
        var locals = new List<LuaVar>();
        var names = new HashSet<string>(StringComparer.Ordinal); // locals shadow; show the innermost once
        for (int i = 1; i < 250; i++)
        {
            var name = l.GetLocal(ar, i);       // pushes the value
            if (name == null) break;
            if (!name.StartsWith('('))          // "(temporary)", "(vararg table)", …
                locals.Add(Row(l, name, -1));
            l.Pop(1);
        }
        for (int i = locals.Count - 1; i >= 0; i--) // inner declarations come later in the list
            if (!names.Add(locals[i].Name))
                locals.RemoveAt(i);
        _children[LocalsRef] = Cap(locals);

        // Upvalues.
        var ups = new List<LuaVar>();
        if (l.GetInfo("f", ar))                 // pushes the closure
        {
            var f = l.GetTop();
            for (int i = 1; i < 256; i++)
            {
                var name = l.GetUpValue(f, i);
                if (name == null) break;
                if (name.Length > 0 && name != "_ENV")
                    ups.Add(Row(l, name, -1));
                l.Pop(1);
            }
            l.Pop(1);
        }
        _children[UpvaluesRef] = Cap(ups);

        // Globals: builtins hidden.
        var rows = new List<LuaVar>();
        l.RawGetInteger(LuaRegistry.Index, (long)LuaRegistryIndex.Globals);
        var g = l.GetTop();
        l.PushNil();
        while (l.Next(g))
        {
            if (l.Type(-2) == LuaType.String)   // skip [1] = 42 etc.
            {
                var name = l.ToString(-2, false) ?? "";
                if (!_script.IsBuiltinGlobal(name) && rows.Count <= MaxHandles)
                    rows.Add(Row(l, name, -1));
            }
            l.Pop(1);
        }
        l.Pop(1);
        rows.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        _children[GlobalsRef] = Cap(rows);
    }

    /// <summary>The children of a container: its table keys and the
    /// metatable, cached per handle until the next release.</summary>
    public IReadOnlyList<LuaVar> Children(Lua l, int handle)
    {
        if (_children.TryGetValue(handle, out var held))
            return held;
        if (!_handleRef.TryGetValue(handle, out var r))
            return Array.Empty<LuaVar>();

        l.CheckStack(8);
        l.RawGetInteger(LuaRegistry.Index, r);
        var t = l.GetTop();
        var rows = new List<(int Kind, double Num, LuaVar Row)>();  // 0 numeric, 1 named, 2 other
        l.PushNil();
        while (l.Next(t))
        {
            string name;
            int kind;
            double num = 0;
            if (l.Type(-2) == LuaType.Number)
            {
                num = l.ToNumber(-2);
                name = "[" + Num(l, -2) + "]";
                kind = 0;
            }
            else if (l.Type(-2) == LuaType.String)
            {
                name = l.ToString(-2, false) ?? "";
                kind = 1;
            }
            else
            {
                name = "[" + Short(l, -2) + "]";
                kind = 2;
            }
            rows.Add((kind, num, Row(l, name, -1)));
            l.Pop(1);                       // value; the key stays for lua_next
            if (rows.Count > 20000)         // absurd table — stop collecting
            {
                l.Pop(1);
                break;
            }
        }
        if (l.GetMetaTable(t))
        {
            rows.Add((3, 0, Row(l, "(metatable)", -1)));
            l.Pop(1);
        }
        l.SetTop(t - 1);

        rows.Sort((a, b) => a.Kind != b.Kind ? a.Kind.CompareTo(b.Kind)
            : a.Kind == 0 ? a.Num.CompareTo(b.Num)
            : string.CompareOrdinal(a.Row.Name, b.Row.Name));
        var result = Cap(rows.Select(x => x.Row).ToList());
        _children[handle] = result;
        return result;
    }

    /// <summary>Find a watch expression's pieces: Lua-level locals and
    /// upvalues first (those shadow globals, as in Lua), then the globals
    /// registry table. Dotted paths walk the value tree.</summary>
    public LuaVar Resolve(Lua l, string[] parts)
    {
        var v = Locals.FirstOrDefault(x => x.Name == parts[0])
             ?? Upvalues.FirstOrDefault(x => x.Name == parts[0]);
        if (v == null)
        {
            l.RawGetInteger(LuaRegistry.Index, (long)LuaRegistryIndex.Globals);
            l.PushString(parts[0]);
            l.RawGet(-2);                       // plain global: no metamethods
            v = Row(l, parts[0], -1);
            l.Pop(2);
        }
        for (int i = 1; i < parts.Length; i++)
        {
            if (v.Type != "table")
                return new LuaVar(string.Join('.', parts), "nil (" + string.Join('.', parts, 0, i) + " is not a table)", "nil", 0);
            var child = Children(l, v.Ref).FirstOrDefault(x => x.Name == parts[i]);
            if (child == null)
                return new LuaVar(string.Join('.', parts), "nil", "nil", 0);
            v = child;
        }
        return v;
    }

    /// <summary>Drop every held reference (per-debug-command capture, and on
    /// detach so references die with the interpreter).</summary>
    public void Release(Lua l)
    {
        foreach (var r in _handleRef.Values)
            l.Unref(LuaRegistry.Index, r);
        _handleRef.Clear();
        _handleOf.Clear();
        _children.Clear();
        _next = 100;
    }

    // ── classification (stack top is restored by the callers) ───────────

    private LuaVar Row(Lua l, string name, int idx)
    {
        idx = l.AbsIndex(idx);
        switch (l.Type(idx))
        {
            case LuaType.Nil:
                return new LuaVar(name, "nil", "nil", 0);
            case LuaType.Boolean:
                return new LuaVar(name, l.ToBoolean(idx) ? "true" : "false", "boolean", 0);
            case LuaType.Number:
                return new LuaVar(name, Num(l, idx), "number", 0);
            case LuaType.String:
                var s = l.ToString(idx, false) ?? "";
                if (s.Length > MaxText) s = s[..MaxText] + "…";
                return new LuaVar(name, "\"" + s + "\"", "string", 0);
            case LuaType.Table:
            {
                var p = l.ToPointer(idx);
                if (!_handleOf.TryGetValue(p, out var h))
                {
                    if (_handleRef.Count >= MaxHandles)
                        return new LuaVar(name, "table", "table", 0);
                    h = _next++;
                    l.PushCopy(idx);            // the original may be an upvalue/local slot
                    _handleRef[h] = l.Ref(LuaRegistry.Index);
                    _handleOf[p] = h;
                }
                return new LuaVar(name, Summary(l, idx), "table", h);
            }
            case LuaType.Function:
                return new LuaVar(name, l.IsCFunction(idx) ? "function (built-in)" : "function", "function", 0);
            default:
                var tn = l.TypeName(l.Type(idx));
                return new LuaVar(name, tn, tn, 0);
        }
    }

    /// <summary>Value-panel summary for a table: the Lua length when it has a
    /// sequence part, otherwise the key count seen (1000+ means more than
    /// that). Bounded at 1000 keys so a huge hash part doesn't stall a
    /// value-only query.</summary>
    private static string Summary(Lua l, int idx)
    {
        long len = l.RawLen(idx);
        int n = 0;
        l.PushNil();
        while (l.Next(idx))
        {
            l.Pop(1);
            if (++n >= 1000)
            {
                l.Pop(1);
                return "table {1000+}";
            }
        }
        return len > 0 && len == n ? "table [" + len + "]" : "table {" + n + "}";
    }

    private static string Num(Lua l, int idx)
        => l.IsInteger(idx)
            ? l.ToInteger(idx).ToString(CultureInfo.InvariantCulture)
            : DynValue.FormatNumber(l.ToNumber(idx));

    private static string Short(Lua l, int idx) => l.Type(idx) == LuaType.Boolean
        ? (l.ToBoolean(idx) ? "true" : "false") : l.TypeName(l.Type(idx));

    /// <summary>Truncate an expansion with a marker row instead of shipping a
    /// runaway list to the UI.</summary>
    private static List<LuaVar> Cap(List<LuaVar> rows)
    {
        if (rows.Count <= MaxChildren)
            return rows;
        int more = rows.Count - MaxChildren;
        var r = rows.Take(MaxChildren).ToList();
        r.Add(new LuaVar("…", more + " more not shown", "", 0));
        return r;
    }
}
