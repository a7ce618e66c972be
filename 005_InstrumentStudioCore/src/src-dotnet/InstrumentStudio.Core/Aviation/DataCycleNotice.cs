using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// Tells the app when the aviation data you have installed no longer matches what the
/// server publishes, and says so where people will actually see it: the main menu and a
/// banner above it. The notice is built from the public status file and each installed
/// product's <c>current.json</c> pointer, with its entitlement and meta caches.
///
/// The installed cycle's own <c>effective</c> / <c>expires</c> pair comes from what its
/// folder recorded, then from the published status pair when the cycle is the live one;
/// the <strong>next</strong> cycle's date comes from the published status (DC-3815, DC-3902).
///
/// It says nothing when there is nothing worth saying — nothing installed, or every install
/// on the newest cycle and none expired.
/// </summary>
public static partial class DataCycleNotice
{
    /// <summary>How often a running app re-checks. The publish runs daily.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromHours(6);

    /// <summary>Opts this session out of the automatic check (DC-3909).</summary>
    public static bool AutoCheckDisabled
        => Environment.GetEnvironmentVariable("VELTEVIK_NO_DATA_CHECK") == "1";

    /// <summary>One HttpClient for the whole app — a fresh one per check is a fresh
    /// connection handshake the check does not need to spend (DC-4129). Pooled
    /// connections are kept short-lived and a request times out after 20 seconds.</summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
    })
    { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Nothing to say: no menu row, no banner.</summary>
    public static Notice Quiet { get; } = new(false, null, null);

    /// <summary>
    /// The main menu row, newer-data case — menu width (DC-4134). The validity line becomes
    /// the banner above the menu; this row carries the rest.
    /// </summary>
    public static string NewerMenu(string cycle) =>
        "New aviation data available (cycle " + cycle + ")";

    /// <summary>The banner line: a cycle above what is installed.</summary>
    public static string NewerLine(string cycle) =>
        "New aviation data is available (cycle " + cycle + "). Get it from the main menu: Account > Set up aviation data.";

    /// <summary>The banner line: installed data whose dates have run out.</summary>
    public static string ExpiredLine(string when) =>
        "Your aviation data expired on " + when + ". Get the new cycle from the main menu: Account > Set up aviation data.";

    /// <summary>The banner line: the effective date of a newer published cycle.</summary>
    public static string NextLine(string cycle, string when) =>
        "Cycle " + cycle + " takes effect on " + when + ".";

    /// <summary>A canonical cycle id: the FAA schedule's YYNN form, naming a cycle that exists.</summary>
    public static bool IsCycleId(string? cycle)
        => !string.IsNullOrWhiteSpace(cycle) && FaaCycles.FromId(cycle.Trim()) is not null;

    /// <summary>
    /// Both cycles, in their dot form — published above what is installed, compared in an
    /// order that never parses a number: the canonical dot ids run in one fixed direction,
    /// so a string comparison is a date comparison.
    /// </summary>
    public static bool IsNewer(string published, string installed)
        => IsCycleId(published) && IsCycleId(installed)
           && string.CompareOrdinal(published.Trim(), installed.Trim()) > 0;

    // --- reading the public status ------------------------------------

    /// <summary>Parse the public status body into the pair the status file carries;
    /// null when the body is not the JSON object the store serves.</summary>
    public static Status? TryParse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;
            return new Status(
                Text(root, "currentCycle"),
                DataCycleDates.Clean(Text(root, "currentEffective")),
                DataCycleDates.Clean(Text(root, "currentExpires")),
                Text(root, "nextCycle"),
                DataCycleDates.Clean(Text(root, "nextEffective")),
                Text(root, "source"));
        }
        catch { return null; }
    }

    // --- reading what is installed ------------------------------------

    /// <summary>
    /// Every product folder under <c>{Root}/data/</c> that has a cycle installed, one
    /// pointer read each, with the dates the pointer recorded, completed from the cycle's
    /// entitlement and meta caches where the pointer is silent.
    /// </summary>
    public static IReadOnlyList<Installed> ReadInstalled(string? root = null)
    {
        root ??= FaaCycleSettings.Root;
        var dataDir = Path.Combine(root, "data");
        if (!Directory.Exists(dataDir)) return Array.Empty<Installed>();

        // A conflicting folder (two spellings of one id on disk) takes the entry of the
        // newer cycle — and of the two, one that actually has dates.
        var best = new Dictionary<string, Installed>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in Directory.EnumerateDirectories(dataDir))
        {
            try
            {
                var folder = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(folder)) continue;
                var pointer = DataCycleDates.ReadCurrentFile(Path.Combine(dir, "current.json"));
                if (pointer is null || !IsCycleId(pointer.Cycle)) continue;

                var effective = pointer.Effective;
                var expires = pointer.Expires;
                FillDates(Path.Combine(dir, pointer.Cycle, "entitlement.json"), ref effective, ref expires);
                FillMeta(Path.Combine(dir, pointer.Cycle), pointer.Cycle, ref effective, ref expires);
                var kind = KindOf(folder);
                var row = new Installed(kind, pointer.Cycle.Trim(), effective, expires);
                if (!best.TryGetValue(kind, out var had) || Prefer(row, had)) best[kind] = row;
            }
            catch { }
        }
        return best.Values.OrderBy(v => v.Kind, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // --- the decision -------------------------------------------------

    /// <summary>The whole decision, given the status file, what is installed, and now.</summary>
    public static Notice Evaluate(Status status, IReadOnlyList<Installed> installed, DateTimeOffset utcNow)
    {
        var cycle = IsCycleId(status.CurrentCycle) ? status.CurrentCycle.Trim() : null;

        var newer = installed.Any(p => IsCycleId(p.Cycle) && cycle is not null && IsNewer(cycle!, p.Cycle));
        return Build(status, cycle, newer, EarliestExpiry(status, installed, utcNow), utcNow);
    }

    /// <summary>Build the notice — menu width (DC-4134). The menu row carries the
    /// validity <strong>only</strong> when nothing newer is published. Whenever a newer
    /// cycle <em>is</em> published, the validity line is the banner above the menu, and
    /// the menu row carries "New aviation data available (cycle X)" instead.</summary>
    private static Notice Build(Status status, string? published, bool newer, string? expiredOn, DateTimeOffset utcNow)
    {
        if (!newer && expiredOn is null) return Quiet;

        // The next cycle is worth a line when it is published with a date — but not when it
        // is the very cycle already named as published, which would say the same thing twice.
        string? nextLine = null;
        if (IsCycleId(status.NextCycle))
        {
            var nextDay = DataCycleDates.FormatDay(status.NextEffective, utcNow);
            if (nextDay is not null && (published is null ||
                !string.Equals(status.NextCycle.Trim(), published, StringComparison.Ordinal)))
                nextLine = NextLine(status.NextCycle.Trim(), nextDay!);
        }

        // Both at once: the expiry first (it is the reason the data stops working), the next
        // cycle after it.
        if (newer && expiredOn is not null)
            return new Notice(true, NewerMenu(published!), Join(ExpiredLine(expiredOn), nextLine));
        if (newer)
            return new Notice(true, NewerMenu(published!), Join(NewerLine(published!), nextLine));
        return new Notice(true, ExpiredLine(expiredOn!), Join(ExpiredLine(expiredOn!), nextLine));
    }

    /// <summary>
    /// The day, formatted, of the earliest expire moment among the installed cycles that
    /// have already expired — or null.
    /// </summary>
    private static string? EarliestExpiry(Status status, IReadOnlyList<Installed> installed, DateTimeOffset utcNow)
    {
        string? earliest = null;
        string? day = null;
        foreach (var item in installed)
        {
            if (!IsCycleId(item.Cycle)) continue;
            var expires = ExpiryOf(item, status);
            if (!DataCycleDates.IsExpired(expires, utcNow)) continue;
            var formatted = DataCycleDates.FormatDay(expires, utcNow);
            if (formatted is null || expires is null) continue;
            if (earliest is null || string.CompareOrdinal(expires, earliest) < 0)
            {
                earliest = expires;
                day = formatted;
            }
        }
        return day;
    }

    /// <summary>
    /// An installed folder's expire moment, in the order the file format was settled on
    /// (DC-3819): the folder's recorded <c>expires</c>, then — only for the cycle the
    /// status file names as live — the status file's own <c>currentExpires</c>, and only
    /// then the expiry derived from the cycle id.
    /// </summary>
    private static string? ExpiryOf(Installed item, Status status)
    {
        var own = DataCycleDates.Clean(item.Expires);
        if (own is not null) return own;
        // The status pair is only used when the cycles match (DC-3902).
        if (IsCycleId(status.CurrentCycle)
            && string.Equals(item.Cycle.Trim(), status.CurrentCycle.Trim(), StringComparison.Ordinal))
        {
            var stamped = DataCycleDates.Clean(status.CurrentExpires);
            if (stamped is not null) return stamped;
        }
        return DataCycleDates.FromCycleId(item.Cycle).Expires;
    }

    // --- the check ----------------------------------------------------

    /// <summary>
    /// Fetch the public status file and reconcile it against this machine's install.
    /// Best-effort end to end: a fetch that fails is null — a flaky store publishes no
    /// news — and an unreadable install is read as "nothing there", which is the cheap
    /// side to err toward (better to say nothing than to warn about data that is fine).
    /// </summary>
    public static async Task<Notice?> CheckAsync(string? baseUrl = null, string? root = null,
        HttpMessageHandler? handler = null, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        // DC-3909: the automatic check is off for this session.
        if (AutoCheckDisabled) return null;

        var status = await FetchAsync(baseUrl, handler, ct).ConfigureAwait(false);
        if (status is null) return null;

        root ??= FaaCycleSettings.Root;
        // Remember the published pair for the live cycle — a best-effort byproduct, written
        // before the installed cycles are read.
        try { RememberCurrentDates(root, status); }
        catch { }

        IReadOnlyList<Installed> installed;
        try { installed = ReadInstalled(root); }
        catch { installed = Array.Empty<Installed>(); }
        return Evaluate(status, installed, now ?? DataCycleDates.Clock());
    }

    /// <summary>
    /// Write the published effective/expire instants for the live cycle into every
    /// installed-data folder whose <c>current.json</c> names that cycle: beside the cycle
    /// pointer and into the cycle's <c>entitlement.json</c>. A folder that names a
    /// <em>different</em> cycle is untouched.
    /// </summary>
    public static void RememberCurrentDates(string root, Status status)
    {
        if (!IsCycleId(status.CurrentCycle)) return;
        // Nothing live is published: nothing to remember.
        if (DataCycleDates.Clean(status.CurrentEffective) is null
            && DataCycleDates.Clean(status.CurrentExpires) is null) return;
        var dataDir = Path.Combine(root, "data");
        if (!Directory.Exists(dataDir)) return;
        foreach (var dir in Directory.EnumerateDirectories(dataDir))
        {
            var cpath = Path.Combine(dir, "current.json");
            var pointer = DataCycleDates.ReadCurrentFile(cpath);
            if (pointer is null || !string.Equals(pointer.Cycle.Trim(), status.CurrentCycle.Trim(), StringComparison.Ordinal))
                continue;
            // A folder already naming the live cycle gets the same dates beside its cycle
            // pointer, and in its entitlement cache too.
            DataCycleDates.FillCurrent(cpath, pointer.Cycle, status.CurrentEffective, status.CurrentExpires);
            DataCycleDates.FillEntitlement(Path.Combine(dir, pointer.Cycle, "entitlement.json"), status.CurrentEffective, status.CurrentExpires);
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Fetch the public status file; null on any failure.</summary>
    private static async Task<Status?> FetchAsync(string? baseUrl, HttpMessageHandler? handler, CancellationToken ct)
    {
        HttpClient? owned = null;
        HttpClient client;
        if (handler is not null)
        {
            // A caller's handler: a throwaway client over it, disposed after the request —
            // and never the shared client (DC-4129).
            owned = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(20) };
            client = owned;
        }
        else client = Shared;
        try
        {
            using var resp = await client.GetAsync(StatusUri(baseUrl), HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return TryParse(body);
        }
        catch { return null; }
        finally { owned?.Dispose(); }
    }

    /// <summary>The public status file's address.</summary>
    private static Uri StatusUri(string? baseUrl)
    {
        var baseText = string.IsNullOrWhiteSpace(baseUrl) ? ParentSeat.StoreBase : baseUrl.Trim();
        if (!baseText.EndsWith('/')) baseText += "/";
        return new Uri(new Uri(baseText, UriKind.Absolute), "data/status");
    }

    /// <summary>The canonical kind for an installed folder — the catalog's own spelling.</summary>
    private static string KindOf(string folder)
        => DataProducts.ByKind(folder)?.Kind ?? DataProducts.For(folder)?.Kind ?? folder;

    /// <summary>When one kind is installed twice under different spellings: the higher
    /// cycle wins; between the same cycle, one that has dates beats one that has none.</summary>
    private static bool Prefer(Installed row, Installed have)
    {
        var cycle = string.CompareOrdinal(row.Cycle, have.Cycle);
        if (cycle != 0) return cycle > 0;
        return (row.Effective is not null || row.Expires is not null)
            && have.Effective is null && have.Expires is null;
    }

    /// <summary>Fill the pair from the cycle's own cached download record —
    /// only where the folder is silent.</summary>
    private static void FillDates(string path, ref string? eff, ref string? exp)
    {
        try
        {
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            if (eff is null) eff = DataCycleDates.Clean(Text(doc.RootElement, "effective"));
            if (exp is null) exp = DataCycleDates.Clean(Text(doc.RootElement, "expires"));
        }
        catch { }
    }

    /// <summary>
    /// Completes a partial pair from the installed cycle's own meta — the symmetric edge
    /// to FillDates. A meta file that names a different cycle is skipped.
    /// </summary>
    private static void FillMeta(string cycleDir, string cycle, ref string? eff, ref string? exp)
    {
        if (eff is not null && exp is not null) return;
        foreach (var file in new[] { "meta.json", "meta.lua" })
        {
            var path = Path.Combine(cycleDir, file);
            if (!File.Exists(path)) continue;
            try
            {
                var meta = DataCycleDates.ReadMetaText(File.ReadAllText(path));
                if (meta.Cycle is not null &&
                    !string.Equals(meta.Cycle.Trim(), cycle, StringComparison.Ordinal)) continue;
                if (eff is null) eff = meta.Effective;
                if (exp is null) exp = meta.Expires;
            }
            catch { }
        }
    }

    private static string? Text(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static string Join(string first, string? second)
        => string.IsNullOrEmpty(second) ? first : first + " " + second;

    /// <summary>
    /// The cycle the status file names, the two endpoints of the window it promises,
    /// the next published cycle with its effective date, and the source — all straight
    /// from the public status.
    /// </summary>
    public sealed record Status(
        string CurrentCycle,
        string? CurrentEffective,
        string? CurrentExpires,
        string? NextCycle,
        string? NextEffective,
        string? Source);

    /// <summary>One installed product's kind, cycle id, and whatever dates its
    /// local documents recorded about themselves.</summary>
    public sealed record Installed(string Kind, string Cycle, string? Effective, string? Expires);

    /// <summary>What the app has to say about a newer cycle — possibly nothing.</summary>
    public sealed record Notice(bool Show, string? MenuText, string? Banner);
}
