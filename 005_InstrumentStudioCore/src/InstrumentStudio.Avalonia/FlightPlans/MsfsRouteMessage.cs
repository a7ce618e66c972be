using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core.FlightPlans;

// Builds and reads the bridge's route messages: the outgoing load, the
// bridge's acknowledgement of it, and the EFB's active route read back.
public static class MsfsRouteMessage
{
    public const string Load = "VELTEVIK_ROUTE_LOAD";
    public const string Ack = "VELTEVIK_ROUTE_ACK";
    public const string Efb = "VELTEVIK_ROUTE_EFB";

    // The Send ids the bridge answers on: routes, and flight-plan documents.
    public const int RecvId = 43;
    public const int RecvIdDocs = 44;

    // The Garmin plan -> the bridge's message. Only fixes with a position
    // travel; the first and last are the endpoints.
    public static string ToJson(GarminFpl plan)
    {
        var fixes = plan.Points.Where(p => p.HasPosition).ToList();
        var dep = fixes.Count > 0 ? fixes[0].Ident : "";
        var dest = fixes.Count > 0 ? fixes[^1].Ident : "";
        var inner = fixes.Count > 2
            ? fixes.Skip(1).Take(fixes.Count - 2).ToArray() : Array.Empty<GarminPoint>();

        var body = new LoadBody(dep, dest, inner.Select(p => new Fix(
            p.Ident, p.Lat!.Value, p.Lon!.Value, p.Type ?? "")).ToArray());
        // camelCase, so the bridge reads departure, destination, enroute, lat, lon.
        return JsonSerializer.Serialize(body, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        });
    }

    /// <summary>
    /// The EFB's active route as the bridge reports it, read into a plan: the
    /// departure, the enroute fixes, then the destination. Null when the reply
    /// is empty, not JSON, or holds no fix.
    /// </summary>
    public static MsfsRoute.Plan? ParseEfb(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var plan = new MsfsRoute.Plan { Source = MsfsRoute.PlanSource.Efb };

            // Blank idents are skipped, and a fix repeated back to back is kept once.
            void Add(string ident, double lat, double lon)
            {
                ident = MsfsRoute.StripAtc(ident);
                if (ident.Length == 0) return;
                if (plan.Fixes.Count > 0
                    && plan.Fixes[^1].Ident.Equals(ident, StringComparison.OrdinalIgnoreCase)) return;
                plan.Fixes.Add(new MsfsRoute.Fix { Ident = ident, Lat = lat, Lon = lon });
            }

            Add(Text(root, "departure"), 0, 0);
            if (root.TryGetProperty("enroute", out var enroute) && enroute.ValueKind == JsonValueKind.Array)
            {
                foreach (var fix in enroute.EnumerateArray())
                    Add(Text(fix, "ident"), Num(fix, "lat"), Num(fix, "lon"));
            }
            Add(Text(root, "destination"), 0, 0);

            if (plan.Fixes.Count == 0) return null;
            plan.Count = plan.Fixes.Count;
            plan.Dest = plan.Count > 1 ? plan.Count - 1 : -1;
            return plan;
        }
        catch (JsonException) { return null; }
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.TryGetDouble(out var n) ? n : 0;

    // One fix of the outgoing load. Its field names, JSON-cased in ToJson, are
    // what the bridge reads off the message.
    public sealed record Fix(string Ident, double Lat, double Lon, string Type);

    // The whole outgoing load. Departure and Destination are the endpoints and
    // Enroute the fixes in between.
    public sealed record LoadBody(string Departure, string Destination, Fix[] Enroute);

    /// <summary>The bridge's account of a load: whether it succeeded, the step it reached, and any detail.</summary>
    public sealed record AckBody(bool Ok, string Step, string Detail);

    /// <summary>
    /// Reads the bridge's acknowledgement of a load. Null when the reply is
    /// empty or not JSON.
    /// </summary>
    public static AckBody? ParseAck(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            var step = root.TryGetProperty("step", out var s) ? s.GetString() ?? "" : "";
            var detail = root.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : "";
            return new AckBody(ok, step, detail);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Whether the route the EFB is holding now is the one that was sent -
    /// the same fixes, in the same order. The comparison is by ident,
    /// ignoring case; an empty wanted list never matches.
    /// </summary>
    public static bool SameFixes(IReadOnlyList<string> wanted, IReadOnlyList<string> got)
    {
        if (wanted.Count == 0 || wanted.Count != got.Count) return false;
        for (var i = 0; i < wanted.Count; i++)
            if (!wanted[i].Equals(got[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// The read-back line the studio logs once the EFB's route is known: the
    /// route the EFB holds, and whether that is the plan it asked for.
    /// </summary>
    public static string ReadBack(
        IReadOnlyList<string> wanted, IReadOnlyList<string> got)
    {
        var plan = string.Join(" ", wanted);
        var efb = got.Count == 0 ? "(empty)" : string.Join(" ", got);
        return SameFixes(wanted, got)
            ? "EFB route read back matches: " + efb + "."
            : "EFB route read back does not match yet. Wanted " + plan + "; the EFB route was " + efb + ".";
    }
}

/// <summary>
/// The studio's bounded wait for the EFB's account of what it holds: it keeps
/// noting changes only for a while after asking. Every method takes the clock.
/// </summary>
public sealed class EfbReadBack
{
    private string[]? _wanted;
    private string _seen = "";
    private DateTimeOffset _until;
    private bool _gaveUp;

    /// <summary>How long the studio watches the EFB after asking.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public bool Pending => _wanted != null;

    public void Expect(IReadOnlyList<string> idents, DateTimeOffset now)
    {
        _wanted = idents.ToArray();
        _seen = "";
        _until = now + Timeout;
        _gaveUp = false;
    }

    /// <summary>
    /// What to log from what the EFB reports: the read-back line on a change,
    /// then one give-up line if the EFB never says - and nothing more. Null
    /// for no pending ask, an unchanged read, or after the give-up.
    /// </summary>
    public string? Note(IReadOnlyList<string> got, DateTimeOffset now)
    {
        if (_wanted == null) return null;
        if (now > _until)
        {
            var line = _gaveUp ? null
                : "EFB route read back gave up after " + (int)Timeout.TotalSeconds + "s. "
                  + MsfsRouteMessage.ReadBack(_wanted, got);
            _gaveUp = true;
            _wanted = null;
            return line;
        }
        if (MsfsRouteMessage.SameFixes(_wanted, got))
        {
            var back = MsfsRouteMessage.ReadBack(_wanted, got);
            _wanted = null;
            return back;
        }
        var text = string.Join(" ", got);
        if (text == _seen) return null;
        _seen = text;
        return MsfsRouteMessage.ReadBack(_wanted, got);
    }
}

/// <summary>
/// What a button reports once the bridge's account of a load is known.
/// </summary>
public static class MsfsBridgeReply
{
    /// <summary>How long a button waits for the bridge's account of a load.</summary>
    public static readonly TimeSpan AckWait = TimeSpan.FromSeconds(2);

    /// <summary>The idents of the plan's positioned fixes, space-separated.</summary>
    public static string Idents(GarminFpl plan) =>
        string.Join(" ",
            plan.Points.Where(p => p.HasPosition && !string.IsNullOrWhiteSpace(p.Ident))
                .Select(p => p.Ident.Trim()));

    /// <summary>
    /// The status a load leaves behind once the bridge has had its say: the
    /// confirmed route, or the send's own line marked as unconfirmed.
    /// </summary>
    public static string Format(string saved, string idents, bool waited, MsfsRouteMessage.AckBody? ack)
    {
        if (!waited) return saved;  // the send failed; its own line said so
        return ack is { Ok: true } && idents.Length > 0
            ? "OK Loaded into MSFS 2024: " + idents
            : saved.TrimEnd() + " MSFS 2024 did not confirm";
    }
}
