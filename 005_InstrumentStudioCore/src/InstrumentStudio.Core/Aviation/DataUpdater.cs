using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// Checks the data store for newer database packs and installs them.
/// </summary>
public static class DataUpdater
{
    public const string MapCycle = "map";

    /// <summary>The homepage of the packs, when no signed link comes with one.</summary>
    public static string DefaultBuyUrl => StoreLinks.DataCycleCheckout;

    /// <summary>The newest published cycle of a panel's own database, unless the panel's product
    /// is filed under another name.</summary>
    public static ManifestEntry? SelectCycle(IReadOnlyList<ManifestEntry> packs, string? panel)
    {
        if (packs is null || string.IsNullOrWhiteSpace(panel)) return null;
        var tagged = DataPack.TaggedProduct(panel!);
        var product = tagged.Length > 0 ? DataProducts.ByKind(tagged) : null;
        product ??= DataProducts.For(panel!);
        var own = LatestCycle(packs, p => IdEq(p.instrument, panel));
        if (own is not null && (product is null || IdEq(panel, product.SealInstrument))) return own;
        // A pack filed under the product's sealing name or another of its panels serves this
        // product too.
        if (product is not null)
        {
            var direct = LatestCycle(packs, p => IdEq(p.instrument, product.SealInstrument));
            if (direct is not null) return direct;
            var shared = LatestCycle(packs, p => product.Panels.Any(id => IdEq(p.instrument, id))
                                              || IdEq(p.kind, product.Kind));
            if (shared is not null) return shared;
        }
        return own;
    }

    /// <summary>The map pack for <paramref name="panel"/>'s database, preferring one filed under the
    /// panel's own name.</summary>
    public static ManifestEntry? SelectMap(IReadOnlyList<ManifestEntry> packs, string? panel)
    {
        if (packs is null || string.IsNullOrWhiteSpace(panel)) return null;
        var tagged = DataPack.TaggedProduct(panel!);
        var product = tagged.Length > 0 ? DataProducts.ByKind(tagged) : null;
        product ??= DataProducts.For(panel!);
        var own = packs.FirstOrDefault(p => IsMapPack(p) && IdEq(p.instrument, panel));
        if (own is not null && (product is null || IdEq(panel, product.SealInstrument))) return own;
        if (product is not null)
        {
            var direct = packs.FirstOrDefault(p => IsMapPack(p) && IdEq(p.instrument, product.SealInstrument));
            if (direct is not null) return direct;
            // A map pack filed under another of the product's panels serves this product too.
            var shared = packs.FirstOrDefault(p => IsMapPack(p) && product.Panels.Any(id => IdEq(p.instrument, id)));
            if (shared is not null) return shared;
        }
        return own;
    }

    /// <summary>The newest cycle among the packs a match keeps.</summary>
    private static ManifestEntry? LatestCycle(IEnumerable<ManifestEntry> packs, Func<ManifestEntry, bool> match)
    {
        return packs.Where(p => p.@sealed
                             && p.cycle != MapCycle
                             && !string.IsNullOrEmpty(p.effective)
                             && match(p))
                    .OrderByDescending(p => p.effective ?? p.cycle, StringComparer.Ordinal)
                    .FirstOrDefault();
    }

    static bool IdEq(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && string.Equals(a!.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The newest cycle stamp installed for an instrument, or null.</summary>
    public static string? ActiveCycle(string instrument, string? root = null)
    {
        string? newest = null;
        foreach (var dir in DataPack.StoreFolders(instrument, root))
        {
            var c = ReadCurrent(Path.Combine(dir, "current.json"));
            if (c is not null && (newest is null || string.CompareOrdinal(c, newest) > 0)) newest = c;
        }
        return newest;
    }

    static string? ReadCurrent(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.GetProperty("cycle").GetString();
        }
        catch { return null; }
    }

    /// <summary>
    /// The single instrument license that covers THIS instrument on <paramref name="machine"/>,
    /// verified against the trust root, else null.
    /// </summary>
    public static SealedLicense.FileData? InstrumentLicense(string instrument, string machine, byte[] publicKey, string? folder = null)
    {
        folder ??= SealedLicense.LicensesFolder;
        if (!Directory.Exists(folder)) return null;
        foreach (var path in Directory.EnumerateFiles(folder, "*.sislic"))
        {
            try
            {
                var f = SealedLicense.Load(path);
                if (f.record.kind is not null) continue; // the data subscription is not an instrument license
                if (!string.Equals(f.record.instrument, instrument, StringComparison.OrdinalIgnoreCase)) continue;
                if (f.record.packageId.StartsWith("sisdata.", StringComparison.Ordinal)) continue;
                if (!SealedLicense.HasSeat(f, machine)) continue;
                if (SealedLicense.Verify(f, publicKey)) return f;
            }
            catch { /* not a license */ }
        }
        return null;
    }

    /// <summary>
    /// Checks for and installs the newest database pack for an instrument.
    /// </summary>
    /// <param name="instrument">The instrument whose databases to update, e.g. "uMFD".</param>
    /// <param name="baseUrl">
    /// The web origin that serves the store, e.g. <c>http://127.0.0.1:398</c> (a local test store).
    /// Empty reads the database store's own packs.
    /// </param>
    /// <param name="root">The cycle root. Empty reads the selected instrument's store.</param>
    /// <param name="machine">The local machine's id — binds the unlock request.</param>
    /// <param name="publicKey">The trust root, to verify the returned license and the pack.</param>
    /// <param name="licensesFolder">License folder override for tests.</param>
    /// <param name="handler">HTTP handler override for tests.</param>
    public static async Task<DataUpdateResult> CheckAsync(string instrument, string? baseUrl = null, string? root = null,
        string? machine = null, byte[]? publicKey = null, string? licensesFolder = null, HttpMessageHandler? handler = null,
        CancellationToken ct = default, IProgress<DataProgress>? progress = null)
    {
        root ??= FaaCycleSettings.Root;
        progress?.Report(new DataProgress("Checking for a new database", null));

        machine ??= MachineId.Current();
        publicKey ??= TrustRoot.Bytes;
        var active = ActiveCycle(instrument, root);
        var baseUri = new Uri(baseUrl ?? ParentSeat.StoreBase);

        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromMinutes(30); // big packs on slow links

        // 1) What does the store have?
        ManifestEntry? latest;
        try
        {
            var manifest = await http.GetFromJsonAsync<Manifest>(new Uri(baseUri, "data/manifest.json"), ct);
            latest = SelectCycle(manifest?.packs!, instrument);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new DataUpdateResult(DataUpdateState.Offline, active, null,
                "Can't reach the data server. The installed cycle keeps working.");
        }
        catch (Exception ex) { return new DataUpdateResult(DataUpdateState.Failed, active, null, "Bad data manifest: " + ex.Message); }

        if (latest is null)
            return new DataUpdateResult(DataUpdateState.UpToDate, active, null, "No navigation data published for this panel yet.");
        if (latest.file.Contains('/') || latest.file.Contains('\\') || latest.file.Contains(".."))
            return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, "Bad file name in data manifest.");

        var packageId = SealedDataFile.PackageId(latest.instrument, latest.cycle);

        // 2) Is the newest cycle already on disk? Look in every folder the pack can live in.
        var local = $"{latest.cycle}.sisdata";
        string? found = null;
        foreach (var dir in DataPack.StoreFolders(instrument, root))
        {
            var path = Path.Combine(dir, local);
            if (File.Exists(path) && Sha256Matches(path, latest.sha256)) { found = path; break; }
        }
        if (found is not null && active == latest.cycle && DataCycleKeys.Has(packageId, root))
            return new DataUpdateResult(DataUpdateState.UpToDate, active, latest.cycle, $"Database {latest.cycle} is installed.");

        // 3) Get the pack. It must be sealed and match the sha the manifest promised.
        var dest = found ?? Path.Combine(DataPack.InstrumentFolder(instrument, root), local);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        SealedDataFile.Header h;
        try
        {
            if (!File.Exists(dest) || !Sha256Matches(dest, latest.sha256))
            {
                var part = dest + ".part";
                await DownloadAsync(http, new Uri(baseUri, "data/file?name=" + Uri.EscapeDataString(latest.file)),
                    part, latest.size, $"Downloading database {latest.cycle}", progress, ct);
                if (!Sha256Matches(part, latest.sha256))
                {
                    File.Delete(part);
                    return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, "The download was damaged. Try again.");
                }
                SealedDataFile.ReadVerified(part, publicKey, false); // signature + format
                File.Move(part, dest, overwrite: true);
            }
            h = SealedDataFile.ReadVerified(dest, publicKey, true);
            if (!IdEq(h.instrument, latest.instrument) || h.cycle != latest.cycle)
                return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, "The downloaded pack is for a different product or cycle.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new DataUpdateResult(DataUpdateState.Offline, active, latest.cycle, "Download interrupted. The installed cycle keeps working.");
        }
        catch (InvalidDataException ex)
        {
            TryDelete(dest); // don't leave a bad pack around to be re-picked later
            return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, ex.Message);
        }

        string? cycleEffective = string.IsNullOrWhiteSpace(latest.effective) ? null : latest.effective!.Trim();
        string? cycleExpires = null;

        // 4) Key not on disk (first time on this machine, or after a cycle changed shape)?
        if (DataCycleKeys.TryKey(h, root, machine, publicKey) is null)
        {
            progress?.Report(new DataProgress($"Unlocking database {latest.cycle}", null));
            var proof = ProofForPack(instrument, h.instrument, machine, publicKey, root, licensesFolder);
            if (proof.License is null && proof.ParentReceipt is null && proof.ChildReceipt is null)
            {
                return new DataUpdateResult(DataUpdateState.NoLicense, active, latest.cycle,
                    NoLicenseText(root, false),
                    DefaultBuyUrl);
            }

            // The store binds the unlock to the FILE's instrument; when the checked panel differs,
            // its canonical product name rides along as the panel.
            var grantName = IdEq(instrument, h.instrument) ? null : DataProducts.Canonical(instrument);
            HttpResponseMessage resp;
            try
            {
                resp = await http.PostAsJsonAsync(new Uri(baseUri, "data/unlock"),
                    UnlockBody(proof.License, proof.ParentReceipt, machine, h.instrument, latest.cycle, proof.ChildReceipt,
                        grantName), ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return new DataUpdateResult(DataUpdateState.Offline, active, latest.cycle, $"Downloaded {latest.cycle} but can't reach the unlock service. Try again when online.");
            }

            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                UnlockReply? reply = null;
                try { reply = JsonSerializer.Deserialize<UnlockReply>(body); } catch { }
                var (unlockEffective, unlockExpires) = DataCycleDates.UnlockDates(body);
                if (!string.IsNullOrWhiteSpace(unlockEffective)) cycleEffective = unlockEffective;
                if (!string.IsNullOrWhiteSpace(unlockExpires)) cycleExpires = unlockExpires;

                if (resp.StatusCode is System.Net.HttpStatusCode.PaymentRequired or System.Net.HttpStatusCode.Forbidden)
                {
                    NoteChildUnlockFailure(proof.ChildReceipt, reply?.error, root);
                    return new DataUpdateResult(DataUpdateState.Locked, active, latest.cycle,
                        DataUpdateText.Locked(reply?.message, latest.cycle, active),
                        StoreLinks.CheckoutOr(reply?.buyUrl, DefaultBuyUrl));
                }
                if (!resp.IsSuccessStatusCode || reply?.license is null)
                    return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, reply?.message ?? $"Unlock failed ({(int)resp.StatusCode}).");

                try
                {
                    var lic = JsonSerializer.Deserialize<SealedLicense.FileData>(reply.license.Value);
                    if (lic is null) throw new InvalidDataException("The store sent an empty file.");
                    // Open proves the returned file really opens this pack before it is saved.
                    CryptographicOperations.ZeroMemory(DataCycleKeys.Open(lic, h, machine, publicKey));
                    DataCycleKeys.Save(lic, h.packageId, root);
                }
                catch (Exception ex)
                {
                    return new DataUpdateResult(DataUpdateState.Failed, active, latest.cycle, "The unlock reply was not valid: " + ex.Message);
                }
            }
        }

        VeltevikDataFile.InstallSealed(dest, h, root, Path.GetFileName(Path.GetDirectoryName(dest)),
            cycleEffective, cycleExpires);

        return new DataUpdateResult(DataUpdateState.Updated, latest.cycle, latest.cycle,
            $"Installed database {latest.cycle}.");
    }

    /// <summary>
    /// Checks for and installs the instrument's MAP data, independent of the cycle (the map is a
    /// separate product under the same online store).
    /// </summary>
    /// <param name="instrument">The instrument whose map data to update, e.g. "uMFD".</param>
    /// <param name="baseUrl">
    /// The web origin that serves the store, e.g. <c>http://127.0.0.1:398</c> (a local test store).
    /// Empty reads the database store's own packs.
    /// </param>
    /// <param name="root">The cycle root. Empty reads the selected instrument's store.</param>
    /// <param name="machine">The local machine's id — binds the unlock request.</param>
    /// <param name="publicKey">The trust root, to verify the returned license and the pack.</param>
    /// <param name="licensesFolder">License folder override for tests.</param>
    /// <param name="handler">HTTP handler override for tests.</param>
    public static async Task<DataUpdateResult> CheckMapAsync(string instrument, string? baseUrl = null, string? root = null,
        string? machine = null, byte[]? publicKey = null, string? licensesFolder = null, HttpMessageHandler? handler = null,
        CancellationToken ct = default, IProgress<DataProgress>? progress = null)
    {
        root ??= FaaCycleSettings.Root;
        machine ??= MachineId.Current();
        publicKey ??= TrustRoot.Bytes;

        if (DataPack.OpenMap(instrument, root, publicKey, machine) is not null)
            return new DataUpdateResult(DataUpdateState.UpToDate, MapCycle, MapCycle, "The map data is installed.");

        progress?.Report(new DataProgress("Checking for the map data", null));
        var baseUri = new Uri(baseUrl ?? ParentSeat.StoreBase);

        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromMinutes(30);

        // 1) What does the store have?
        ManifestEntry? entry;
        try
        {
            var manifest = await http.GetFromJsonAsync<Manifest>(new Uri(baseUri, "data/manifest.json"), ct);
            entry = SelectMap(manifest?.packs!, instrument);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new DataUpdateResult(DataUpdateState.Offline, null, null,
                "Can't reach the data server, so the map data could not be downloaded. Try again when online.");
        }
        catch (Exception ex) { return new DataUpdateResult(DataUpdateState.Failed, null, null, "Bad data manifest: " + ex.Message); }

        if (entry is null)
            return new DataUpdateResult(DataUpdateState.Failed, null, null, "The store has no map data for this panel yet.");
        if (entry.file.Contains('/') || entry.file.Contains('\\') || entry.file.Contains(".."))
            return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, "Bad file name in data manifest.");

        var dest = Path.Combine(DataPack.InstrumentFolder(instrument, root), "map.sisdata");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // 2) Get the pack. It must be sealed and match the sha the manifest promised.
        SealedDataFile.Header h;
        try
        {
            if (!File.Exists(dest) || !Sha256Matches(dest, entry.sha256) || !SealedDataFile.IsSealed(dest))
            {
                var part = dest + ".part";
                await DownloadAsync(http, new Uri(baseUri, "data/file?name=" + Uri.EscapeDataString(entry.file)),
                    part, entry.size, "Downloading the map data", progress, ct);
                if (!Sha256Matches(part, entry.sha256))
                {
                    File.Delete(part);
                    return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, "The download was damaged. Try again.");
                }
                SealedDataFile.ReadVerified(part, publicKey, false); // signature + format
                File.Move(part, dest, overwrite: true);
            }
            h = SealedDataFile.ReadVerified(dest, publicKey, true);
            if (!IdEq(h.instrument, entry.instrument) || h.cycle != MapCycle)
                return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, "The downloaded map pack is for a different product.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new DataUpdateResult(DataUpdateState.Offline, null, MapCycle, "The map data download was interrupted. Try again.");
        }
        catch (InvalidDataException ex)
        {
            TryDelete(dest);
            return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, ex.Message);
        }

        // 3) Key not on disk (first time on this machine, or after the map product changed shape)?
        if (DataCycleKeys.TryKey(h, root, machine, publicKey) is null)
        {
            progress?.Report(new DataProgress("Unlocking the map data", null));
            var proof = ProofForPack(instrument, h.instrument, machine, publicKey, root, licensesFolder);
            if (proof.License is null && proof.ParentReceipt is null && proof.ChildReceipt is null)
            {
                return new DataUpdateResult(DataUpdateState.NoLicense, null, MapCycle,
                    NoLicenseText(root, true),
                    DefaultBuyUrl);
            }

            // File's instrument for the store's binding, the checked panel's product as the grant
            // name — see the note in CheckAsync above.
            var grantName = IdEq(instrument, h.instrument) ? null : DataProducts.Canonical(instrument);
            HttpResponseMessage resp;
            try
            {
                resp = await http.PostAsJsonAsync(new Uri(baseUri, "data/unlock"),
                    UnlockBody(proof.License, proof.ParentReceipt, machine, h.instrument, MapCycle, proof.ChildReceipt,
                        grantName), ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return new DataUpdateResult(DataUpdateState.Offline, null, MapCycle, "Downloaded the map data but can't reach the unlock service. Try again when online.");
            }

            using (resp)
            {
                UnlockReply? reply = null;
                try { reply = await resp.Content.ReadFromJsonAsync<UnlockReply>(ct); } catch { }

                if (resp.StatusCode is System.Net.HttpStatusCode.PaymentRequired or System.Net.HttpStatusCode.Forbidden)
                {
                    NoteChildUnlockFailure(proof.ChildReceipt, reply?.error, root);
                    return new DataUpdateResult(DataUpdateState.Locked, null, MapCycle,
                        reply?.message ?? "The store did not unlock the map data.",
                        StoreLinks.CheckoutOr(reply?.buyUrl, DefaultBuyUrl));
                }
                if (!resp.IsSuccessStatusCode || reply?.license is null)
                    return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, reply?.message ?? $"Unlock failed ({(int)resp.StatusCode}).");

                try
                {
                    var lic = JsonSerializer.Deserialize<SealedLicense.FileData>(reply.license.Value);
                    if (lic is null) throw new InvalidDataException("The store sent an empty file.");
                    CryptographicOperations.ZeroMemory(DataCycleKeys.Open(lic, h, machine, publicKey));
                    DataCycleKeys.Save(lic, h.packageId, root);
                }
                catch (Exception ex)
                {
                    return new DataUpdateResult(DataUpdateState.Failed, null, MapCycle, "The unlock reply was not valid: " + ex.Message);
                }
            }
        }

        return new DataUpdateResult(DataUpdateState.Updated, MapCycle, MapCycle, "Installed the map data.");
    }

    /// <summary>The proof for a pack whose key is absent: the instrument's own license, else the shared seat.</summary>
    public static UnlockProof ProofFor(string instrument, string machine, byte[] publicKey, string root,
        string? licensesFolder = null)
    {
        var lic = InstrumentLicense(instrument, machine, publicKey, licensesFolder);
        return lic is not null ? new UnlockProof(lic, null, null) : SharedSeat(root);
    }

    /// <summary>
    /// How a machine proves a DATA entitlement (a cycle, or the map) for a pack published under
    /// <paramref name="published"/>: a single license for the published product; else a parent or
    /// child seat of the data subscription; else the panel's own license. Without any, the empty seat.
    /// </summary>
    public static UnlockProof ProofForPack(string panel, string published, string machine,
        byte[] publicKey, string root, string? licensesFolder = null)
    {
        if (IdEq(panel, published))
            return ProofFor(panel, machine, publicKey, root, licensesFolder);
        var lic = InstrumentLicense(published, machine, publicKey, licensesFolder);
        if (lic is not null) return new UnlockProof(lic, null, null);
        var seat = SharedSeat(root);
        if (seat.ParentReceipt is not null || seat.ChildReceipt is not null) return seat;
        var fallback = InstrumentLicense(panel, machine, publicKey, licensesFolder);
        return fallback is null ? seat : new UnlockProof(fallback, null, null);
    }

    /// <summary>The parent receipt when one is stored, else the child receipt while its handoff is
    /// live, else an empty proof.</summary>
    static UnlockProof SharedSeat(string? root)
    {
        var parent = ParentSeat.Load(root)?.Receipt;
        if (!string.IsNullOrEmpty(parent)) return new UnlockProof(null, parent, null);
        var child = ChildSeat.IsLive(root) ? ChildSeat.Load(root)?.Receipt : null;
        return new UnlockProof(null, null, string.IsNullOrEmpty(child) ? null : child);
    }
    /// <summary>A child's OWN receipt came back refused because its parent account was freed: stop
    /// offering it so the next update attempt draws the clean "swap needed" state.</summary>
    public static void NoteChildUnlockFailure(string? childReceipt, string? error, string? root)
    {
        if (childReceipt is not null && string.Equals(error, "parent_freed", StringComparison.OrdinalIgnoreCase))
            ChildSeat.MarkParentFreed(root);
    }

    static string NoLicenseText(string? root, bool map)
    {
        var freed = ChildSeat.FreedNote(root); // a child whose seat was freed: say what to do about it
        if (!string.IsNullOrEmpty(freed)) return freed + " Set up aviation data again, or use the subscription from another computer on this network.";
        return map
            ? "The map data is free, but it unlocks with a purchase or a data subscription on this computer. "
              + "Choose Account > Set up aviation data…, then Download data."
            : "Use the data subscription on this computer (Account > Set up aviation data…) or add a purchase file, then choose Download data again.";
    }

    /// <summary>The unlock request body: the instrument's own license, or — for the data
    /// subscription — the parent's or the child's receipt.</summary>
    public static object UnlockBody(SealedLicense.FileData? lic, string? parentReceipt, string machine,
        string instrument, string cycle, string? childReceipt = null, string? panel = null)
        => lic is not null
            ? panel is null ? new { license = lic, machine, instrument, cycle }
                            : new { license = lic, machine, instrument, cycle, panel }
            : !string.IsNullOrEmpty(parentReceipt)
                ? panel is null ? new { receipt = parentReceipt, machine, instrument, cycle }
                                : new { receipt = parentReceipt, machine, instrument, cycle, panel }
                : panel is null ? new { receipt = childReceipt, machine, instrument, cycle }
                                : new { receipt = childReceipt, machine, instrument, cycle, panel };

    /// <summary>
    /// Checks every database pack an instrument declares — its map and its cycle.
    /// </summary>
    public static async Task<IReadOnlyList<DataUpdateResult>> CheckAllAsync(string instrument, string? baseUrl = null,
        string? root = null, string? machine = null, byte[]? publicKey = null, string? licensesFolder = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default, IProgress<DataProgress>? progress = null)
    {
        // Only the parts this instrument actually uses.
        var needs = DataPack.Declared(instrument);
        var results = new List<DataUpdateResult>();
        if (needs is null) return results;
        if (needs.Map) results.Add(await CheckMapAsync(instrument, baseUrl, root, machine, publicKey, licensesFolder, handler, ct, progress));
        if (needs.Cycle) results.Add(await CheckAsync(instrument, baseUrl, root, machine, publicKey, licensesFolder, handler, ct, progress));
        return results;
    }

    static async Task DownloadAsync(HttpClient http, Uri url, string part, long size, string label,
        IProgress<DataProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new DataProgress(label, 0.0));
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? (size > 0 ? size : (long?)null);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = File.Create(part);
        var buf = new byte[81920];
        long done = 0, lastReport = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            if (progress is not null && done - lastReport >= (256 * 1024))
            {
                lastReport = done;
                progress.Report(new DataProgress(label, total is > 0 ? Math.Min(1.0, (double)done / total.Value) : null));
            }
        }
        progress?.Report(new DataProgress(label, 1.0));
    }

    static bool Sha256Matches(string path, string expected)
    {
        if (string.IsNullOrEmpty(expected)) return true;
        using var fs = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(fs));
        return string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase);
    }

    static void TryDelete(string p) { try { File.Delete(p); } catch { } }

    internal static bool IsMapPack(ManifestEntry p) => p.@sealed && p.cycle == MapCycle;

    /// <summary>
    /// One pack in a database store's manifest — a cycle pack or a map.
    /// </summary>
    public sealed class ManifestEntry
    {
        public string instrument { get; set; } = "";
        public string cycle { get; set; } = "";
        public string? effective { get; set; }
        public string file { get; set; } = "";
        public string sha256 { get; set; } = "";
        public long size { get; set; }
        public bool @sealed { get; set; }
        public string kind { get; set; } = "";
        public bool free { get; set; }
    }

    /// <summary>A database store's manifest — its cycle packs and its map.</summary>
    public sealed class Manifest
    {
        public List<ManifestEntry> packs { get; set; } = [];
    }

    private sealed class UnlockReply
    {
        public JsonElement? license { get; set; }
        public string? error { get; set; }
        public string? message { get; set; }
        public string? buyUrl { get; set; }
        public string? effective { get; set; }
        public string? expires { get; set; }
    }

    /// <summary>What the caller can offer when a pack sits there locked: a purchased single
    /// license, the parent's shared data seat, or a child's (own) relayed seat.</summary>
    public readonly record struct UnlockProof(
        SealedLicense.FileData? License,
        string? ParentReceipt,
        string? ChildReceipt);
}
