using System.Text.Json;

namespace InstrumentStudio.Core.Sealing;

// Removing a pack from this computer: the store frees this computer's seat first, and only
// once it has confirmed that are the pack's local licenses deleted. A removal the store
// could not be reached for is remembered and asked again at the next start; until the store
// confirms it, the licenses stay where they are.
public static class LicenseRemoval {
  // One removal the store has not confirmed yet.
  public sealed class Pending {
    public string packageId { get; set; } = "";
    public string licenseId { get; set; } = "";
    public string machine { get; set; } = "";
    public List<string> files { get; set; } = new();
  }

  static readonly object Gate = new();

  static string PendingPath => Path.Combine(SealedLicense.DataRoot, "license-removals.json");

  // VELTEVIK_DATA_BASE points the desktop at another store, the license service included.
  public static string BaseUrl() =>
    Environment.GetEnvironmentVariable("VELTEVIK_DATA_BASE") is { Length: > 0 } v
      ? new Uri(new Uri(v), "license/v1/").ToString()
      : LicenseServiceClient.DefaultBase;

  // The package id of a packaged and protected pack, or null for anything else.
  public static string? PackIdOf(string path) =>
    SealedPackage.IsSealed(path) ? SealedPackage.Read(path).Header.packageId : null;

  // Every license of this pack on this computer: in the licenses folder and beside the pack,
  // the places LicenseStore.Find looks. Publisher licenses are not the pack's own and stay.
  public static List<(string file, string licenseId)> LocalLicenseFiles(string path, string packId) {
    var dirs = new[] { SealedLicense.LicensesFolder, Path.GetDirectoryName(Path.GetFullPath(path))! };
    var found = new List<(string, string)>();
    foreach (var dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase)) {
      if (!Directory.Exists(dir)) continue;
      foreach (var f in Directory.EnumerateFiles(dir, "*.sislic")) {
        try {
          var r = SealedLicense.Load(f).record;
          if (r.kind == null && r.packageId == packId) found.Add((Path.GetFullPath(f), r.licenseId));
        } catch { }   // an unreadable file is not this pack's license
      }
    }
    return found;
  }

  // Frees this computer's seat for each of the pack's licenses, then deletes them.
  // Throws when the store refuses or cannot be reached; then nothing is deleted.
  public static async Task<(bool alreadyRemoved, string message, int files)> RemoveAsync(
      string path, HttpMessageHandler? handler = null) {
    var packId = PackIdOf(path) ?? throw new InvalidDataException("This is not a packaged and protected pack.");
    var local = LocalLicenseFiles(path, packId);
    if (local.Count == 0) throw new InvalidOperationException("Nothing for this pack is installed on this computer.");
    var machine = MachineId.Normalize(MachineId.Current());
    var already = true;
    foreach (var group in local.GroupBy(l => l.licenseId)) {
      var job = new Pending { packageId = packId, licenseId = group.Key, machine = machine,
        files = group.Select(l => l.file).ToList() };
      LicenseServiceClient.DeactivateResult result;
      try { result = await LicenseServiceClient.DeactivateByIdAsync(packId, machine, group.Key, BaseUrl(), handler); }
      catch (IOException ex) {
        Remember(job);
        throw new IOException(ex.Message + " The pack stays on this computer; Studio asks the store again next time it starts.");
      }
      already &= result.AlreadyRemoved;
      Delete(job);
      Forget(job);
    }
    var message = already ? "The store had already freed this computer." : "The store freed this computer.";
    return (already, message, local.Count);
  }

  // Asks the store again for every removal it could not be reached for. A confirmed one
  // deletes its licenses; a refused one is dropped and its licenses stay.
  public static async Task RetryPendingAsync(HttpMessageHandler? handler) {
    List<Pending> jobs;
    lock (Gate) jobs = Load();
    var changed = false;
    foreach (var job in jobs) {
      try { await LicenseServiceClient.DeactivateByIdAsync(job.packageId, job.machine, job.licenseId, BaseUrl(), handler); }
      catch (IOException) { continue; }        // still unreachable: ask next time
      catch (Exception) { Forget(job); continue; }
      Delete(job);
      Forget(job);
      changed = true;
    }
    if (changed) SealedAccess.Forget();
  }

  // Deletes the job's files that still hold its license.
  static void Delete(Pending job) {
    foreach (var f in job.files) {
      try {
        var r = SealedLicense.Load(f).record;
        if (r.kind == null && r.packageId == job.packageId && r.licenseId == job.licenseId) File.Delete(f);
      } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
    }
  }

  static List<Pending> Load() {
    try {
      return File.Exists(PendingPath)
        ? JsonSerializer.Deserialize<List<Pending>>(File.ReadAllText(PendingPath)) ?? new()
        : new List<Pending>();
    } catch { return new List<Pending>(); }
  }

  static void Save(List<Pending> jobs) {
    Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
    File.WriteAllText(PendingPath, JsonSerializer.Serialize(jobs, new JsonSerializerOptions { WriteIndented = true }));
  }

  static void Remember(Pending job) {
    lock (Gate) {
      var jobs = Load();
      jobs.RemoveAll(j => j.packageId == job.packageId && j.licenseId == job.licenseId);
      jobs.Add(job);
      Save(jobs);
    }
  }

  static void Forget(Pending job) {
    lock (Gate) {
      var jobs = Load();
      if (jobs.RemoveAll(j => j.packageId == job.packageId && j.licenseId == job.licenseId) > 0) Save(jobs);
    }
  }
}
