using System.IO;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// How a hardware-only instrument (plain tray item) finds the local instrument behind it:
/// 1) the build that was remembered when it was added, 2) the store/catalog id,
/// 3) the panel solution's folder name (NICE → NICE, PMS 410A → PMS_410A...). Pure, testable.
/// The hardware backing already comes from the compatible device name and a running board needs
/// nothing more, so a miss only stops the window from being hosted.
/// </summary>
public static class PanelSlotMatcher
{
    /// <summary>Comparable form of a name: letters and digits only, lower-cased.</summary>
    public static string Key(string s)
        => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static string Folder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var p = path.Replace('\\', '/').TrimEnd('/');
        var dir = System.IO.Path.GetFileNameWithoutExtension(p); // last folder
        return dir;
    }

    /// <summary>Which local instrument a panel entry stands for, or null.</summary>
    public static CatalogItem? Match(PanelInstrument inst, IEnumerable<CatalogItem> items)
    {
        var list = items as IList<CatalogItem> ?? items.ToList();

        // 1) the build that was remembered - works for what is saved too, even if it is offline
        if (!string.IsNullOrEmpty(inst.Uuid))
        {
            var byUuid = list.FirstOrDefault(i => string.Equals(i.Uuid, inst.Uuid, StringComparison.OrdinalIgnoreCase) && i.LocalPath != null)
                      ?? list.FirstOrDefault(i => string.Equals(i.Uuid, inst.Uuid, StringComparison.OrdinalIgnoreCase));
            if (byUuid != null) return byUuid;
        }

        // 2) the store/catalog id
        if (!string.IsNullOrEmpty(inst.StoreId))
        {
            var byId = list.FirstOrDefault(i =>
                            i.StoreId == inst.StoreId ||
                            i.Id == inst.StoreId);
            if (byId != null) return byId;
        }

        // 3) the folder the solution sits in (NICE → NICE, PMS_410A → PMS_410A)
        if (!string.IsNullOrWhiteSpace(inst.PackagePath))
        {
            var byPath = list.FirstOrDefault(i => i.LocalPath != null && SamePath(i.LocalPath, inst.PackagePath));
            if (byPath != null) return byPath;

            var wanted = Key(Folder(inst.PackagePath));
            if (wanted.Length > 0)
            {
                var byFolder = list.FirstOrDefault(i => i.LocalPath != null && Key(Folder(i.LocalPath)) == wanted);
                if (byFolder != null) return byFolder;
            }
        }

        return null;
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                System.IO.Path.GetFullPath(a).TrimEnd('\\', '/'),
                System.IO.Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool Exists(string? p)
        => !string.IsNullOrWhiteSpace(p) && (Directory.Exists(p) || File.Exists(p));

    /// <summary>Points the panel's entries at whatever the matcher finds among the local instruments (auto locate/relocate). Entries already pointing at an existing folder are left alone.</summary>
    public static int Relink(PanelDocument doc, IEnumerable<CatalogItem> items)
    {
        var catalog = items.ToList();
        var fixed_ = 0;
        foreach (var inst in doc.Instruments)
        {
            if (Exists(inst.PackagePath)) continue;        // the build is still there - leave it
            var match = Match(inst, catalog);
            var newPath = match?.LocalPath;
            if (newPath == null || !Exists(newPath)) continue;   // no good match - keep the old path
            inst.PackagePath = newPath;
            if (string.IsNullOrEmpty(inst.Uuid)) inst.Uuid = match!.Uuid;
            fixed_++;
        }
        return fixed_;
    }

    /// <summary>Reads a folder name as a readable bay label ("PMS_410A" → "PMS 410A").</summary>
    public static string Readable(string folder)
    {
        var s = (folder ?? "").Replace('_', ' ').Replace('-', ' ').Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
