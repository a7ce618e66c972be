using System.Text.Json;

namespace InstrumentStudio.Core.Sealing;


// Weekly license check.
//
// Asks the store whether each saved license is still valid, at most once per Interval,
// and removes licenses whose purchase was refunded. An unreachable store leaves
// every license in place.
public static class LicenseCheck {
  public static readonly TimeSpan Interval = TimeSpan.FromDays(7);
  public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

  // One entry per package: when the store was last asked and what it said.
  public sealed class Entry {
    public DateTimeOffset? lastAttemptUtc { get; set; }
    public DateTimeOffset? lastCheckedUtc { get; set; }
    public string packageId { get; set; } = "";
    public string licenseId { get; set; } = "";
    // active | test | revoked | removed | unknown | unreachable
    public string result { get; set; } = "";
  }

  public enum Answer { Active, Test, Revoked, Removed, Unknown, Unreachable }

  // The notice, verbatim.
  public const string Note =
    "Studio checks about once a week, when online, whether this purchase is still valid. "
    + "If the purchase was refunded, it is removed from this computer. If this computer is offline, the instrument keeps working indefinitely.";

  public static string StatePath(string dataRoot) => Path.Combine(dataRoot, "license-checks.json");

  // The string property n of r, or null.
  internal static string Str(JsonElement r, string n) =>
      r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  public static async Task<Answer> AskAsync(string packageId, string machine, string licenseId,
      string baseUrl = null, HttpMessageHandler handler = null, CancellationToken ct = default) {
    try {
      using var http = handler == null ? new HttpClient() : new HttpClient(handler, false);
      http.Timeout = Timeout;
      var url = new Uri(new Uri(baseUrl ?? LicenseServiceClient.DefaultBase), "status");
      var body = JsonSerializer.Serialize(new { packageId, machine = MachineId.Normalize(machine), licenseId });
      using var res = await http.PostAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/json"), ct);
      var text = await res.Content.ReadAsStringAsync(ct);
      JsonElement root;
      try { using var doc = JsonDocument.Parse(text); root = doc.RootElement.Clone(); }
      catch (JsonException) { return Answer.Unreachable; }
      if (root.ValueKind != JsonValueKind.Object) return Answer.Unreachable;

      if (res.StatusCode == System.Net.HttpStatusCode.OK
          && root.TryGetProperty("ok", out var okv) && okv.ValueKind == JsonValueKind.True)
        return Str(root, "status") switch {
          "active" => Answer.Active,                  // valid purchase
          "test" => Answer.Test,              // test-mode purchase, still valid
          "revoked" => Answer.Revoked,                // refunded: remove the license
          "removed" => Answer.Removed,
          _ => Answer.Unreachable,                    // unexpected value
        };
      // 404 with reason "unknown": the store does not know this purchase.
      if (res.StatusCode == System.Net.HttpStatusCode.NotFound && Str(root, "reason") == "unknown")
        return Answer.Unknown;
      return Answer.Unreachable;
    } catch (Exception) { return Answer.Unreachable; }
  }

  public static Dictionary<string, Entry> Load(string statePath) {
    try {
      return File.Exists(statePath)
        ? (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(statePath)) ?? new())
            .GroupBy(e => e.packageId).ToDictionary(g => g.Key, g => g.Last())  // tolerates duplicates
        : new Dictionary<string, Entry>();
    } catch { return new Dictionary<string, Entry>(); } // a damaged record repeats its check, it does not stop working
  }

  static void Save(string statePath, Dictionary<string, Entry> s) {
    Directory.CreateDirectory(Path.GetDirectoryName(statePath));
    File.WriteAllText(statePath,
        JsonSerializer.Serialize(s.Values.OrderBy(e => e.packageId).ToList(),
                                  new JsonSerializerOptions { WriteIndented = true }));
  }

  // Entry for the launch-time summary. Null if no check was recorded for the package.
  public static Entry Get(string statePath, string packageId)
    => Load(statePath).GetValueOrDefault(packageId);

  // One sentence about the last check.
  public static string StatusLine(Entry e) {
    if (e?.lastAttemptUtc is null) return "Not checked yet";
    static string Day(DateTimeOffset d) => d.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    return e.result switch {
      "active" => "Last checked: " + Day(e.lastCheckedUtc!.Value) + " (valid)",
      "test" => "Last checked: " + Day(e.lastCheckedUtc!.Value) + " (valid, test purchase)",
      "removed" or "unknown" => "Last checked: " + Day(e.lastCheckedUtc!.Value) + " (not active on the store; still on this computer)",
      "revoked" => "Last checked: " + Day(e.lastCheckedUtc!.Value) + " (refunded; removed from this computer)",
      _ => "Couldn't reach the store; still on this computer"
        + (e.lastCheckedUtc is { } ok ? " (last successful check: " + Day(ok) + ")" : ""),
    };
  }

  // Checks every saved license that is due (or all of them with force) and deletes
  // refunded licenses from the licenses folder and extraDirs.
  public static async Task<List<(string packageId, Answer result)>> RunAsync(
      string licensesFolder, string statePath, string machine,
      string baseUrl = null, IEnumerable<string> extraDirs = null,
      HttpMessageHandler handler = null, DateTimeOffset? now = null, bool force = false,
      Action<string> log = null) {
    var done = new List<(string, Answer)>();
    try {
      if (!Directory.Exists(licensesFolder)) return done;
      var t = now ?? DateTimeOffset.UtcNow;
      var state = Load(statePath);
      foreach (var file in Directory.EnumerateFiles(licensesFolder, "*.sislic")) {
        SealedLicense.Record rec;
        try { rec = SealedLicense.Load(file).record; } catch { continue; }   // unreadable file: skip
        if (rec.kind != null || string.IsNullOrEmpty(rec.packageId) || string.IsNullOrEmpty(rec.licenseId)) continue;
        var prev = state.GetValueOrDefault(rec.packageId);
        if (prev?.licenseId != rec.licenseId) prev = null;  // a different license starts a fresh entry
        if (!force && prev?.lastAttemptUtc is DateTimeOffset l && t - l < Interval) continue;
        var result = await AskAsync(rec.packageId, machine, rec.licenseId, baseUrl, handler);
        prev ??= new Entry { packageId = rec.packageId, licenseId = rec.licenseId };
        prev.lastAttemptUtc = t;
        if (result != Answer.Unreachable) prev.lastCheckedUtc = t;
        prev.result = result.ToString().ToLowerInvariant();
        state[rec.packageId] = prev;
        done.Add((rec.packageId, result));
        log?.Invoke("license check " + rec.packageId + ": " + prev.result);
        // Remove every copy of a refunded license.
        if (result == Answer.Revoked)
          foreach (var dir in new[] { licensesFolder }.Concat(extraDirs ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*.sislic")) {
              try {
                var r = SealedLicense.Load(f).record;
                if (r.kind == null && r.licenseId == rec.licenseId) {
                  File.Delete(f);
                  log?.Invoke("removed refunded license " + f);
                }
              } catch { }
            }
          }
      }
      Save(statePath, state);
    } catch (Exception ex) {
      log?.Invoke("license check failed: " + ex.Message);
    }
    return done;
  }
}
