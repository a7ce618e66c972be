namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Opening a license is how people install one, so it works like one: the file is put in the licenses
/// folder, which is where it is looked for — no path to be right. A pack license is checked against
/// this computer before it is filed. A file for some other computer is refused and not kept — it could
/// not be used and would only confuse this folder.
/// </summary>
public static class PackLicenseInstall
{
    /// <summary>
    /// Whether <paramref name="path"/> is a signed license with seats that Studio installs: a pack
    /// license with a packageId, or a Publisher license.
    /// </summary>
    public static bool IsSealedLicense(string path)
    {
        try
        {
            var fd = SealedLicense.Load(path);
            // Unsigned, or naming no seat: not a license.
            if (string.IsNullOrWhiteSpace(fd.signature) || fd.record.seats.Count == 0) return false;
            // A Publisher license is accepted without a packageId — kind is its type.
            if (fd.record.kind == null) return !string.IsNullOrWhiteSpace(fd.record.packageId);
            return fd.record.IsPublisher || fd.record.IsPublisherKey;
        }
        catch { return false; }
    }

    public sealed record Result(bool Installed, bool PackLicense, string? PackageId, string Message);

    /// <summary>
    /// `root` is injected so the check verifies against the caller's trust root; without one, this
    /// computer's machine id and trust root are used. A signature-valid .sislic whose seat is not this
    /// computer is refused.
    /// </summary>
    public static Result Install(string licensePath, string? machine = null, byte[]? root = null,
                                 string? storeFolder = null)
    {
        SealedLicense.FileData lic;
        try { lic = SealedLicense.Load(licensePath); }
        catch (InvalidDataException ex) { return new(false, false, null, ex.Message); }
        machine ??= MachineId.Current();
        root ??= TrustRoot.Bytes;
        var store = storeFolder ?? LicenseStore.DefaultFolder;
        // Publisher files are filed under their own names: publisher.sislic is Studio's standing
        // authority, and publisher-key.sislic is that publisher's signing authority. Any other kind
        // is not installed.
        if (lic.record.kind != null)
        {
            if (!lic.record.IsPublisher && !lic.record.IsPublisherKey)
                return new(false, false, null,
                    "This file is of a kind Studio does not install.");
            if (!SealedLicense.Verify(lic, root) || !SealedLicense.HasSeat(lic, machine))
                return new(false, false, null,
                    "This Publisher file did not pass the check for this computer. It was not saved.");
            Directory.CreateDirectory(store);
            var name = lic.record.IsPublisherKey ? "publisher-key.sislic" : "publisher.sislic";
            File.Copy(licensePath, Path.Combine(store, name), true);
            // What was opened under the old licenses is forgotten.
            SealedAccess.Forget();
            return new(true, false, null, "Installed " + name + ".");
        }
        // A seat license without a packageId is not a pack purchase.
        if (string.IsNullOrWhiteSpace(lic.record.packageId))
            return new(false, false, null, "This file is not a pack purchase.");
        // Everything about the FILE is said before the machine is judged: a file that does not pass
        // the signature check would otherwise sound like the right file for the wrong computer.
        if (!SealedLicense.Verify(lic, root))
            return new(false, true, lic.record.packageId, "This file did not pass the signature check. It was not saved.");
        if (!SealedLicense.HasSeat(lic, machine))
            return new(false, true, lic.record.packageId, "This file is for another computer. It was not saved.");
        if (LicenseStore.Remember(licensePath, machine, root, store) != null)
        {
            // What was opened under the old licenses is forgotten.
            SealedAccess.Forget();
            return new(true, true, lic.record.packageId, "Installed for this computer.");
        }
        if (File.Exists(Path.Combine(store, lic.record.packageId + ".sislic")))
        {
            // The copy here stayed; this file carries nothing that copy does not already say about
            // this machine.
            SealedAccess.Forget();
            return new(true, true, lic.record.packageId, "This computer already has this pack.");
        }
        return new(false, true, lic.record.packageId, "The file was not saved.");
    }
}
