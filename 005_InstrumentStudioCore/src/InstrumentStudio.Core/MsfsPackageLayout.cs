namespace InstrumentStudio.Core;

using System.Text.Json;

/// <summary>
/// Writes the exported package's layout.json content list and stages the module
/// for the chosen simulator edition.
/// </summary>
public static class MsfsPackageLayout
{
    /// <summary>Enumerate every file under the package (except layout.json and
    /// manifest.json themselves) and write the layout sidecar.</summary>
    public static void Write(string packageDir)
    {
        string root = Path.GetFullPath(packageDir);
        var items = new List<Item>();
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string dir = Path.GetDirectoryName(file)!;
            string name = Path.GetFileName(file);
            if (string.Equals(Path.GetFullPath(dir), root, StringComparison.OrdinalIgnoreCase)
                && (name is "layout.json" or "manifest.json"))
                continue;
            string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            var info = new FileInfo(file);
            items.Add(new Item(rel, info.Length, info.LastWriteTimeUtc.ToFileTimeUtc()));
        }
        items.Sort((a, b) => string.CompareOrdinal(a.path, b.path));

        var layout = new Layout(items);
        string json = JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(root, "layout.json"), json + "\n");
    }

    /// <summary>
    /// Stage the module for an edition: for MSFS 2024, when the package holds
    /// veltevik-msfs-2024.wasm, it replaces modules/veltevik-msfs.wasm. The separate 2024 file
    /// is then removed in every case and layout.json is rewritten.
    /// </summary>
    /// <returns>Human-readable label of what was staged.</returns>
    public static string UseEdition(string packageDir, MsfsCommunity.Edition edition)
    {
        string activePath = Path.Combine(packageDir, "veltevik-msfs-2024.wasm");
        string loaderPath = Path.Combine(packageDir, "modules", "veltevik-msfs.wasm");
        string label;
        if (edition == MsfsCommunity.Edition.Msfs2024 && File.Exists(activePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loaderPath)!);
            File.Copy(activePath, loaderPath, true);
            label = "MSFS 2024 module (EFB planned route)";
        }
        else if (edition == MsfsCommunity.Edition.Msfs2024)
        {
            label = "MSFS 2020 module (fs9gps). veltevik-msfs-2024.wasm was not in the package, so an EFB-only plan stays empty until that module is built";
        }
        else label = "MSFS 2020 module (fs9gps)";
        if (File.Exists(activePath)) File.Delete(activePath);
        Write(packageDir);
        return label;
    }

    private sealed record Layout(List<Item> content);
    private sealed record Item(string path, long size, long date);
}
