using System.Xml.Linq;

namespace InstrumentStudio.Core;

/// <summary>What File > New asks for, or creates by default when the library is empty.</summary>
public sealed record NewInstrumentSpec(
    string Name,
    string Author = "",
    int Width = 512,
    int Height = 512,
    string Category = "");

/// <summary>
/// Writes a brand new package folder. The file names and the info.xml shape are the ones this
/// app's own reader expects, so an instrument made here packages, loads, and runs with no
/// conversion step.
/// </summary>
public static class InstrumentTemplate
{
    /// Creates a new instrument under the given library folder and returns the new folder path.
    public static string Create(string parentFolder, NewInstrumentSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.Name))
            throw new ArgumentException("A name is required.", nameof(spec));
        int width = Math.Clamp(spec.Width, 16, 8192);
        int height = Math.Clamp(spec.Height, 16, 8192);

        Directory.CreateDirectory(parentFolder);
        string uuid = Guid.NewGuid().ToString();
        string folder = Path.Combine(parentFolder, uuid);
        if (Directory.Exists(folder))
            throw new IOException("Folder already exists: " + folder);   // 1-in-2^122, but never clobber
        Directory.CreateDirectory(Path.Combine(folder, "resources"));

        string name = spec.Name.Trim();
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement("pluginstrument",
                new XElement("aircraft", string.IsNullOrWhiteSpace(spec.Category) ? "Generic" : spec.Category.Trim()),
                new XElement("author", spec.Author.Trim()),
                new XElement("compatibleXPL", "true"),
                new XElement("configVersion", "1"),
                new XElement("description", ""),
                new XElement("name", name),
                new XElement("pluginInterfaceVersion", "100"),
                new XElement("prefHeight", height),
                new XElement("prefWidth", width),
                new XElement("type", name),
                new XElement("uuid", uuid),
                new XElement("version", "1")));
        doc.Save(Path.Combine(folder, "info.xml"));

        File.WriteAllText(Path.Combine(folder, "logic.lua"),
            "-- " + name + "\n" +
            "-- Created by Simulation Instruments Studio. Size " + width + " x " + height + ".\n" +
            "-- Images go in resources/. Press F5 to run, F6 to debug in VS Code.\n\n" +
            "img_add_fullscreen(\"background.png\")\n" +
            "local label = txt_add(\"" + name.Replace("\"", "'") + "\", \"size:" + Math.Max(12, height / 12) +
            "; color:white; halign:center;\", 0, " + (height / 2 - height / 24) + ", " + width + ", " +
            Math.Max(20, height / 10) + ")\n");

        WritePng(Path.Combine(folder, "resources", "background.png"), width, height, preview: false);
        WritePng(Path.Combine(folder, "preview.png"), 256, (int)Math.Max(16, 256.0 * height / width), preview: true);
        return folder;
    }

    /// A dark panel with a ring (and a needle in the preview), so a fresh instrument has something in its preview box.
    private static void WritePng(string path, int w, int h, bool preview)
    {
        using var bitmap = new SkiaSharp.SKBitmap(w, h, isOpaque: false);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(new SkiaSharp.SKColor(27, 30, 36));
            using var line = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(138, 143, 153),
                IsStroke = true,
                StrokeWidth = Math.Max(2f, Math.Min(w, h) / 64f),
                IsAntialias = true,
            };
            canvas.DrawCircle(w / 2f, h / 2f, Math.Min(w, h) * 0.42f, line);
            if (preview)
                canvas.DrawLine(w / 2f, h * 0.20f, w / 2f, h * 0.50f, line);
        }
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        using var file = File.Create(path);
        data.SaveTo(file);
    }
}
