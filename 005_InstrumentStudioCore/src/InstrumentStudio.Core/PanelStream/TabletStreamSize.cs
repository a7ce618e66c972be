using System.Globalization;
using System.Text.Json;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>The two stream size modes a tablet can ask for, and the words shown and logged for them.</summary>
public static class TabletStreamSize
{
    public const string MaxResolution = "max-resolution";
    public const string MaxFps = "max-fps";

    /// <summary>Anything other than the frame rate mode is the resolution mode.</summary>
    public static string Normalize(string mode)
        => string.Equals(mode?.Trim(), MaxFps, StringComparison.OrdinalIgnoreCase) ? MaxFps : MaxResolution;

    public static string For(TabletTarget target)
    {
        if (target is null) return MaxResolution;
        if (!string.IsNullOrWhiteSpace(target.StreamSize)) return Normalize(target.StreamSize);
        return Remembered(target.ViewerId);
    }

    /// <summary>The remembered mode for a viewer, else the last saved target that names one, else the
    /// resolution mode.</summary>
    public static string ForViewer(IEnumerable<TabletTarget> saved, string viewerId)
    {
        if (string.IsNullOrWhiteSpace(viewerId)) return MaxResolution;
        string remembered = TabletStreamSizeMemory.Get(viewerId);
        if (remembered != null) return remembered;
        TabletTarget last = saved?.LastOrDefault(t => t.ViewerId == viewerId && !string.IsNullOrWhiteSpace(t.StreamSize));
        return last != null ? Normalize(last.StreamSize) : MaxResolution;
    }

    public static string Remembered(string viewerId) => TabletStreamSizeMemory.Get(viewerId) ?? MaxResolution;

    public static string Size(StreamFrame.Fit fit) => fit.Width + "x" + fit.Height;

    public static string ResolutionLabel(int width, int height) => "Max resolution " + width + "x" + height;

    public static string FpsLabel(int width, int height) => FpsLabel(width, height, 0, 0);

    public static string FpsLabel(int width, int height, int decoderLong, int decoderShort)
    {
        StreamFrame.Fit fit = StreamFrame.Of(width, height, MaxFps, decoderLong, decoderShort);
        if (!fit.Scaled)
            return "Max frame rate (same size; " + width + "x" + height + " already fits the hardware decoder)";
        return "Max frame rate " + Size(fit) + " (hardware decode)";
    }

    public static string LogLine(string mode, int width, int height) => LogLine(mode, width, height, 0, 0);

    public static string LogLine(string mode, int width, int height, int decoderLong, int decoderShort)
    {
        StreamFrame.Fit fit = StreamFrame.Of(width, height, mode, decoderLong, decoderShort);
        if (fit.Scaled)
            return "stream-size mode=" + Normalize(mode) + " scaled "
                + fit.Scale.ToString("0.####", CultureInfo.InvariantCulture) + " " + Size(fit)
                + " from " + width + "x" + height;
        return "stream-size mode=" + Normalize(mode) + " " + width + "x" + height
            + (fit.Width != width || fit.Height != height ? " frame " + Size(fit) : "");
    }
}

/// <summary>The stream size mode each viewer last chose, kept in a small JSON file between runs.</summary>
public static class TabletStreamSizeMemory
{
    private static readonly object Gate = new();

    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CydeMex", "tablet-stream-size.json");

    public static string Get(string viewerId)
    {
        if (string.IsNullOrWhiteSpace(viewerId)) return null;
        lock (Gate)
        {
            return Read().TryGetValue(viewerId, out string mode) ? TabletStreamSize.Normalize(mode) : null;
        }
    }

    public static void Set(string viewerId, string mode)
    {
        if (string.IsNullOrWhiteSpace(viewerId)) return;
        lock (Gate)
        {
            Dictionary<string, string> modes = Read();
            modes[viewerId] = TabletStreamSize.Normalize(mode);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string temporary = FilePath + ".tmp";
                File.WriteAllText(temporary,
                    JsonSerializer.Serialize(modes, new JsonSerializerOptions { WriteIndented = true }) + "\n");
                File.Move(temporary, FilePath, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                Dictionary<string, string> stored =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                if (stored != null)
                    return new Dictionary<string, string>(stored, StringComparer.Ordinal);
            }
        }
        catch
        {
        }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
