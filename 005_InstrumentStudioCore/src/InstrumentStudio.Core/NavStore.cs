/*
 * Loads navaid, airport and runway records once, on first query, into an in-memory list of Fix
 * values and answers read-only queries against it: match on one property, ident to position,
 * nearest of a type, all of a type within a radius, and the named fix closest to a point. Ensure
 * picks the source: a path from an environment variable or nav.sqlite under local application
 * data, read through the native SQLite library; failing that, a same-named .json file, then a
 * sample file relative to the working directory. Each public query calls Ensure before reading the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>KNEEBOARD-DESIGN-SPEC-v4.md 6.5: &lt;ident field&gt;.PROPERTY(value).
/// A read-only navaid/airport/runway store: a local nav.sqlite when present,
/// else the user JSON export, else the checked-in sample. Nothing here writes or simulates.</summary>
public sealed class NavStore
{
    private readonly record struct Fix(string Type, string Ident, string Name, double Lat, double Lon, double Freq);

    private readonly List<Fix> _fixes = new();
    /// <summary>
    /// Set before any loading starts, so a load that fails or finds nothing is not retried and the
    /// store stays empty for its lifetime.
    /// </summary>
    private bool _loaded;

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)] string file, out nint db);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close(nint db);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(nint db, string sql, int n, out nint stmt, nint tail);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(nint stmt);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(nint stmt);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_column_text(nint stmt, int col);
    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern double sqlite3_column_double(nint stmt, int col);

    /// <summary>
    /// At most one row comes back. An unrecognised property compares against Ident. Both sides
    /// compare case-insensitively.
    /// </summary>
    public List<Dictionary<string, object>> Lookup(string type, string property, string value)
    { Ensure(); return _fixes.Where(f => Same(f.Type, type) && Same(Field(f, property), value)).Take(1).Select(Row).ToList(); }
    public bool TryIdent(string ident, out double lat, out double lon)
    {
        lat = lon = 0; if (string.IsNullOrWhiteSpace(ident)) return false; Ensure();
        // A fix at exactly 0,0 counts as having no position, because a missing JSON lat or lon
        // loads as 0. The first match in load order wins.
        foreach (var f in _fixes) if (Same(f.Ident, ident) && (f.Lat != 0 || f.Lon != 0)) { lat = f.Lat; lon = f.Lon; return true; }
        return false;
    }
    /// <summary>GAP-075: the fix ident nearest a point, for snapping a simulated
    /// fall to a named waypoint. 0.1 NM is tight enough that it only fires on a
    /// genuinely passed fix.</summary>
    public string NearestIdent(double lat, double lon, double maxNm = 0.1)
    {
        Ensure();
        // Only fixes inside a 0.05-degree box around the point reach MsfsFixMatch.Closest. That is
        // about 3 NM of latitude (0.05 × 60), which is well beyond the default maxNm. The box is
        // narrower in longitude away from the equator.
        var pts = new List<MsfsFixMatch.Place>();
        foreach (var f in _fixes)
            if (System.Math.Abs(f.Lat - lat) <= 0.05 && System.Math.Abs(f.Lon - lon) <= 0.05)
                pts.Add(new MsfsFixMatch.Place(f.Ident, f.Lat, f.Lon));
        return MsfsFixMatch.Closest(pts, lat, lon, maxNm);
    }
    /// <summary>GAP-020: nearest N facilities of a given type, for the on-screen selector.</summary>
    public List<Dictionary<string, object>> Nearest(string type, double lat, double lon, int max)
    {
        Ensure();
        // Each fix of the type is measured and sorted, so the cost grows with the whole list. A
        // max of zero or less still yields one row when any fix matches.
        return _fixes.Where(f => Same(f.Type, type))
            .Select(f => (f, d: Distance(lat, lon, f.Lat, f.Lon)))
            .OrderBy(x => x.d).Take(System.Math.Max(1, max)).Select(x => Row(x.f)).ToList();
    }
    /// <summary>Facilities of a type within nm of a point, for the staged
    /// fixture. Bounded count so one blind scan does not serialize the whole world.</summary>
    public List<Dictionary<string, object>> Radius(string type, double lat, double lon, double nm, int max)
    {
        Ensure();
        // Matches are taken in load order, not by distance. When more than max fixes are in range,
        // the rows are the first ones loaded, not the closest.
        return _fixes.Where(f => Same(f.Type, type) && Distance(lat, lon, f.Lat, f.Lon) <= nm)
            .Take(System.Math.Max(1, max)).Select(Row).ToList();
    }

    private void Ensure()
    {
        if (_loaded) return; _loaded = true;
        var shared = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SimulationInstruments");
        System.IO.Directory.CreateDirectory(shared);
        var path = System.Environment.GetEnvironmentVariable("VELTEVIK_NAV_DB");
        if (string.IsNullOrWhiteSpace(path)) path = System.IO.Path.Combine(shared, "nav.sqlite");
        // An explicit .json path skips SQLite and the fallbacks entirely.
        if (path.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)) { LoadJson(path); return; }
        // The sample file is used only when both the database and its sibling .json give no fixes.
        if (!LoadSqlite(path)) { LoadJson(System.IO.Path.ChangeExtension(path, ".json")); if (_fixes.Count == 0) LoadJson(System.IO.Path.GetFullPath(System.IO.Path.Combine("samples", "nav", "nav.json"))); }
    }
    private bool LoadSqlite(string path)
    {
        // Returns false, which starts the JSON fallback, when the file is absent or no platform
        // SQLite library can be loaded.
        if (!File.Exists(path) || !NativeLibrary.TryLoad(Library(), out _)) return false;
        if (sqlite3_open(path, out var db) != 0) return false;
        try
        {
            const string sql = "SELECT type, ident, name, lat, lon, freq FROM nav";
            // An nByte of -1 makes SQLite read the SQL up to its terminator. sqlite3_step
            // returning 100 (SQLITE_ROW) means another row is ready, so the loop ends on done or
            // on any error.
            if (sqlite3_prepare_v2(db, sql, -1, out var stmt, nint.Zero) != 0) return false;
            while (sqlite3_step(stmt) == 100) _fixes.Add(new Fix(Text(stmt, 0), Text(stmt, 1), Text(stmt, 2), sqlite3_column_double(stmt, 3), sqlite3_column_double(stmt, 4), sqlite3_column_double(stmt, 5)));
            sqlite3_finalize(stmt); return true;
        }
        finally { sqlite3_close(db); }
    }
    private void LoadJson(string path)
    {
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
        foreach (var item in doc.RootElement.EnumerateArray()) _fixes.Add(new Fix(Get(item, "type"), Get(item, "ident"), Get(item, "name"), Num(item, "lat"), Num(item, "lon"), Num(item, "freq")));
    }
    /// <summary>
    /// Numbers are formatted with the invariant culture and compared as text, so a lat stored as
    /// 59.5 matches "59.5" but not "59.50".
    /// </summary>
    private static string Field(Fix f, string property) => property.ToUpperInvariant() switch { "NAME" => f.Name, "LATITUDE" or "LAT" => f.Lat.ToString(CultureInfo.InvariantCulture), "LON" or "LONGITUDE" => f.Lon.ToString(CultureInfo.InvariantCulture), "FREQ" or "FREQUENCY" => f.Freq.ToString(CultureInfo.InvariantCulture), _ => f.Ident };
    private static Dictionary<string, object> Row(Fix f) => new() { ["type"] = f.Type, ["ident"] = f.Ident, ["name"] = f.Name, ["lat"] = f.Lat, ["lon"] = f.Lon, ["freq"] = f.Freq };
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Get(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : "";
    /// <summary>
    /// A missing or non-numeric field loads as 0, which TryIdent then treats as an unknown
    /// position.
    /// </summary>
    private static double Num(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.TryGetDouble(out var d) ? d : 0;
    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine great-circle distance from degree inputs. Min(1, …) keeps rounding from
        // pushing Asin outside its domain. The result is what Nearest sorts by and Radius compares
        // with nm.
        double dLat = (lat2 - lat1) * System.Math.PI / 180, dLon = (lon2 - lon1) * System.Math.PI / 180; double a = System.Math.Sin(dLat / 2) * System.Math.Sin(dLat / 2) + System.Math.Cos(lat1 * System.Math.PI / 180) * System.Math.Cos(lat2 * System.Math.PI / 180) * System.Math.Sin(dLon / 2) * System.Math.Sin(dLon / 2);
        return 6880.13 * System.Math.Asin(System.Math.Min(1, System.Math.Sqrt(a)));
    }
    private static string Text(nint stmt, int col) { var p = sqlite3_column_text(stmt, col); return p == nint.Zero ? "" : (Marshal.PtrToStringUTF8(p) ?? ""); }
    /// <summary>
    /// Each platform's file name is probed only in LoadSqlite. The DllImport declarations name
    /// "sqlite3" throughout.
    /// </summary>
    private static string Library() => OperatingSystem.IsWindows() ? "sqlite3" : OperatingSystem.IsMacOS() ? "libsqlite3.dylib" : "libsqlite3.so.0";
}
