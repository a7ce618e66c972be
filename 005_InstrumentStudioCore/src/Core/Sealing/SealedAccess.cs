using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Whether a protected package (.sisx) is open on this computer, and what
/// its listing should say.
///
/// A .sisx is usable only with a .sislic, and the catalog used to hang a
/// padlock and a "Purchase needed" tooltip on every sealed package — so a
/// customer who bought a seat saw the same padlock as everyone else and had
/// no way to tell ownership from purchase. This answers LicenseStore's
/// question once, where the catalog and the reel can both ask it.
/// </summary>
public static class SealedAccess
{
    public const string LicensedTip = "Unlocked on this computer";
    public const string NeededTip = "Purchase needed";

    /// <summary>
    /// A catalog listing's state. Only a sealed listing has one; everything
    /// else gets no padlock.
    /// </summary>
    public static LockState StateFor(CatalogSource source, bool licensed) => source switch
    {
        CatalogSource.Sealed => licensed ? LockState.Unlocked : LockState.Locked,
        _ => LockState.None,
    };

    /// <summary>The listing's tooltip, name and kind in one place.</summary>
    public static string TipFor(LockState state) => state switch
    {
        LockState.Locked =>
            "Packaged and protected package (.sisx). " + NeededTip,
        LockState.Unlocked =>
            "Packaged and protected package (.sisx). " + LicensedTip,
        _ => "",
    };

    public static LockState StateFor(CatalogItem item) =>
        StateFor(item.Source, item.Source is CatalogSource.Sealed
            && item.LocalPath is { } path && IsLicensed(path));

    /// <summary>
    /// Whether a .sislic this computer trusts is installed for `sisx` —
    /// the same store and seat rules the panel applies when it opens the
    /// package.
    /// </summary>
    /// <remarks>
    /// Called for every sealed listing on every catalog poll and reel
    /// rescan, and nothing it reads changes between those calls — so the
    /// answer is kept per path and recomputed only when a stamp moves: the
    /// store's folder, the package's directory (where a bundled license
    /// sits), and the package file, by last write time.
    /// </remarks>
    private static readonly Dictionary<string, (string Stamp, bool Licensed)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsLicensed(string sisx, string? machine = null,
        byte[]? root = null, string? storeFolder = null)
    {
        // The stamp is an approximation of the LicenseStore.Find input and
        // errs toward recomputing — add a bundled license to a package's
        // directory and that directory's write time moves. Day-to-day a
        // license lands in the default store folder, which moves its own.
        string stamp;
        try
        {
            var folder = storeFolder ?? LicenseStore.DefaultFolder;
            stamp = $"{File.GetLastWriteTimeUtc(sisx).Ticks}|"
                  + $"{(Directory.Exists(folder) ? Directory.GetLastWriteTimeUtc(folder).Ticks : 0)}|"
                  + Directory.GetLastWriteTimeUtc(
                        Path.GetDirectoryName(Path.GetFullPath(sisx)))!.Ticks;
        }
        catch
        {
            return false; // the same answer the old code gave, just not cached
        }
        lock (Cache)
            if (Cache.TryGetValue(sisx, out var hit) && hit.Stamp == stamp)
                return hit.Licensed;

        bool licensed;
        try
        {
            var pkg = SealedPackage.Read(sisx);
            licensed = LicenseStore.Find(sisx, pkg, machine ?? MachineId.Current(),
                root ?? TrustRoot.Bytes, storeFolder) != null;
        }
        catch
        {
            licensed = false;
        }
        lock (Cache)
            Cache[sisx] = (stamp, licensed);
        return licensed;
    }

    /// <summary>Drop the cache — the seams between listing and install call this.</summary>
    public static void Forget()
    {
        lock (Cache) Cache.Clear();
    }
}
