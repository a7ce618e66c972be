using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.VELTEVIKApi;

namespace InstrumentStudio.Core;

/// <summary>
/// Translation table settings.
///
/// A source script keeps its calls (name, kind and branching) as written.
/// A table only attaches simulator-side settings: name, unit, scale, sign and offset.
///
/// Rows are stored per direction:
///   to-msfs:   X-Plane name -> MSFS name / unit / scale / sign / offset
///   to-xplane: MSFS name -> X-Plane name / unit / scale / sign / offset
///
/// Defaults come from MsfsXPlaneMap. The .xlate.json file beside the dataref overrides
/// holds only explicit differences from those defaults.
/// </summary>
public static class MsfsRows
{
    // --- Stored format ---------------------------------------------------------
    // Only differences from the default suggestions are saved.

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public const string ToMsfs = "to-msfs";
    public const string ToXPlane = "to-xplane";

    public sealed class SavedRow
    {
        // Source kinds by direction:
        //   ToMsfs:   read / write / command
        //   ToXPlane: msfs-read / msfs-write / msfs-event
        public string Key { get; set; } = "";
        public string Direction { get; set; } = "";
        public string Kind { get; set; } = "read";
        // All partial overrides are nullable. Only explicit edits write values here.
        public string? Other { get; set; }
        public string? Unit { get; set; }
        public double? Scale { get; set; }
        public double? Offset { get; set; }
        public int? Sign { get; set; }
    }

    private sealed class FileDto
    {
        public List<SavedRow> Rows { get; set; } = new();
    }

    public static string? FileFor(string uuid)
    {
        var pd = DatarefOverrides.FileFor(uuid);
        return pd == null ? null : Path.Combine(Path.GetDirectoryName(pd)!, Path.GetFileNameWithoutExtension(pd) + ".xlate.json");
    }

    public static List<SavedRow> Load(string uuid)
    {
        TryLoad(uuid, out var rows);
        return rows;
    }

    private static bool TryLoad(string uuid, out List<SavedRow> rows)
    {
        rows = new List<SavedRow>();
        var path = FileFor(uuid);
        if (path == null || !File.Exists(path)) return true;
        try { rows = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOpts)?.Rows ?? new List<SavedRow>(); return true; }
        catch { return false; }
    }

    public static void Save(string uuid, IReadOnlyList<SavedRow> rows)
    {
        var path = FileFor(uuid);
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var dtos = rows.Where(r => !string.IsNullOrWhiteSpace(r.Key)).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(new FileDto { Rows = dtos }, JsonOpts) + Environment.NewLine);
    }

    /// Clear all overrides so the row falls back to its defaults.
    public static void ClearFields(SavedRow row)
    { row.Other = null; row.Unit = null; row.Scale = null; row.Offset = null; row.Sign = null; }

    /// Resolve translation rows for the script calls (and datarefs.json bindings) of one direction.
    /// Saved rows of the other direction are kept; rows of this direction are replaced by the resolved ones and saved.
    public static Result Ensure(string uuid, string instrument,
        IEnumerable<(string name, string content)> files, string direction, bool connected,
        string? root = null, Func<string, string, string, Suggestion?>? suggest = null)
    {
        var result = new Result();
        if (!connected) return result;
        var analysis = MsfsTranslate.Analyze(files);
        // Bindings from datarefs.json count as calls too.
        if (!string.IsNullOrWhiteSpace(root)) AddDatarefTable(analysis, root);
        var loaded = TryLoad(uuid, out var saved);
        Func<string, string, string, Suggestion?> sug = suggest ?? DefaultSuggest;
        result.Rows.AddRange(Resolve(analysis, direction, saved, sug, instrument, result.Log));
        var file = saved.Where(s => !string.Equals(s.Direction, direction, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var row in result.Rows)
        {
            var old = saved.FirstOrDefault(s => Same(s, direction, row.Key));
            file.Add(old ?? new SavedRow { Key = row.Key, Direction = direction, Kind = row.Kind });
            if (old != null && string.IsNullOrWhiteSpace(old.Kind)) old.Kind = row.Kind;
        }
        if (loaded) Save(uuid, file);
        foreach (var line in result.Log) LaunchTimer.Log(line);
        return result;
    }

    /// <summary>
    /// List saved translation rows merged with their default suggestions.
    /// Nothing is added or saved.
    /// </summary>
    public static List<Resolved> Show(string uuid, Func<string, string, string, Suggestion?>? suggest = null)
    {
        Func<string, string, string, Suggestion?> sug = suggest ?? DefaultSuggest;
        var list = new List<Resolved>();
        foreach (var row in Load(uuid))
        {
            var s = sug(row.Direction, row.Kind, row.Key);
            list.Add(Merge(row, s));
        }
        return list;
    }

    /// <summary>
    /// Group the calls of one direction by name and resolve each group into a row,
    /// skipping branched calls and names whose other side is already declared.
    /// </summary>
    public static List<Resolved> Resolve(MsfsTranslate.Analysis analysis, string direction,
        IReadOnlyList<SavedRow> saved, Func<string, string, string, Suggestion?> suggest,
        string instrument, ICollection<string> log)
    {
        var list = new List<Resolved>();
        var label = direction == ToXPlane ? "X-Plane translation" : "MSFS translation";
        var who = string.IsNullOrWhiteSpace(instrument) ? "instrument" : instrument;
        if (analysis.OptOut)
        {
            log.Add(label + " " + who + ": off (sim_translate(false))");
            return list;
        }
        var wanted = direction == ToXPlane
            ? new[] { "msfs-read", "msfs-write", "msfs-event" }
            : new[] { "read", "write", "command" };
        foreach (var group in analysis.Calls.Where(c => wanted.Contains(c.Kind)).GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            var name = group.Key;
            var kind = StoreKind(group.Select(c => c.Kind));
            var prefix = label + " " + who + " " + kind + " " + name;
            if (group.All(c => c.Branched))
            {
                log.Add(prefix + ": off (sim_active branch)");
                continue;
            }
            if (direction == ToMsfs && analysis.BoundXpl.Contains(name))
            {
                log.Add(prefix + ": off (MSFS side already declared)");
                continue;
            }
            if (direction == ToXPlane && analysis.BoundFs.Contains(name))
            {
                log.Add(prefix + ": off (X-Plane side already declared)");
                continue;
            }
            var sug = suggest(direction, kind is "command" or "event" ? kind : "read", name);
            if (direction == ToMsfs && sug != null && analysis.Calls.Any(c =>
                    !c.Branched && c.Kind.StartsWith("msfs-", StringComparison.Ordinal)
                    && string.Equals(c.Name, sug.Other, StringComparison.OrdinalIgnoreCase)))
            {
                log.Add(prefix + ": off (MSFS side already declared)");
                continue;
            }
            if (direction == ToXPlane && sug != null && analysis.Calls.Any(c =>
                    !c.Branched && (c.Kind is "read" or "write" or "command")
                    && string.Equals(c.Name, sug.Other, StringComparison.OrdinalIgnoreCase)))
            {
                log.Add(prefix + ": off (X-Plane side already declared)");
                continue;
            }
            var row = saved.FirstOrDefault(s => Same(s, direction, name))
                ?? new SavedRow { Key = name, Direction = direction, Kind = kind };
            var resolved = Merge(row, sug);
            resolved.Kind = kind;
            resolved.Direction = direction;
            resolved.Key = name;
            log.Add(resolved.Unmapped ? prefix + ": unmapped" : prefix + ": on (" + resolved.Other + ")");
            list.Add(resolved);
        }
        return list;
    }

    /// <summary>One translation row: the saved row merged with its default suggestion.</summary>
    public sealed class Resolved
    {
        public string Key = "", Direction = ""; public string Kind = "read";
        // Resolved current values. DefaultXyz are the suggested defaults, and Xyz equals the default when not overridden.
        public string Other = "", Unit = "", DefaultOther = "", DefaultUnit = "";
        public double Scale = 1.0, Offset, DefaultScale = 1.0, DefaultOffset;
        public int Sign = 1, DefaultSign = 1;
        // What to do with the value: "value", "write" or "command".
        public string Action = "value";
        public bool Unmapped, Writable; public string? WriteEvent; public bool RepeatArray;
        public bool OtherOverridden => SavedDiff(Other, DefaultOther);
        public bool UnitOverridden => SavedDiff(Unit, DefaultUnit);
        public bool ScaleOverridden => Scale != DefaultScale;
        public bool OffsetOverridden => Offset != DefaultOffset;
        public bool SignOverridden => Sign != DefaultSign;
    }

    public sealed class Result
    {
        public List<Resolved> Rows { get; } = new();
        public List<string> Log { get; } = new();
    }

    // --- Default suggestions from the MSFS/X-Plane map -------------------------

    public sealed class Suggestion
    {
        public string Other = "", Unit = "";
        public double Scale = 1.0, Offset;
        public bool Writable; public string? WriteEvent; public bool RepeatArray;
        public int Sign = 1; public string Action = "value";
    }

    public static Suggestion? DefaultSuggest(string direction, string kind, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (direction == ToMsfs)
        {
            // Key is an X-Plane name.
            if (kind == "command")
            {
                if (!MsfsXPlaneMap.TryCommand(key, out var c)) return null;
                return new Suggestion { Other = c.Event, Action = "command", Sign = 1 };
            }
            if (!MsfsXPlaneMap.TryRead(key, out var m)) return null;
            return FromMap(m, simVarIsOther: true);
        }
        if (kind == "event" || kind == "command")
        {
            var command = MsfsXPlaneMap.Commands.FirstOrDefault(c => c.Event.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(command.Command)) return new Suggestion { Other = command.Command, Action = "command", Sign = 1 };
            var map = MsfsXPlaneMap.Reads.FirstOrDefault(r => string.Equals(r.WriteEvent, key, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(map.Dataref)) return null;
            var suggestion = FromMap(map, simVarIsOther: false); suggestion.Action = "write"; suggestion.Writable = true; return suggestion;
        }
        var read = MsfsXPlaneMap.Reads.FirstOrDefault(r => r.SimVar.Equals(key, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrEmpty(read.Dataref) ? null : FromMap(read, simVarIsOther: false);
    }

    private static Suggestion FromMap(MsfsXPlaneMap.ReadMap map, bool simVarIsOther)
        => new()
        {
            Other = simVarIsOther ? map.SimVar : map.Dataref,
            Unit = map.Unit, Scale = map.Scale, Offset = map.Offset,
            Sign = 1, Writable = map.Writable, WriteEvent = map.WriteEvent, RepeatArray = map.RepeatArray,
        };

    // --- Merge (the single flow that decides the current values of a row) -------

    private static Resolved Merge(SavedRow saved, Suggestion? sug)
    {
        var r = new Resolved
        {
            Key = saved.Key, Direction = saved.Direction,
            Kind = string.IsNullOrWhiteSpace(saved.Kind) ? "read" : saved.Kind,
            DefaultOther = sug?.Other ?? "", DefaultUnit = sug?.Unit ?? "",
            DefaultScale = sug?.Scale ?? 1.0, DefaultOffset = sug?.Offset ?? 0.0,
            DefaultSign = sug == null || sug.Sign == 0 ? 1 : sug.Sign,
            Writable = sug?.Writable ?? false, WriteEvent = sug?.WriteEvent, RepeatArray = sug?.RepeatArray ?? false,
            Action = sug?.Action ?? "value",
        };
        r.Other = string.IsNullOrWhiteSpace(saved.Other) ? r.DefaultOther : saved.Other!;
        r.Unit = saved.Unit ?? r.DefaultUnit;
        r.Scale = saved.Scale ?? r.DefaultScale;
        r.Offset = saved.Offset ?? r.DefaultOffset;
        r.Sign = saved.Sign == null || saved.Sign == 0 ? r.DefaultSign : saved.Sign.Value;
        r.Unmapped = sug == null && string.IsNullOrWhiteSpace(saved.Other);
        if (sug == null && !string.IsNullOrWhiteSpace(saved.Other))
            r.Action = r.Kind is "event" or "command" ? "command" : "value";
        return r;
    }

    public static SavedRow Capture(Resolved row) => new()
    {
        Key = row.Key, Direction = row.Direction, Kind = row.Kind,
        Other = row.OtherOverridden ? row.Other : null,
        Unit = row.UnitOverridden ? row.Unit : null,
        Scale = row.ScaleOverridden ? row.Scale : null,
        Offset = row.OffsetOverridden ? row.Offset : null,
        Sign = row.SignOverridden ? row.Sign : null,
    };

    // --- Value conversion (preview/evaluation) ---------------------------------

    /// Apply the settings to convert a read value into an X-Plane value.
    public static double ApplyToXPlane(Resolved row, double msfs)
        => (msfs * row.Scale + row.Offset) * SignOf(row.Sign);

    /// Apply the settings to write an X-Plane value into MSFS.
    public static double ApplyToMsfs(Resolved row, double xplane)
    {
        var sign = SignOf(row.Sign);
        var value = xplane / sign;
        return row.Scale != 0 ? (value - row.Offset) / row.Scale : value - row.Offset;
    }

    /// <summary>
    /// Build the value passed to X-Plane from an MSFS value and the X-Plane field type.
    /// Integer types get a rounded int; with RepeatArray, an array type gets the value in every element.
    /// </summary>
    public static object BoxXPlane(Resolved row, double msfs, string? xplaneType)
    {
        var value = ApplyToXPlane(row, msfs);
        var count = MsfsTranslate.ArrayCount(xplaneType);
        var type = (xplaneType ?? "").Trim().ToUpperInvariant();
        var bracket = type.IndexOf('[');
        if (bracket >= 0) type = type[..bracket];
        var integer = type is "INT" or "INTEGER";
        if (row.RepeatArray && count > 1)
        {
            if (integer)
            {
                var ints = new int[count];
                Array.Fill(ints, (int)Math.Round(value));
                return ints;
            }
            var values = new double[count];
            Array.Fill(values, value);
            return values;
        }
        return integer ? (object)(int)Math.Round(value) : value;
    }

    /// Convert units. Only temperatures are converted; other units pass through unchanged.
    /// If there is no unit name, pass the value through unchanged.
    public static double ConvertUnit(double value, string fromUnit, string toUnit)
    {
        if (string.IsNullOrWhiteSpace(fromUnit) || string.IsNullOrWhiteSpace(toUnit)) return value;
        if (fromUnit.Equals(toUnit, StringComparison.OrdinalIgnoreCase)) return value;
        if (!IsTemperature(fromUnit) || !IsTemperature(toUnit)) return value;
        return FromCelsius(ToCelsius(value, fromUnit), toUnit);
    }

    public static bool IsTemperature(string unit)
    {
        var u = unit.Trim().ToLowerInvariant();
        return u is "celsius" or "fahrenheit" or "rankine" or "kelvin" or "c" or "f";
    }

    private static double ToCelsius(double value, string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "fahrenheit" or "f" => (value - 32.0) * 5.0 / 9.0,
        "rankine" => (value - 491.67) * 5.0 / 9.0,
        "kelvin" => value - 273.15,
        _ => value,
    };

    private static double FromCelsius(double celsius, string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "fahrenheit" or "f" => celsius * 9.0 / 5.0 + 32.0,
        "rankine" => celsius * 9.0 / 5.0 + 491.67,
        "kelvin" => celsius + 273.15,
        _ => celsius,
    };

    private static int SignOf(int sign) => sign >= 0 ? 1 : -1;

    private static bool SavedDiff(string? value, string? fallback)
        => !string.Equals(value ?? "", fallback ?? "", StringComparison.Ordinal);

    private static bool Same(SavedRow row, string direction, string key)
        => string.Equals(row.Direction, direction, StringComparison.OrdinalIgnoreCase) && string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase);

    private static string StoreKind(IEnumerable<string> kinds)
    {
        var list = kinds.ToList();
        if (list.Contains("command")) return "command";
        if (list.Contains("msfs-event")) return "event";
        if (list.Contains("write") || list.Contains("msfs-write")) return "write";
        return "read";
    }

    /// <summary>
    /// Add bindings from datarefs.json to analysis.
    /// Names containing '/' are X-Plane datarefs; the rest are MSFS names.
    /// </summary>
    private static void AddDatarefTable(MsfsTranslate.Analysis analysis, string root)
    {
        DatarefTable table;
        try { table = DatarefTable.Load(root); }
        catch { return; }
        foreach (var b in table.Bindings)
        {
            if (string.IsNullOrWhiteSpace(b.Dataref)) continue;
            if (b.Dataref.Contains('/'))
                analysis.AddRaw(b.IsRead ? "read" : "write", b.Dataref, "datarefs.json");
            else
                analysis.AddRaw(b.IsRead ? "msfs-read" : "msfs-write", b.Dataref, "datarefs.json");
        }
    }

    public static List<(string name, string content)> ReadScripts(string root)
    {
        var list = new List<(string name, string content)>();
        try
        {
            if (!Directory.Exists(root)) return list;
            foreach (var file in Directory.EnumerateFiles(root, "*.lua", SearchOption.AllDirectories).Take(200))
            {
                if (file.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Any(p => p == "bin" || p == "obj")) continue;
                try { list.Add((Path.GetFileName(file), File.ReadAllText(file))); } catch { }
            }
        }
        catch { }
        return list;
    }
}
