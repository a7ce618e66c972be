using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.Samples;

/// <summary>
/// Puts the shipped samples into the user's library.
///
/// A sample is installed into the ordinary instrument and panel folders. It
/// becomes a copy the user owns and may edit. A copy is only replaced after
/// it has been backed up.
/// </summary>
public sealed class SampleInstaller
{
    public string SamplesRoot { get; init; } = "";
    public string InstrumentsDir { get; init; } = "";
    public string PanelsDir { get; init; } = "";
    public string RecordPath { get; init; } = "";
    public string BackupRoot { get; init; } = "";
    public Func<DateTime> Now { get; init; } = () => DateTime.Now;
    public Func<string> NewUuid { get; init; } = () => Guid.NewGuid().ToString();

    /// <summary>
    /// Every library instrument UUID and its current folder. A sample
    /// instrument that a user moved is found by its UUID via this list.
    /// Optional: without one, moved copies are not looked for.
    /// </summary>
    public Func<IEnumerable<(string Uuid, string Path)>>? LibraryUuids { get; init; }

    /// <summary>
    /// The file name of the default panel.
    /// </summary>
    public const string DefaultPanelName = "generic_6_pack.sispanel";

    /// <summary>
    /// Testing seam only: fails Replace after the original has been set aside,
    /// which is the one point where the old copy exists only in a side folder.
    /// </summary>
    public static bool FailReplaceAfterHold { get; set; }

    public static string LocalRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SimulationInstruments");

    public static SampleInstaller ForUser(string samplesRoot,
        Func<IEnumerable<(string Uuid, string Path)>>? libraryUuids = null)
    {
        var lib = SharedLibrary.Load();
        var installDir = InstallFolder(lib.InstallFolder);
        return new SampleInstaller
        {
            SamplesRoot = samplesRoot,
            InstrumentsDir = installDir,
            PanelsDir = PanelsBeside(installDir),
            LibraryUuids = libraryUuids,
            RecordPath = SampleRecord.DefaultPath(),
            BackupRoot = Path.Combine(LocalRoot(), "sample-backups"),
        };
    }

    public static string InstallFolder(string? chosen) =>
        string.IsNullOrWhiteSpace(chosen)
            ? UserFolders.DefaultInstrumentsFolder()
            : chosen.Trim().TrimEnd('\\', '/');

    public static string PanelsBeside(string installFolder) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(installFolder).TrimEnd('\\', '/')) ?? installFolder,
            "Panels");

    public SampleManifest? Manifest() => SampleManifest.Load(SamplesRoot);

    public SampleRecord Record() => SampleRecord.Load(RecordPath);

    // ---- Where things live ---------------------------------------------

    private string Source(SampleItem i) => i.Kind == SampleKind.Panel
        ? Path.Combine(SamplesRoot, "panels", i.Name)
        : Path.Combine(SamplesRoot, "instruments", i.Name);

    private string Target(SampleItem i, string? name = null) =>
        Path.Combine(i.Kind == SampleKind.Panel ? PanelsDir : InstrumentsDir, name ?? i.Name);

    private static bool Exists(string p) => Directory.Exists(p) || File.Exists(p);

    /// <summary>
    /// True when <paramref name="path"/> is an unedited copy of the shipped
    /// item. Comparing content separates a pre-record install from an
    /// equally old install after a download or manual edit.
    /// </summary>
    public bool IsShippedCopy(SampleItem item, string path)
    {
        try
        {
            string actual = path;
            if (item.Kind == SampleKind.Instrument
                && File.Exists(actual)
                && string.Equals(Path.GetFileName(actual), "info.xml", StringComparison.OrdinalIgnoreCase))
            {
                actual = Path.GetDirectoryName(actual)!;
            }
            return SamePath(actual, Source(item))
                || (Exists(actual) && item.Hash.Length > 0 && HashOf(item, actual) == item.Hash);
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares two locations without being fooled by case, slashes or a
    /// trailing slash, and without calling relative paths the same.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        static string N(string s) => Path.GetFullPath(s).Replace('/', '\\').TrimEnd('\\');
        try { return string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static string HashOf(SampleItem i, string p) =>
        i.Kind == SampleKind.Panel ? SampleHash.File(p) : SampleHash.Folder(p);

    /// <summary>The UUID in a copy on disk, or null when there is none.</summary>
    private string? InstalledUuid(SampleItem i, string p)
    {
        try
        {
            if (i.Kind == SampleKind.Panel)
            {
                var panel = JsonNode.Parse(File.ReadAllText(p));
                return panel?["uuid"]?.ToString();
            }
            var info = Path.Combine(p, "info.xml");
            return File.Exists(info) ? Tag(File.ReadAllText(info), "uuid") : null;
        }
        catch { return null; }
    }

    private string InstalledVersion(SampleItem i, string p)
    {
        try
        {
            if (i.Kind == SampleKind.Panel)
            {
                var panel = JsonNode.Parse(File.ReadAllText(p));
                return panel?["version"]?.ToString() ?? "";
            }
            return Tag(File.ReadAllText(Path.Combine(p, "info.xml")), "version");
        }
        catch { return ""; }
    }

    public static string Tag(string xml, string tag)
    {
        var m = Regex.Match(xml, "<" + tag + @"\s*>(.*?)</" + tag + @"\s*>",
                            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// A free name to install a conflicting shipped item under, so nothing the
    /// user has is replaced.
    /// </summary>
    private string KeepBothName(SampleItem i)
    {
        if (i.Kind == SampleKind.Instrument)
        {
            return InstrumentUnpacker.NextFreeName(InstrumentsDir, i.Name);
        }
        var stem = Path.GetFileNameWithoutExtension(i.Name);
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}).sispanel";
            if (!Exists(Path.Combine(PanelsDir, candidate))) return candidate;
        }
    }

    // ---- Planning -------------------------------------------------------

    /// <summary>
    /// Compares the install record and what is on disk with the manifest and
    /// says what to do. No sample is installed or replaced here.
    ///
    /// A copy the user edited in place since it was installed is matched by
    /// the UUID it still carries, so it is offered around again rather than
    /// silently overwritten. A shipped version change over a copy the user
    /// edited is reported as a conflict, with both choices.
    /// </summary>
    public SamplePlan Plan()
    {
        var plan = new SamplePlan();
        var m = Manifest();
        if (m == null) return plan;
        var record = Record();

        foreach (var item in m.Items)
        {
            var key = item.Key;
            var rec = record.Find(key);

            // Track a library instrument to wherever it lives now. A user who
            // moved the copy into a folder of their own must not be offered
            // the shipped copy again or have their edits overwritten.
            if (rec != null && !Exists(rec.Path)
                && item.Kind == SampleKind.Instrument && rec.Uuid.Length > 0)
            {
                var moved = LibraryUuids?.Invoke()
                    .FirstOrDefault(u => string.Equals(u.Uuid, rec.Uuid, StringComparison.OrdinalIgnoreCase));
                if (moved?.Path is { Length: > 0 })
                {
                    rec.Path = moved.Value.Path;
                }
            }

            // The recorded copy is still there and still carries the recorded
            // UUID, so it is the copy that was installed.
            if (rec != null && Exists(rec.Path)
                && string.Equals(InstalledUuid(item, rec.Path), rec.Uuid, StringComparison.OrdinalIgnoreCase))
            {
                if (rec.ShippedHash == item.Hash)
                    plan.Unchanged.Add(item);
                else if (rec.DeclinedHash == item.Hash)
                    plan.Unchanged.Add(item); // The user already chose Not now for this version.
                else if (SampleVersions.Order(InstalledVersion(item, rec.Path), item.Version) == SampleVersionOrder.Same)
                    plan.Unchanged.Add(item);
                else
                {
                    var edited = HashOf(item, rec.Path) != rec.InstalledHash;
                    plan.Changed.Add(Conflict(item, rec.Path,
                        InstalledVersion(item, rec.Path), edited, unrecorded: false, canReplace: true));
                }
                continue;
            }

            var target = Target(item);
            if (!Exists(target))
            {
                // Is the instrument already in the library under another
                // folder? It is found by its UUID.
                var same = item.Kind == SampleKind.Instrument && item.Uuid.Length > 0
                    ? LibraryUuids?.Invoke()
                        .FirstOrDefault(u => string.Equals(u.Uuid, item.Uuid, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (same is { Path.Length: > 0 } found)
                {
                    if (rec?.DeclinedHash == item.Hash) { plan.Unchanged.Add(item); continue; }
                    if (IsShippedCopy(item, found.Path))
                    {
                        plan.Unchanged.Add(item);
                    }
                    else
                    {
                        plan.Changed.Add(new SampleChange
                        {
                            Item = item,
                            InstalledPath = found.Path,
                            Unrecorded = true,
                            Edited = true,
                            CanReplace = false,
                            InstalledVersion = InstalledVersion(item, found.Path),
                            KeepBothName = item.Name,
                            Reason = $"An instrument with the same uuid is already in the library at {found.Path}.",
                        });
                    }
                    continue;
                }
                plan.Missing.Add(item);
                continue;
            }

            var uuid = InstalledUuid(item, target);
            var sameUuid = string.Equals(uuid, item.Uuid, StringComparison.OrdinalIgnoreCase);
            var hash = HashOf(item, target);

            if (sameUuid && (hash == item.Hash || (item.Kind == SampleKind.Panel && hash == SampleHash.File(PanelPreview(item)))))
            {
                Adopt(record, item, target, hash);
                plan.Unchanged.Add(item);
                continue;
            }

            if (rec?.DeclinedHash == item.Hash)
            {
                plan.Unchanged.Add(item);
                continue;
            }

            var installedVersion = InstalledVersion(item, target);
            if (sameUuid && SampleVersions.Order(installedVersion, item.Version) == SampleVersionOrder.Same)
            {
                plan.Unchanged.Add(item);
                continue;
            }

            // What is there now is either by hand (old hash) or has been
            // edited since we put it there. Either way it is the user's.
            plan.Changed.Add(sameUuid
                ? Conflict(item, target, installedVersion,
                    edited: true, unrecorded: true, canReplace: true)
                : new SampleChange
                {
                    Item = item,
                    InstalledPath = target,
                    Unrecorded = true,
                    Edited = true,
                    CanReplace = false,
                    InstalledVersion = installedVersion,
                    KeepBothName = KeepBothName(item),
                    Reason = "A different item with this name is already there. It is left in place.",
                });
        }
        record.Save(RecordPath);
        return plan;
    }

    private SampleChange Conflict(SampleItem item, string path, string installedVersion,
        bool edited, bool unrecorded, bool canReplace) =>
        new()
        {
            Item = item,
            InstalledPath = path,
            InstalledVersion = installedVersion,
            Edited = edited,
            Unrecorded = unrecorded,
            CanReplace = canReplace,
            KeepBothName = KeepBothName(item),
            Reason = SampleVersions.ConflictReason(
                SampleVersions.Order(installedVersion, item.Version), edited, installedVersion, item.Version),
        };

    /// <summary>
    /// Records an installed copy and its hash, so the next plan can tell an
    /// edited copy from an untouched one.
    /// </summary>
    private void Adopt(SampleRecord record, SampleItem item, string path, string installedHash)
    {
        record.Put(new InstalledSample
        {
            Key = item.Key,
            Uuid = item.Uuid,
            Path = path,
            Version = item.Version,
            ShippedHash = item.Hash,
            InstalledHash = installedHash,
            InstalledUtc = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Applies only conflicts where the shipped item's own version is newer.
    /// All other conflicts stay in the plan.
    /// </summary>
    public List<string> ApplyShippedUpdates(SamplePlan plan)
    {
        var replaced = new List<string>();
        foreach (var change in plan.Changed.ToArray())
        {
            if (!change.CanReplace ||
                SampleVersions.Order(change.InstalledVersion, change.Item.Version) != SampleVersionOrder.ShippedNewer)
                continue;
            var path = Apply(change, SampleChoice.Replace);
            if (path != null)
            {
                replaced.Add(path);
                plan.Changed.Remove(change);
            }
        }
        return replaced;
    }

    /// <summary>
    /// Installs what is missing. Writing nothing else is the point: this
    /// must leave edited copies alone.
    /// </summary>
    public List<string> InstallMissing(SamplePlan plan)
    {
        var record = Record();
        var done = new List<string>();
        // Panels last: the panel being installed may reference these paths.
        foreach (var item in plan.Missing.OrderBy(i => i.Kind))
        {
            var target = Target(item);
            if (Exists(target)) continue; // Reappeared while we were planning.
            Write(item, target);
            Adopt(record, item, target, HashOf(item, target));
            done.Add(target);
        }
        record.Save(RecordPath);
        return done;
    }

    /// <summary>
    /// Puts a shipped item in place over a copy the user owns.
    ///
    /// Replace backs the existing copy up first, then writes the replacement
    /// beside it and swaps it in.
    /// </summary>
    public string? Apply(SampleChange change, SampleChoice choice)
    {
        var record = Record();
        var item = change.Item;

        switch (choice)
        {
            case SampleChoice.NotNow:
                var echoed = record.Find(item.Key) ?? new InstalledSample
                {
                    Key = item.Key, Uuid = item.Uuid, Path = change.InstalledPath,
                    Version = change.InstalledVersion,
                };
                echoed.DeclinedHash = item.Hash;
                record.Put(echoed);
                break;

            case SampleChoice.Replace:
                if (!change.CanReplace)
                    throw new InvalidOperationException(
                        "Replace is not available for " + item.Name + ". Choose Keep both or Not now.");
                var installedVersion = InstalledVersion(item, change.InstalledPath);
                if (SampleVersions.Order(installedVersion, item.Version) == SampleVersionOrder.InstalledNewer)
                    throw new InvalidOperationException(
                        "The installed copy of " + item.Name + " is version " + installedVersion +
                        ", newer than shipped version " + item.Version + ". It was not replaced.");
                Backup(change.InstalledPath);

                var parent = change.InstalledPath;
                var temp = parent + ".veltevik-new-" + Guid.NewGuid().ToString("N")[..8];
                var hold = parent + ".veltevik-hold-" + Guid.NewGuid().ToString("N")[..8];
                try
                {
                    Write(item, temp);
                    Move(parent, hold);
                    // The original now exists only under the side name. A
                    // failure from here restores it; old content is never
                    // destroyed before the replacement has taken its place.
                    if (FailReplaceAfterHold)
                    {
                        throw new IOException("Replace stopped after the original was set aside.");
                    }
                    Move(temp, parent);
                    Delete(hold);
                }
                catch
                {
                    // Remove the half-written replacement.
                    try
                    {
                        if (Exists(temp))
                        {
                            Delete(temp);
                        }
                    }
                    catch
                    {
                    }
                    // Put the user's copy back. Until this succeeds it still
                    // exists under the side name and in its backup, so
                    // nothing is irrecoverable.
                    if (!Exists(parent) && Exists(hold))
                    {
                        Move(hold, parent);
                    }
                    throw;
                }
                finally
                {
                    FailReplaceAfterHold = false;
                }
                Adopt(record, item, parent, HashOf(item, parent));
                record.Find(item.Key)!.Version = item.Version;
                record.Save(RecordPath);
                return parent;

            case SampleChoice.KeepBoth:
                var fresh = change.KeepBothName.Length > 0 && !Exists(Target(item, change.KeepBothName))
                    ? change.KeepBothName : KeepBothName(item);
                var copyPath = Target(item, fresh);
                Write(item, copyPath, newUuid: NewUuid());
                // Not now for the shipped version applies to the original too,
                // so the next open does not offer it a second time.
                var original = record.Find(item.Key);
                if (original != null) original.DeclinedHash = item.Hash;
                else record.Put(new InstalledSample
                {
                    Key = item.Key, Uuid = item.Uuid, Path = change.InstalledPath,
                    Version = change.InstalledVersion, DeclinedHash = item.Hash,
                });
                record.Save(RecordPath);
                return copyPath;
        }
        record.Save(RecordPath);
        return null;
    }

    /// <summary>
    /// Copies the current content aside. Its own UUID is kept, unlike a
    /// copy the user makes deliberately. Returns where it went.
    /// </summary>
    public string Backup(string path)
    {
        var day = Path.Combine(BackupRoot, Now().ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(day);
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        var dest = Path.Combine(day, name);
        // One day folder can hold more than one backup of the same item.
        for (var n = 2; Exists(dest); n++)
        {
            dest = Path.Combine(day, File.Exists(path)
                ? $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}"
                : $"{name} ({n})");
        }
        if (File.Exists(path)) File.Copy(path, dest);
        else CopyDir(path, dest);
        return dest;
    }

    // ---- Writing -------------------------------------------------------

    private void Write(SampleItem item, string target, string? newUuid = null)
    {
        var source = Source(item);
        if (item.Kind == SampleKind.Instrument)
        {
            // Beside the library: a cross-volume Move does a partial copy and
            // would leave the library without it.
            var tmp = Path.Combine(InstrumentsDir, ".veltevik-unpack-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                CopyDir(source, tmp);
                if (newUuid != null)
                    InstrumentUnpacker.SetUuid(Path.Combine(tmp, "info.xml"), newUuid);
                Directory.Move(tmp, target);
            }
            catch
            {
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
                throw;
            }
            return;
        }

        Directory.CreateDirectory(PanelsDir);
        var text = PanelText(item);
        if (newUuid != null)
        {
            var panel = JsonNode.Parse(text)!;
            var source_uuid = panel["uuid"]?.ToString();
            if (!string.IsNullOrWhiteSpace(source_uuid) &&
                !string.Equals(source_uuid, newUuid, StringComparison.OrdinalIgnoreCase))
            {
                panel["copiedFrom"] = source_uuid;
            }
            panel["uuid"] = newUuid;
            if (panel["format"] == null) panel["format"] = "veltevik-panel/1";
            text = panel.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        using var stream = new FileStream(target, FileMode.CreateNew);
        var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes);
    }

    /// <summary>
    /// Writes the panel as the app would install it to a temporary file, so
    /// its hash can be compared with an installed copy.
    /// </summary>
    private string PanelPreview(SampleItem item)
    {
        var p = Path.Combine(Path.GetTempPath(),
            "veltevik-panel-preview-" + Guid.NewGuid().ToString("N")[..8], item.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, PanelText(item), new System.Text.UTF8Encoding(false));
        return p;
    }

    /// <summary>
    /// The panel as the app will write it: with its sample instrument paths
    /// pointed at this user's library.
    /// </summary>
    public string PanelText(SampleItem item)
    {
        var root = JsonNode.Parse(File.ReadAllText(Source(item)))!;
        if (root["instruments"] is JsonArray placed)
        {
            foreach (var p in placed.OfType<JsonObject>())
            {
                var path = p["packagePath"]?.ToString();
                if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) continue;
                var rel = path.Replace('\\', '/');
                if (rel.StartsWith("samples/instruments/", StringComparison.OrdinalIgnoreCase))
                    p["packagePath"] = Path.Combine(InstrumentsDir,
                        rel["samples/instruments/".Length..].Replace('/', Path.DirectorySeparatorChar));
            }
        }
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The default panel as installed on this computer.</summary>
    public string? InstalledDefaultPanel()
    {
        var r = Record();
        var rec = r.Find("panel:" + DefaultPanelName);
        if (rec != null && File.Exists(rec.Path)) return rec.Path;
        var fallback = Path.Combine(PanelsDir, DefaultPanelName);
        return File.Exists(fallback) ? fallback : null;
    }

    // ---- File operations ----------------------------------------------

    private static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(src, d)));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(dest, Path.GetRelativePath(src, f)), false);
    }

    private static void Delete(string p)
    {
        if (File.Exists(p)) File.Delete(p);
        else if (Directory.Exists(p)) Directory.Delete(p, true);
    }

    private static void Move(string a, string b)
    {
        if (File.Exists(a)) File.Move(a, b);
        else Directory.Move(a, b);
    }
}
