namespace InstrumentStudio.Core.App;

/// <summary>Premium pack demo data (www/spec-store.md "Premium pack demo data", 0.1.148.5). CLIENT CAPABILITY COMPLETE in 0.1.154.0 (InPackageDemoDataSupported; catalog flips are website cx-pub and pack-authoring, see RemainingStoreWork): three demo mechanisms, all staged (publish packs at 1.1.104.0+, before the store go-live):
/// (1) Downloadable demo pack: a demo-pack .sisx per premium instrument, menu-excluded, with "Try it first" beside that detail page's Buy button. Catalog: set "demoIncluded": true on that catalog entry.
/// (2) Mock Flight "Use a demo flight" selector (Studio-side): the full gate-exempt bundled catalog as a third mode besides Mock and Simulation; when set it overrides the Publish sim bus as data source. No new transport; the catalog leaves the studio with the paywall (Studio 0.1.152.0).
/// (3) Live watermarked run: a premium pack authors a live Lua function reading Program.RunMode (added 0.1.154.0) that draws a "Demo – connect hardware to remove" overlay; watermark stripping is the free studio's documented tier rule.
/// The demo-or-full-price fallback (non-tiered demoPack targets) is client shipped since 0.1.153.0. Pure policy behind the host bindings.</summary>
public static class StoreDemoPack
{
    /// <summary>Entry name the demo-pack builder gives the packaged SITE demo build, and that the Education Basic and Standard tabs run (archives limits "The standard instrument" and "Full standard Basic runs").</summary>
    public const string DemoEntry = "demo.zip";
    /// <summary>Catalog entry flag the store sets on premium instruments whose .sisx contains a demo.zip (catalogs predate it and omit it = no demo pack).</summary>
    public const string CatalogFlag = "demoIncluded";
    /// <summary>Whether the selected demo flight replaces the Publish sim bus as the Mock Flight data source (true in 0.1.152.0: it overrides the sim bus when on; the settled spec behavior, no toggle).</summary>
    public const bool DemoFlightOverridesSimBus = true;
    /// <summary>Whether the live watermarked run ships (client complete 0.1.154.0: the run loop pushes RunMode — 0 design, 1 publish, 2 preview — on Run start and every design→publish transition, so a premium pack reads Program.RunMode to draw its watermark; what remains is pack authoring and the store's run control).</summary>
    public const bool LiveWatermarkedRunSupported = true;
    public const bool InPackageDemoDataSupported = true;
    public const string RemainingStoreWork = "1) Store catalog: set 'demoIncluded' for packs whose .sisx contains demo.zip and show 'Try with Demo Flight'. 2) Website copy for Basic tier limits (docs/free-studio-limits.md).";
    public const string IncludeFullAsDemoLabel = "Include full instrument as demo";

    public static string WriteFullInstrumentDemo(string instrumentFolder)
    {
        if (string.IsNullOrWhiteSpace(instrumentFolder) || !System.IO.Directory.Exists(instrumentFolder)) { throw new System.IO.DirectoryNotFoundException("Instrument folder not found: " + instrumentFolder); }
        if (!System.IO.File.Exists(System.IO.Path.Combine(instrumentFolder, "info.xml"))) { throw new System.IO.InvalidDataException("The folder has no info.xml: " + instrumentFolder); }
        var target = System.IO.Path.Combine(instrumentFolder, DemoEntry);
        var tmp = target + ".tmp-" + System.Guid.NewGuid().ToString("N");
        try
        {
            using (System.IO.FileStream fs = System.IO.File.Create(tmp))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var file in System.Linq.Enumerable.OrderBy(System.IO.Directory.EnumerateFiles(instrumentFolder, "*", System.IO.SearchOption.AllDirectories), f => f, System.StringComparer.Ordinal))
                {
                    var full = System.IO.Path.GetFullPath(file);
                    if (full.Equals(System.IO.Path.GetFullPath(tmp), System.StringComparison.OrdinalIgnoreCase) || full.Equals(System.IO.Path.GetFullPath(target), System.StringComparison.OrdinalIgnoreCase)) { continue; }
                    var rel = System.IO.Path.GetRelativePath(instrumentFolder, file).Replace('\\', '/');
                    if (InstrumentStudio.Core.PackExclusions.IsExcluded(rel) || rel.Equals(DemoEntry, System.StringComparison.OrdinalIgnoreCase)) { continue; }
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, file, rel, System.IO.Compression.CompressionLevel.Optimal);
                }
            }
            System.IO.File.Copy(tmp, target, true);
        }
        finally { try { if (System.IO.File.Exists(tmp)) { System.IO.File.Delete(tmp); } } catch { } }
        return target;
    }

    /// <summary>Temp workspace: the packaged demo instrument, unzipped so it can run live (under TEMP so the OS cleans it up).</summary>
    public static string DemoRoot { get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CydeMex-demo"); } }

    /// <summary>Whether a .sisx carries a packaged SITE demo build (demo.zip in the package entries).</summary>
    public static bool HasDemo(string? sisx)
    {
        try { return sisx != null && InstrumentStudio.Core.Sealing.SealedPackage.Read(sisx).PlainFiles.ContainsKey(DemoEntry); } catch { return false; }
    }

    /// <summary>Unzips a .sisx's packaged demo into a TEMP folder and returns the folder (the instrument folder sits at its top level). Null when the package ships no demo or the zip is unusable.</summary>
    public static string? TryExtract(string? sisx)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sisx) || !System.IO.File.Exists(sisx)) { return null; }
            var read = InstrumentStudio.Core.Sealing.SealedPackage.Read(sisx);
            if (!read.PlainFiles.TryGetValue(DemoEntry, out var zip)) { return null; }
            var name = string.IsNullOrWhiteSpace(read.Header.packageId) ? System.IO.Path.GetFileNameWithoutExtension(sisx) : read.Header.packageId;
            var root = System.IO.Path.Combine(DemoRoot, string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars())) + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            System.IO.Directory.CreateDirectory(root);
            var sep = System.IO.Path.DirectorySeparatorChar;
            var rootFull = System.IO.Path.GetFullPath(root) + sep;
            using (var zipStream = new System.IO.MemoryStream(zip))
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    var dest = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entry.FullName));
                    if (!dest.StartsWith(rootFull, System.StringComparison.OrdinalIgnoreCase)) { return null; }
                    if (entry.FullName.EndsWith('/')) { System.IO.Directory.CreateDirectory(dest); continue; }
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, dest, true);
                }
            }
            if (System.IO.File.Exists(System.IO.Path.Combine(root, "info.xml"))) { return root; }
            return System.Linq.Enumerable.FirstOrDefault(System.IO.Directory.GetDirectories(root), d => System.IO.File.Exists(System.IO.Path.Combine(d, "info.xml")));
        }
        catch { return null; }
    }

    /// <summary>Deletes the temp workspace (on app start and exit; best effort).</summary>
    public static void Cleanup() { try { if (System.IO.Directory.Exists(DemoRoot)) { System.IO.Directory.Delete(DemoRoot, true); } } catch { } }

    /// <summary>The live run's watermark (client complete 0.1.154.0): a free tier's premium instrument loaded for a live demo wears a fixed overlay — a diagonal "DEMO – PREVIEW" stamp across the run canvas plus a footer strip saying what a purchase does. Pure SkiaSharp over the canvas rect; the run window composites it in every phase (it lives until the 15-minute demo ends or the user Stops, so a demo user always knows what they have). Sized off the rect so it reads at any window size.</summary>
    public static void DrawWatermark(SkiaSharp.SKCanvas c, SkiaSharp.SKRect dest)
    {
        var w = dest.Width;
        var h = dest.Height;
        if (w < 2f || h < 2f) { return; }
        var size = System.Math.Clamp((float)System.Math.Sqrt((double)w * w + (double)h * h) / 12f, 9f, 90f);
        using var stamp = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 255, 255, 70), IsAntialias = true, TextSize = size, TextAlign = SkiaSharp.SKTextAlign.Center, Typeface = SkiaSharp.SKTypeface.FromFamilyName(null, SkiaSharp.SKFontStyle.Bold) };
        c.Save();
        c.ClipRect(dest); // rims diagonal blocks, never the run chrome outside the instrument
        c.Translate(dest.MidX, dest.MidY);
        c.RotateDegrees((float)(-System.Math.Atan2(h, w) * 180 / System.Math.PI));
        c.DrawText("DEMO – PREVIEW", 0, size * 0.35f, stamp);
        c.Restore();
        var strip = System.Math.Clamp(h * 0.05f, 8f, 14f);
        using (var bar = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(0, 0, 0, 140) }) { c.DrawRect(dest.Left, dest.Bottom - strip * 1.6f, w, strip * 1.6f, bar); }
        using var note = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 210, 120), IsAntialias = true, TextSize = strip, TextAlign = SkiaSharp.SKTextAlign.Center };
        c.DrawText("Demo – buy to remove this watermark", dest.MidX, dest.Bottom - strip * 0.45f, note);
    }

    public static string StatusSummary()
    {
        return "Premium packs without a purchase that ship demo.zip run live under a DEMO watermark for 15 minutes on every tier, then the static preview; Mock Flight overrides the sim bus when on and has no timer. Packs without demo.zip show the static preview. Store work left: 1) Store catalog: set 'demoIncluded' for packs whose .sisx contains demo.zip and show 'Try with Demo Flight'. 2) Website copy for Basic tier limits (docs/free-studio-limits.md).";
    }
}
