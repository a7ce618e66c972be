using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Aviation;

public static class DataCycleDates
{
    /// <summary>Unit-test clock; production uses UtcNow.</summary>
    public static Func<DateTimeOffset> Clock { get; set; } =
        () => DateTimeOffset.UtcNow;

    /// <summary>FAA NASR window for a canonical cycle id (YYMMDD, validated FAA schedule).</summary>
    public static Window FromCycleId(string cycle)
    {
        if (!DataCycleNotice.IsCycleId(cycle))
            return default;
        var eff = FaaCycles.FromId(cycle.Trim());
        if (eff is null)
            return default;
        return new Window(
            eff.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            eff.Value.AddDays(28)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>Normalize a stored date value: only yyyy-MM-dd dates and full timestamps are
    /// kept. Anything else is dropped, so an absent date renders as nothing.</summary>
    public static string? Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var t = raw.Trim();
        if (t.Length is < 10 or > 40)
            return null;
        if (DateTime.TryParseExact(
                t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return t;
        if (t.Contains('T') || t.Contains(':'))
        {
            if (t.Contains('-') && DateTimeOffset.TryParse(
                    t, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
                return t;
        }

        return null;
    }

    /// <summary>Parse an expiry value. A bare yyyy-MM-dd date becomes 09:01 UTC of that day;
    /// a full timestamp is read as UTC unless it carries its own offset.</summary>
    public static bool TryExpiry(string? text, out DateTimeOffset instant)
    {
        instant = default;
        var t = Clean(text);
        if (t is null)
            return false;
        if (t.Length == 10)
        {
            var d = DateTime.ParseExact(
                t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            instant = new DateTimeOffset(d.Year, d.Month, d.Day, 9, 1, 0, TimeSpan.Zero);
            return true;
        }

        return DateTimeOffset.TryParse(
            t, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out instant);
    }

    /// <summary>True iff the given clock is at or past the expiry instant.</summary>
    public static bool IsExpired(string? expires, DateTimeOffset utcNow) =>
        TryExpiry(expires, out var instant)
        && utcNow >= instant;

    /// <summary>Short day label ("Jun 18", or "Jun 18, 2027" outside the current year).</summary>
    public static string? FormatDay(string? isoInstant, DateTimeOffset utcNow)
    {
        if (!TryExpiry(isoInstant, out var instant))
            return null;
        var d = instant.UtcDateTime;
        var mon = d.ToString("MMM", CultureInfo.InvariantCulture);
        return d.Year == utcNow.UtcDateTime.Year
            ? $"{mon} {d.Day}"
            : $"{mon} {d.Day}, {d.Year}";
    }

    /// <summary>"effective"/"expires" out of an unlock envelope, null if absent.</summary>
    public static (string? Effective, string? Expires) UnlockDates(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null);
            return (
                Clean(Str(doc.RootElement, "effective")),
                Clean(Str(doc.RootElement, "expires")));
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>Feed current.json (written above the per-cycle folder): cycle + its dates.</summary>
    public static CurrentFile? ReadCurrentFile(string? path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            if (!doc.RootElement.TryGetProperty("cycle", out var cycle)
                || cycle.ValueKind != JsonValueKind.String)
                return null;
            var c = cycle.GetString()?.Trim();
            if (string.IsNullOrEmpty(c))
                return null;
            return new CurrentFile(
                c,
                Clean(Str(doc.RootElement, "effective")),
                Clean(Str(doc.RootElement, "expires")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Fill missing dates into an existing <c>current.json</c> of the same cycle;
    /// dates already present are never overwritten.</summary>
    public static void FillCurrent(
        string? path, string cycle, string? effective, string? expires)
    {
        if (!DataCycleNotice.IsCycleId(cycle))
            return;
        var eff = Clean(effective);
        var exp = Clean(expires);
        if (eff is null && exp is null)
            return;
        JsonObject node;
        try
        {
            if (!File.Exists(path))
                return;
            node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return;
        }

        if (!string.Equals(
                NodeString(node["cycle"])?.Trim(), cycle.Trim(), StringComparison.Ordinal))
            return;
        var changed = false;
        if (Clean(NodeString(node["effective"])) is null && eff is not null)
        {
            node["effective"] = eff;
            changed = true;
        }

        if (Clean(NodeString(node["expires"])) is null && exp is not null)
        {
            node["expires"] = exp;
            changed = true;
        }

        if (!changed)
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(path!)!);
        File.WriteAllText(path!, node.ToJsonString());
    }

    /// <summary>Fill missing dates into an existing entitlement.json; dates already present
    /// are never overwritten.</summary>
    public static void FillEntitlement(string path, string? effective, string? expires)
    {
        var eff = Clean(effective);
        var exp = Clean(expires);
        if (eff is null && exp is null)
            return;
        JsonObject node;
        try
        {
            if (!File.Exists(path))
                return;
            node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return;
        }

        var changed = false;
        if (Clean(NodeString(node["effective"])) is null && eff is not null)
        {
            node["effective"] = eff;
            changed = true;
        }

        if (Clean(NodeString(node["expires"])) is null && exp is not null)
        {
            node["expires"] = exp;
            changed = true;
        }

        if (changed)
            File.WriteAllText(path, node.ToJsonString());
    }

    /// <summary>
    /// The cycle and its dates. cycleDir = ".../navdata/260618"; instrumentRoot = the
    /// instrument folder (bundled current.json / per-cycle meta are read as a floor); the
    /// pack's own meta is the last file floor, and the FAA schedule fills whatever is still missing.
    /// </summary>
    public static Snapshot Resolve(
        string? cycleDir, VeltevikDataPack? pack, string? cycleHint, string? instrumentRoot = null)
    {
        try
        {
        var cycle = DataCycleNotice.IsCycleId(cycleHint) ? cycleHint!.Trim() : null;
        string? eff = null;
        string? exp = null;

        if (!string.IsNullOrWhiteSpace(cycleDir))
        {
            // Feed dirs: <devicelib>/navdata/<cycle>/
            var dir = cycleDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var navdata = Path.GetDirectoryName(dir);
            if (navdata is not null)
            {
                var feedCurrent = ReadCurrentFile(Path.Combine(navdata, "current.json"));
                if (cycle is null && feedCurrent is not null
                    && DataCycleNotice.IsCycleId(feedCurrent.Cycle))
                    cycle = feedCurrent.Cycle;
                if (feedCurrent is not null && cycle is not null
                    && string.Equals(feedCurrent.Cycle, cycle, StringComparison.Ordinal))
                {
                    eff = feedCurrent.Effective;
                    exp = feedCurrent.Expires;
                }
            }

            // Public cycle folder ("260618") under a library root — e.g. bundled
            // Instrument/resources/navdata: the cycle key when nothing else named one.
            if (cycle is null)
            {
                var dirName = Path.GetFileName(dir);
                if (DataCycleNotice.IsCycleId(dirName))
                    cycle = dirName.Trim();
            }

            Take(ReadPair(Path.Combine(dir, "entitlement.json")), ref eff, ref exp);
            Take(
                FirstMeta(
                    Path.Combine(dir, "meta.json"),
                    Path.Combine(dir, "meta.lua")),
                cycle, ref eff, ref exp, matchCycle: true);
        }

        // Instrument-root fallback.
        if (!string.IsNullOrWhiteSpace(instrumentRoot) && cycle is not null)
        {
            var navRoot = Path.Combine(instrumentRoot, "resources", "navdata");
            var bundled = ReadCurrentFile(Path.Combine(navRoot, "current.json"));
            if (bundled is not null
                && string.Equals(bundled.Cycle, cycle, StringComparison.Ordinal))
            {
                eff ??= bundled.Effective;
                exp ??= bundled.Expires;
            }

            Take(
                FirstMeta(
                    Path.Combine(navRoot, cycle, "meta.json"),
                    Path.Combine(navRoot, cycle, "meta.lua"),
                    Path.Combine(navRoot, "meta.json"),
                    Path.Combine(navRoot, "meta.lua")),
                cycle, ref eff, ref exp, matchCycle: true);
        }

        Take(ReadPackMeta(pack), cycle, ref eff, ref exp, matchCycle: true);

        // Last floor: the named cycle's own FAA schedule window.
        if (cycle is not null)
        {
            var fromCycle = FromCycleId(cycle);
            eff ??= fromCycle.Effective;
            exp ??= fromCycle.Expires;
        }

        return new Snapshot(cycle, eff, exp, IsExpired(exp, Clock()));
        }
        catch
        {
            return new Snapshot(null, null, null, false);
        }
    }

    /// <summary>Pull cycle/eff/exp out of meta text. Structural JSON first, then the known
    /// lua keys — never a blind scan.</summary>
    public static Meta ReadMetaText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return default;
        var head = text.TrimStart();
        if (head.StartsWith('{') || head.StartsWith('['))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var obj = doc.RootElement;
                    return new Meta(
                        Str(obj, "cycle"),
                        Clean(Str(obj, "eff") ?? Str(obj, "effective")),
                        Clean(Str(obj, "exp") ?? Str(obj, "expires")));
                }
            }
            catch
            {
                // lua tables are not JSON — the key scan runs below
            }
        }
        string? cycle = null, effT = null, expT = null;
        foreach (Match m in LuaField.Matches(text))
        {
            var key = m.Groups[1].Value;
            var value = m.Groups[2].Value;
            switch (key)
            {
                case "cycle":
                    cycle = value.Trim();
                    break;
                case "eff" or "effective":
                    effT = Clean(value);
                    break;
                case "exp" or "expires":
                    expT = Clean(value);
                    break;
            }
        }

        return new Meta(cycle, effT, expT);
    }

    /// <summary>Fill only the dates not yet filled.</summary>
    private static void Take(Meta meta, ref string? eff, ref string? exp)
    {
        eff ??= meta.Effective;
        exp ??= meta.Expires;
    }

    /// <summary>As <see cref="Take(Meta, ref string?, ref string?)"/>, but skips meta that
    /// names a different cycle when <paramref name="matchCycle"/> is set.</summary>
    private static void Take(
        Meta meta, string? cycle, ref string? eff, ref string? exp, bool matchCycle)
    {
        if (matchCycle
            && meta.Cycle is not null
            && cycle is not null
            && !string.Equals(meta.Cycle.Trim(), cycle, StringComparison.Ordinal))
            return;
        Take(meta, ref eff, ref exp);
    }

    private static Meta FirstMeta(params string[] paths)
    {
        foreach (var p in paths)
        {
            var m = ReadMetaFile(p);
            if (m.Effective is not null || m.Expires is not null || !string.IsNullOrWhiteSpace(m.Cycle))
                return m;
        }

        return default;
    }

    private static string? NodeString(JsonNode? node)
    {
        try
        {
            return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }
        catch
        {
            return null;
        }
    }

    private static Meta ReadMetaFile(string path)
    {
        try
        {
            if (!InstrumentFs.Exists(path))
                return default;
            return ReadMetaText(InstrumentFs.ReadAllText(path));
        }
        catch
        {
            return default;
        }
    }

    /// <summary>entitlement.json — {effective, expires}, no cycle key.</summary>
    private static Meta ReadPair(string path)
    {
        try
        {
            if (!File.Exists(path))
                return default;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return default;
            return new Meta(
                null,
                Clean(Str(doc.RootElement, "effective")),
                Clean(Str(doc.RootElement, "expires")));
        }
        catch
        {
            return default;
        }
    }

    /// <summary>The data pack's own meta file — the last file floor.</summary>
    private static Meta ReadPackMeta(VeltevikDataPack? pack)
    {
        if (pack is null)
            return default;
        // meta at the pack root, or under lib/
        foreach (var entry in new[] { "meta.json", "meta.lua", "lib/meta.json", "lib/meta.lua" })
        {
            try
            {
                if (!pack.Contains(entry))
                    continue;
                var meta = ReadMetaText(System.Text.Encoding.UTF8.GetString(pack.Read(entry)));
                if (meta.Effective is not null || meta.Expires is not null || meta.Cycle is not null)
                    return meta;
            }
            catch
            {
                // try the next entry
            }
        }

        return default;
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { } s && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : null;

    /// <summary>A cycle's NASR window: effective date and effective + 28 days.</summary>
    public readonly record struct Window(string Effective, string Expires);

    /// <summary>The resolved cycle, its dates, and whether it has expired.</summary>
    public readonly record struct Snapshot(
        string? Cycle, string? Effective, string? Expires, bool Expired);

    /// <summary>A feed current.json: which cycle (canonical folder key) and its dates.</summary>
    public sealed record CurrentFile(string Cycle, string? Effective, string? Expires);

    /// <summary>Dates lifted out of one piece of cycle meta; fields the piece didn't
    /// carry are null.</summary>
    public readonly record struct Meta(string? Cycle, string? Effective, string? Expires);

    /// <summary>meta.lua's known key = "value" fields; only these keys are read.</summary>
    private static readonly Regex LuaField = new(
        @"\b(cycle|eff|exp|effective|expires)\s*=\s*""([^""]*)""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
