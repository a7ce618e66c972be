using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// VELTEVIK-API implementation.
///
/// Semantics:
///   - si_subscribe callbacks fire once at subscribe time and on EVERY si_write
///     of a subscribed variable.
///   - persist_* values live in one bag per instrument, shared by every instance.
///   - user_prop_add_* declares a configurable property, restoring a saved value
///     parsed as the declared type.
/// </summary>
public sealed partial class VELTEVIKRuntime
{
    // ---- si_subscribe / si_write ----

    private DynValue SiSubscribe(CallbackArguments args)
    {
        DynValue cb = LastFunction(args);
        var names = new List<string>();
        var types = new List<string>();
        for (int i = 0; i + 1 < args.Count && args.TypeAt(i) == DataType.String; i += 2)
        {
            names.Add(args[i].String);
            types.Add(args.TypeAt(i + 1) == DataType.String ? args[i + 1].String : "FLOAT");
        }
        if (names.Count == 0) return DynValue.Nil;
        string[] n = names.ToArray(), t = types.ToArray();
        Action deliver = () => OnLua(() => SafeCall(cb, SiValues(n, t)));
        _siDelivers.Add(deliver);
        Subs.Add((n, deliver));
        deliver(); // immediate at subscribe
        return DynValue.Nil;
    }

    /// <summary>Current si_write values by the DECLARED types
    /// (FLOAT[N]/STRING[N]).</summary>
    private DynValue[] SiValues(string[] names, string[] types)
    {
        var values = new DynValue[names.Length];
        for (int i = 0; i < names.Length; i++)
            values[i] = Vars.TryGetValue(names[i], out object? v) && v != null ? ToDyn(v) : SiDefault(types[i]);
        return values;
    }

    /// <summary>Type-constructor default: STRING → "", FLOAT/INT/DWORD → 0,
    /// BOOLEAN → false, STRING[N] → N empty strings, FLOAT[N] → N zeros.</summary>
    private DynValue SiDefault(string type)
    {
        type = type.Trim().ToUpperInvariant();
        int open = type.IndexOf('[');
        if (open > 0 && type.EndsWith("]")
            && int.TryParse(type[(open + 1)..^1], out int cnt) && cnt > 0)
        {
            string elem = type[..open];
            var arr = new Table(_host.Script);
            for (int i = 1; i <= cnt; i++) arr[i] = SiDefault(elem);
            return DynValue.NewTable(arr);
        }
        if (type.StartsWith("BOOL")) return DynValue.False;
        if (type.StartsWith("STRING")) return DynValue.NewString("");
        return DynValue.NewNumber(0);
    }

    private DynValue SiWrite(CallbackArguments args)
    {
        string name = Str(args, 0);
        object? val = args.Count > 1 ? args[1].ToObject() : null;
        Vars[name] = val;
        foreach (var s in Subs.ToArray())
            if (s.Names.Contains(name, StringComparer.OrdinalIgnoreCase)) s.Deliver();
        return DynValue.Nil;
    }

    // ---- persist_* (per-instrument, un-namespaced, shared by every instance) ----

    /// <summary>Start a persisted value. The FIRST Add for a key SEEDS it with the given
    /// default; Adds after that leave the stored value alone. The bag is stored after
    /// every Add, and the returned ref is the key's one handle for persist_get/persist_put.</summary>
    private DynValue PersistAdd(CallbackArguments args)
    {
        _ = _persistRegistration; // per-runtime bag binding (registration) in effect
        string id = Str(args, 0);
        object? initial = args.Count > 2 ? args[2].ToObject() : 0;
        ApplyPersistScope(args, id);
        if (!_persist.ContainsKey(id)) _persist[id] = initial;
        SavePersist();
        if (!_persistRefs.TryGetValue(id, out var r)) _persistRefs[id] = r = new PersistRef(this, id);
        return UserData.Create(r);
    }


    /// <summary>persist argument: this runtime's ref -> its key; anything else
    /// throws a <see cref="PersistRefException"/>.</summary>
    private string PersistKey(CallbackArguments args, string function)
    {
        if (args.Count > 0 && args.TypeAt(0) == DataType.UserData
            && args[0].UserData?.Object is PersistRef r && ReferenceEquals(r.Owner, this))
            return r.Key;
        throw new PersistRefException(function);
    }

    // ---- timers ----

    private DynValue StartTimer(CallbackArguments args, bool repeat)
    {
        double first = D(args, 0);
        DynValue cb = LastFunction(args);
        // Args BETWEEN the first delay and the callback are
        // interval/count; the last Lua function anywhere is the callback.
        int cbIdx = -1;
        for (int i = args.Count - 1; i >= 0; i--) if (IsCbAt(args, i)) { cbIdx = i; break; }
        int end = cbIdx >= 0 ? cbIdx : args.Count;
        double interval = end >= 2 ? D(args, 1) : 0;
        int max = end >= 3 ? (int)D(args, 2) : 0;
        bool isRepeat = interval > 0;
        int id = ++_timerSeq;
        _timers.Add(new TimerItem(id, isRepeat ? interval : first, isRepeat, cb)
        {
            Next = DateTimeOffset.UtcNow.AddMilliseconds(first),
            Max = max > 0 ? max : 0
        });
        return Num(id);
    }

    private DynValue StopTimer(CallbackArguments args)
    {
        if (args.Count == 0 || args.TypeAt(0) != DataType.Number) return DynValue.Nil;
        int id = Id(args, 0);
        _timers.RemoveAll(t => t.Id == id);
        return DynValue.Nil;
    }

    private DynValue PersistPut(CallbackArguments args) { _persist[PersistKey(args, "persist_put")] = args.Count > 1 ? args[1].ToObject() : null; SavePersist(); return DynValue.Nil; }
    private DynValue PersistGet(CallbackArguments args) { string k = PersistKey(args, "persist_get"); return _persist.TryGetValue(k, out object? v) ? ToDyn(v) : (args.Count > 1 ? args[1] : DynValue.Nil); }
    private DynValue PersistClear() { _persist.Clear(); SavePersist(); return DynValue.Nil; }

    /// <summary>Saved property values (as text), restored when the script declares
    /// the matching property.</summary>
    public void UseSavedProperties(IReadOnlyDictionary<string, string>? saved)
    {
        _savedProps.Clear();
        if (saved == null) return;
        foreach (var kv in saved) _savedProps[kv.Key] = kv.Value ?? "";
    }

    // ---- user properties ----

    private DynValue UserPropAdd(string function, CallbackArguments args)
    {
        string type = function["user_prop_add_".Length..];
        string key = Str(args, 0);
        // Signatures:
        //   enum/table/text/hardware_id/checkboxlist: (key, options, default, desc[, writable])
        //   numeric/percentage/time-interval:         (key, min, max, default[, unit], desc[, writable])
        //   boolean:                                  (key, default, desc[, writable])
        double? min = null, max = null;
        List<string> options = new();
        object? defaultVal;
        string desc;
        if (type is "integer" or "real" or "percentage")
        {
            min = D(args, 1); max = D(args, 2);
            defaultVal = type == "integer" ? (long)D(args, 3) : D(args, 3);
            desc = Str(args, 4);                 // 5th arg is the DESCRIPTION, not a default
        }
        else if (type == "enum")
        {
            // enum accepts a Lua table OR a "A,B,C" string
            if (args.Count > 1 && args.TypeAt(1) == DataType.Table)
                foreach (TablePair kv in args[1].Table.Pairs) options.Add(kv.Value.CastToString() ?? "");
            else if (args.Count > 1 && args.TypeAt(1) == DataType.String)
                foreach (string s in (args[1].String ?? "").Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    options.Add(s);
            defaultVal = Str(args, 2); desc = Str(args, 3);
        }
        else if (type == "table") { defaultVal = ""; desc = args.Count > 1 ? Str(args, args.Count - 1) : ""; }
        else if (type == "boolean")
        {
            defaultVal = B(args, 1);             // (key, default, desc[, writable])
            desc = Str(args, 2);
        }
        else { defaultVal = Str(args, 1); desc = Str(args, 2); } // string/hardware_id/time_interval/special

        // Restore the saved value, parsed as the DECLARED type so the
        // getter reads back the right kind (the saved values are text).
        object? value = _savedProps.TryGetValue(key, out string? savedText)
            ? CoerceProp(type, savedText, defaultVal) : defaultVal;
        _userProps[key] = value;
        Properties.RemoveAll(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        Properties.Add(new Panel.UserPropSpec
        {
            Name = key, Type = type, Description = desc,
            Min = min, Max = max, Options = options,
            DefaultText = PropText(defaultVal)
        });
        return DynValue.NewString(key);
    }

    private static object? CoerceProp(string type, string text, object? fallback)
    {
        if (type == "integer" && long.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long l)) return l;
        if ((type == "real" || type == "percentage") && double.TryParse(text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d)) return d;
        if (type == "boolean") return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
        if (type is "string" or "enum" or "hardware_id" or "table") return text;
        return fallback;
    }

    private static string PropText(object? value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>Property DTOs carrying the CURRENT (persisted) values, for the
    /// sidecar writer and the generated .instrument file.</summary>
    public IReadOnlyList<Panel.UserPropSpec> PropertySnapshot()
    {
        var list = new List<Panel.UserPropSpec>(Properties.Count);
        foreach (Panel.UserPropSpec p in Properties)
        {
            string value = _userProps.TryGetValue(p.Name, out object? cur) ? PropText(cur) : p.DefaultText;
            list.Add(new Panel.UserPropSpec
            {
                Name = p.Name, Type = p.Type, Description = p.Description,
                Min = p.Min, Max = p.Max, Options = p.Options.ToList(),
                DefaultText = p.DefaultText, HelpUrl = p.HelpUrl, Value = value
            });
        }
        return list;
    }

    private DynValue UserPropGet(CallbackArguments args)
        => _userProps.TryGetValue(Str(args, 0), out object? v) ? ToDyn(v) : DynValue.Nil;

    // ---- instrument info: width/height (pref_*), uuid, type, author, aircraft, version;
    // any other field is nil.

    private DynValue InstrumentProp(CallbackArguments args)
        => Str(args, 0) switch
        {
            "width" => Num(_host.Info.PrefWidth),
            "height" => Num(_host.Info.PrefHeight),
            "uuid" => DynValue.NewString(_host.Info.Uuid),
            "type" => DynValue.NewString(_host.Info.Type),
            "author" => DynValue.NewString(_host.Info.Author),
            "aircraft" => DynValue.NewString(_host.Info.Aircraft),
            "version" => Num(_host.Info.Version),
            _ => DynValue.Nil
        };

    /// <summary>Existence, size and resolved path of a resource file.</summary>
    private DynValue ResourceInfo(CallbackArguments args)
    {
        var t = new Table(_host.Script);
        try
        {
            string path = Resolve(Str(args, 0));
            bool exists = InstrumentFs.Exists(path);
            t["exists"] = exists;
            t["size"] = exists ? InstrumentFs.Length(path) : 0L;
            t["path"] = path;
        }
        catch { t["exists"] = false; }
        return DynValue.NewTable(t);
    }

    private DynValue GeoRotate(CallbackArguments args)
    {
        double angle = D(args, 0) * Math.PI / 180.0;
        double x = D(args, 1), y = args.Count > 2 ? D(args, 2) : x;
        var r = new Table(_host.Script);
        r[1] = x * Math.Cos(angle);
        r[2] = y * Math.Sin(angle);
        return DynValue.NewTuple(DynValue.NewNumber(x * Math.Cos(angle)), DynValue.NewNumber(y * Math.Sin(angle)));
    }

    private DynValue RunLayer(CallbackArguments args)
    {
        DynValue cb = LastFunction(args);
        SafeCall(cb);
        return Num(++_hwSeq); // handle id
    }

    private DynValue RequestCb(CallbackArguments args)
    {
        // the callback receives its last recorded arguments again
        DynValue cb = LastFunction(args);
        object? key = CbKey(cb);
        if (key != null && _lastCbArgs.TryGetValue(key, out DynValue[]? data))
            SafeCall(cb, (DynValue[])data.Clone());
        return DynValue.Nil;
    }

    private bool HasFeature(string name) => name.ToLowerInvariant() switch
    {
        "canvas" or "xpl" or "x-plane" or "persist" or "timer" or "user_prop" or "si" => true,
        _ => false
    };

    // ---- geo + impl ----

    private static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        double R(double d) => d * Math.PI / 180.0;
        double dlat = R(lat2 - lat1), dlon = R(lon2 - lon1);
        double a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(R(lat1)) * Math.Cos(R(lat2)) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        double R(double d) => d * Math.PI / 180.0;
        double y = Math.Sin(R(lon2 - lon1)) * Math.Cos(R(lat2));
        double x = Math.Cos(R(lat1)) * Math.Sin(R(lat2)) - Math.Sin(R(lat1)) * Math.Cos(R(lat2)) * Math.Cos(R(lon2 - lon1));
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360) % 360;
    }

    private byte[] ReadPacked(string relative) => _host.Read(relative);

    /// <summary>{pack}.data lookup: every pack key for the name is tried under
    /// resources/, bare and under payload/; the first entry present wins.</summary>
    private bool TryReadDataFile(string name, out byte[] bytes, out string hit)
    {
        bytes = Array.Empty<byte>(); hit = "";
        var pack = _host.DataFile;
        if (pack == null) return false;
        foreach (string k in NavPackPaths.PackKeys(name))
            foreach (string p in new[] { "resources/" + k, k, "payload/" + k })
                if (pack.Contains(p))
                {
                    try { bytes = pack.Read(p); hit = p; return true; }
                    catch { return false; }
                }
        return false;
    }

    /// <summary>Decodes an image file, warning when it cannot be loaded.</summary>
    private SkiaSharp.SKBitmap? DecodeBitmap(string file)
    {
        var bmp = DecodeBitmapQuiet(file);
        if (bmp == null) WarnImageMissing(file);
        return bmp;
    }

    private SkiaSharp.SKBitmap? DecodeBitmapQuiet(string file)
    {
        // SkiaSharp detects the container from the bytes, not the name.
        // A file missing on disk falls back to the packed copy.
        try { using System.IO.Stream s = InstrumentFs.OpenRead(Resolve(file)); return DecodeRaw(s); }
        catch (Exception e) when (e is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException) { return DecodePacked(file); }
        catch { return null; }
    }

    private static SkiaSharp.SKBitmap? DecodeRaw(System.IO.Stream stream)
    {
        using var codec = SkiaSharp.SKCodec.Create(stream);
        if (codec == null) return null;
        var info = new SkiaSharp.SKImageInfo(codec.Info.Width, codec.Info.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        var bmp = new SkiaSharp.SKBitmap(info);
        var res = codec.GetPixels(info, bmp.GetPixels());
        if (res == SkiaSharp.SKCodecResult.Success || res == SkiaSharp.SKCodecResult.IncompleteInput) return bmp;
        bmp.Dispose();
        return null;
    }

    /// <summary>Decodes an image from the host's packed content.</summary>
    private SkiaSharp.SKBitmap? DecodePacked(string file)
    {
        string rel = file.TrimStart('/', '\\').Replace('\\', '/');
        foreach (string key in new[] { "resources/" + rel, rel })
        {
            byte[]? bytes = _host.Read(key);
            if (bytes == null) continue;
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                return DecodeRaw(ms);
            }
            catch { return null; }
        }
        return null;
    }

    /// <summary>Resolves a relative resource path: the data folder first (resources/,
    /// bare, payload/), then cycle data inside it, then the instrument folder; first hit
    /// wins. Not found throws.</summary>
    private string Resolve(string filename)
    {
        string rel = filename.TrimStart('/', '\\');
        if (_host.DataRoot is { Length: > 0 } dr)
        {
            foreach (string p in new[]
            {
                Path.Combine(dr, "resources", rel), Path.Combine(dr, rel),
                Path.Combine(dr, "payload", "resources", rel), Path.Combine(dr, "payload", rel)
            }) if (TryStatic(p, out string s)) return s;
            // Cycle data inside the data folder.
            foreach (string extra in NavPackPaths.InsideCycle(rel))
                if (TryStatic(Path.Combine(dr, extra.Replace('/', Path.DirectorySeparatorChar)), out string pr))
                    return pr;
            if (NavPackPaths.IsCurrent(rel))
            {
                string? parent = Directory.GetParent(dr)?.FullName;
                if (parent != null && TryStatic(Path.Combine(parent, "current.json"), out string cur))
                    return cur;
            }
        }

        string n = rel.Replace('\\', '/');
        if (_host.OpenedFromPackage && (n.Equals("map/base_conus.png", StringComparison.OrdinalIgnoreCase) || n.Equals("map/base_mn.png", StringComparison.OrdinalIgnoreCase))) { }
        else
        {
            if (TryStatic(Path.Combine(_host.Info.RootPath, "resources", rel), out string a)) return a;
            if (TryStatic(Path.Combine(_host.Info.RootPath, rel), out string b)) return b;
        }
        throw new FileNotFoundException(filename);
    }

    /// <summary>The candidate when it exists; a missing .lua also accepts its .json twin.</summary>
    private static bool TryStatic(string candidate, out string found)
    {
        if (InstrumentFs.Exists(candidate)) { found = candidate; return true; }
        if (candidate.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
        {
            string json = candidate[..^4] + ".json";
            if (InstrumentFs.Exists(json)) { found = json; return true; }
        }
        found = "";
        return false;
    }

    // ---- persistence ----

    /// <summary>One persisted bag file per instrument: beside the instrument in its
    /// folder, or in the local cache for in-memory folders.</summary>
    private string PersistPath => !MemoryFolders.IsMemory(_host.Info.RootPath)
        ? Path.Combine(_host.Info.RootPath, ".veltevik-persist.json")
        : LocalCache.PropsFile(_host.Info.RootPath, _host.Info.RootPath, _host.Info.Uuid + ".persist", true);

    private static bool IsCb(DynValue v) => v != null && v.Type is DataType.Function or DataType.ClrFunction;
    private static bool IsCbAt(CallbackArguments args, int i) => args.TypeAt(i) is DataType.Function or DataType.ClrFunction;

    // ---- SI lifecycle (load-time deferral; ready-window call admission) ----

    private void Later(DynValue cb, params DynValue[] args) => _later.Add((cb, args));

    /// <summary>Bracket a synchronous load execution. Callbacks raised while
    /// deferral is active are queued; EndLoad delivers them when asked and
    /// clears the queue.</summary>
    public void BeginLoad()
    {
        _loading = true;
        _deferDepth = 0;
        _deferred.Clear();
        _calls.EnterScript();
    }

    public void EndLoad(bool deliver)
    {
        _loading = false;
        _deferDepth = 0;
        var pending = _deferred.ToArray();
        _deferred.Clear();
        if (deliver)
            foreach (var (cb, args) in pending)
            {
                SafeCall(cb, args);
            }
        _calls.LeaveScript();
    }

    /// <summary>Runs the work once the Lua state is ready (queued until then).</summary>
    private void OnLua(Action work) => _calls.TryRunWhenReady(work);

    /// <summary>Invoke a script callback, isolating script errors from the host.</summary>
    private void SafeCall(DynValue cb, params DynValue[] args)
    {
        if (!IsCb(cb) || _disposed) return;
        if (_loading && _deferDepth > 0)
        {
            _deferred.Add((cb, (DynValue[])args.Clone()));
            return;
        }
        // Admission goes through the call gate.
        DynValue cb2 = cb;
        DynValue[] copy = (DynValue[])args.Clone();
        _calls.TryRun(() =>
        {
            if (_disposed || _host.Script.IsDisposed) return;
            _callbackDepth++;
            try { _host.Script.Call(cb2, copy); }
            catch (Exception ex) { _host.Log.Add("callback: " + LuaDebugHub.Describe(ex)); LuaDebugHub.Report(ex); }
            finally { _callbackDepth--; }
        });
    }

    private DynValue LastFunction(CallbackArguments args)
    {
        for (int i = args.Count - 1; i >= 0; i--)
            if (IsCbAt(args, i)) return args[i];
        return DynValue.Nil;
    }
    // ---- helpers ----

    private IEnumerable<string> ArgStrings(CallbackArguments args, int start)
    {
        for (int i = start; i < args.Count; i++) yield return args[i].ToPrintString();
    }

    private DynValue LogCmd(string kind, string msg) { _host.Log.Add(kind + " " + msg); return DynValue.Nil; }

    private DynValue ToDyn(object? v)
    {
        if (v is double[] da) return ArrayTable(da.Select(x => DynValue.NewNumber(x)));
        if (v is float[] fa) return ArrayTable(fa.Select(x => DynValue.NewNumber(x)));
        if (v is int[] ia) return ArrayTable(ia.Select(x => DynValue.NewNumber(x)));
        if (v is Array arr) return ArrayTable(arr.Cast<object?>().Select(ToDyn));
        return v switch
        {
            null => DynValue.Nil,
            bool b => DynValue.NewBoolean(b),
            string s => DynValue.NewString(s),
            IConvertible c => DynValue.NewNumber(Convert.ToDouble(c, System.Globalization.CultureInfo.InvariantCulture)),
            _ => DynValue.FromObject(_host.Script, v)
        };
    }

    /// <summary>Element count N of a "FLOAT[N]"/"STRING[N]" declaration, else 0.</summary>
    private static int ArrayCount(string? type)
    {
        if (string.IsNullOrWhiteSpace(type)) return 0;
        string t = type.Trim();
        int open = t.IndexOf('[');
        return open > 0 && t.EndsWith("]") && int.TryParse(t[(open + 1)..^1], out int n) && n > 0 ? n : 0;
    }

    /// <summary>Lua array (1-based) from the given values.</summary>
    private DynValue ArrayTable(IEnumerable<DynValue> items)
    {
        var t = new Table(_host.Script);
        int i = 1;
        foreach (DynValue v in items) t[i++] = v;
        return DynValue.NewTable(t);
    }

    private static SkiaSharp.SKColor ParseColor(string? fill) => FxStyle.Color(fill);
}
