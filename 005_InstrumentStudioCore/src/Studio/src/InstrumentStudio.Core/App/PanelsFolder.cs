using System.Linq;

namespace InstrumentStudio.Core.App;

/// <summary>The panel library folder (.sispanel files). Same resolve-to-default contract as UserFolders and the logs folder, key "folders.panels" (same drive and tier gating as logged data).</summary>
public static class PanelsFolder
{
    public const string Key = "folders.panels";
    public const string Extension = ".sispanel";

    /// <summary>The default library folder: {UserFolders.DefaultRoot()}\Panels.</summary>
    public static string Default() { return System.IO.Path.Combine(UserFolders.DefaultRoot(), "Panels"); }

    /// <summary>What a saved value effectively means: blank, unusable or cloud-synced folder gives the fallback.</summary>
    public static string Resolve(string? saved, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(saved) && !NewInstrumentFolder.IsCloudFolder(saved)) { return saved!.Trim().TrimEnd('\\', '/'); }
        return fallback;
    }

    public static string Current() { return Resolve(VeltevikSettings.GetString(Key), Default()); }
    public static bool IsCustom { get { return !string.IsNullOrWhiteSpace(VeltevikSettings.GetString(Key)); } }

    /// <summary>Filesystem-safe panel file name (no extension): invalid characters become spaces, whitespace collapses.</summary>
    public static string SafeName(string? name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var clean = new string((name ?? "").Select(c => bad.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
        clean = string.Join(' ', clean.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        if (clean.Length == 0) { return "Panel"; }
        return clean.Length > 80 ? clean.Substring(0, 80).Trim() : clean;
    }

    /// <summary>Full path for a panel name in a folder, adding " (2)", " (3)"... when the file already exists. Side-effect free: exists is injected.</summary>
    public static string PathFor(string folder, string name, System.Func<string, bool>? exists = null)
    {
        exists ??= System.IO.File.Exists;
        var baseName = SafeName(name);
        var path = System.IO.Path.Combine(folder, baseName + Extension);
        for (var n = 2; exists(path); n++) { path = System.IO.Path.Combine(folder, $"{baseName} ({n}){Extension}"); }
        return path;
    }

    /// <summary>Whether a panel name still reads as the editor's unsaved default (blank or “New panel”): save-as then opens the name prompt.</summary>
    public static bool NeedsName(string? name) { return string.IsNullOrWhiteSpace(name) || string.Equals(name!.Trim(), "New panel", System.StringComparison.OrdinalIgnoreCase); }

    /// <summary>Moves every .sispanel from one folder to another (collision-safe names, and the preview thumbnail alongside when present). Same folder does nothing. Returns files moved.</summary>
    public static int MoveAll(string from, string to)
    {
        if (!System.IO.Directory.Exists(from) || InstrumentStudio.Core.Samples.SampleInstaller.SamePath(from, to)) { return 0; }
        System.IO.Directory.CreateDirectory(to);
        var moved = 0;
        foreach (var src in System.IO.Directory.GetFiles(from, "*" + Extension))
        {
            var dst = PathFor(to, System.IO.Path.GetFileNameWithoutExtension(src), null);
            System.IO.File.Move(src, dst);
            MoveThumb(src, dst, false);
            moved++;
        }
        return moved;
    }

    /// <summary>The preview thumbnail of a panel moves with it (best effort). Copy updates only when the target slot is free.</summary>
    public static void MoveThumb(string fromPanel, string toPanel, bool copy)
    {
        try
        {
            var src = Panel.PanelCatalog.ThumbnailFor(fromPanel);
            var dst = Panel.PanelCatalog.ThumbnailFor(toPanel);
            if (!System.IO.File.Exists(src) || System.IO.File.Exists(dst)) { return; }
            if (copy) { System.IO.File.Copy(src, dst); } else { System.IO.File.Move(src, dst); }
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }

    /// <summary>How many panels live in a folder (top level only).</summary>
    public static int Count(string folder) { return System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, "*" + Extension).Length : 0; }
}
