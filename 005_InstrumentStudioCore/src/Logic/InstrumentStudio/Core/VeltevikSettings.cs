using System.Text.Json;
using System.Text.Json.Nodes;

namespace InstrumentStudio.Core;

/// <summary>
/// The shared settings file at &lt;profile&gt;/CydeMex/settings.json (macOS:
/// ~/Library/Application Support/CydeMex/settings.json; Windows:
/// %APPDATA%\SimulationInstruments\settings.json). The "textSizeFactor" key is the shared
/// text-size setting. A missing key or file is NOT an error - every reader falls back to
/// its built-in default - so settings are entirely optional.
/// </summary>
public static class VeltevikSettings
{
    static readonly object Gate = new();
    static FileSystemWatcher? _watcher;
    static Timer? _debounce;

    /// <summary>Raised after an edit of the file moved the text size or the text-size mode;
    /// on the watcher's timer thread - the consumer marshals.</summary>
    public static event Action? Changed;

    public static string Directory =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetEnvironmentVariable("HOME")
                               ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                           "Library", "Application Support", "CydeMex")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "CydeMex");

    public static string FilePath =>
        FileOverride ?? Path.Combine(Directory, "settings.json");

    /// <summary>Test hook: point reads, writes and the watcher at a specific file. Takes
    /// effect for a watcher that is not running yet (tests start watchers after setting it).</summary>
    public static string? FileOverride { get; set; }

    public const string TextSizeFactorKey = "textSizeFactor";
    const double LegacyDefault = 0.72000002861022949;

    /// <summary>Creates the directory and the built-in-defaults file when none exists yet;
    /// a file that is already there is left alone. Race-to-create is fine (whoever gets
    /// there first writes the file; the content is identical). Tolerates an unwritable
    /// profile directory (runs on defaults in memory).</summary>
    public static void EnsureFile()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            if (File.Exists(FilePath)) return;
            var seeded = new JsonObject { [TextSizeFactorKey] = 1f };
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, seeded.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            File.Move(tmp, FilePath); // atomic rename, non-overwriting
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Applies the file's textSizeFactor and the text-size mode. Default policy: a
    /// missing/malformed file or a missing/non-numeric key is the default, 1.0. The file's
    /// value must pass TextCompat.IsValid; anything else - and any I/O error - applies 1.0.</summary>
    public static float Load()
    {
        EnsureFile();
        var (present, value) = TryRead();
        TextCompat.TextSizeFactor = present ? value : 1f;
        LoadMode();
        return TextCompat.TextSizeFactor;
    }

    static (bool present, float value) TryRead()
    {
        try
        {
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            if (JsonNode.Parse(text, documentOptions: options) is not JsonObject root)
                return (false, 1f);
            if (root[TextSizeFactorKey] is JsonValue { } raw && raw.GetValueKind() == JsonValueKind.Number)
            {
                var factor = raw.GetValue<double>();
                // The legacy default value reads as the default.
                if (Math.Abs(factor - LegacyDefault) < 1e-6) return (true, 1f);
                if (TextCompat.IsValid(factor)) return (true, (float)factor);
            }
            return (true, 1f); // present but no usable value: the default
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or FormatException or InvalidOperationException)
        {
            return (false, 1f); // unreadable: the default, silently
        }
    }

    /// <summary>Watches the settings directory for edits of settings.json, debounced
    /// (250 ms), rereading up to 3 more times, 200 ms apart, while the file is unreadable -
    /// a slow or partial save may still be in flight. Unreadable after the retries applies
    /// the default; a missing file is the default at once.</summary>
    public static void StartWatching()
    {
        lock (Gate)
        {
            if (_watcher is not null) return;
            EnsureFile();
            try
            {
                _debounce = new Timer(_ => Reread(attempt: 0), null, Timeout.Infinite, Timeout.Infinite);
                var watcher = new FileSystemWatcher(Directory)
                {
                    Filter = "*",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                                 | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                };
                FileSystemEventHandler handler = (_, e) => { if (IsSettingsFile(e.FullPath)) Kick(); };
                watcher.Changed += handler;
                watcher.Created += handler;
                watcher.Deleted += handler;
                watcher.Renamed += (_, e) => { if (IsSettingsFile(e.FullPath) || IsSettingsFile(e.OldFullPath)) Kick(); };
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException
                                            or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                _watcher = null; // no watching: first read wins for this process
            }
        }
    }

    /// <summary>Reads the text-size mode: the VELTEVIK_TEXT_SIZE_MODE environment variable wins
    /// over the file's "textSizeMode" key; with neither set, the default mode.</summary>
    public static void LoadMode()
    {
        var fromVariable = TextCompat.ParseMode(Environment.GetEnvironmentVariable("VELTEVIK_TEXT_SIZE_MODE"));
        TextCompat.Mode = fromVariable ?? TextCompat.ParseMode(GetString("textSizeMode")).GetValueOrDefault();
    }

    /// <summary>Reads one top-level string value from the settings file; null when absent,
    /// blank, non-string, or the file is missing/malformed.</summary>
    public static string? GetString(string key)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            if (JsonNode.Parse(text, documentOptions: options) is JsonObject root
                && root[key] is JsonValue { } raw && raw.GetValueKind() == JsonValueKind.String)
            {
                var value = raw.GetValue<string>();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or FormatException or InvalidOperationException) { }
        return null;
    }

    /// <summary>Sets one top-level string value (null removes it), keeping every other key,
    /// then rewrites the file indented through a same-directory temp file and a rename.
    /// Returns false on any failure; callers treat a failed write as best-effort.</summary>
    public static bool SetString(string key, string? value)
    {
        lock (Gate)
        {
            try
            {
                EnsureFile();
                var text = File.ReadAllText(FilePath);
                var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
                if (JsonNode.Parse(text, documentOptions: options) is not JsonObject root) return false;
                if (value is null) root.Remove(key); else root[key] = value;
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
                File.Move(tmp, FilePath, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or JsonException or FormatException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    static bool IsSettingsFile(string path) =>
        path != null && string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);

    static void Kick() => _debounce?.Change(250, Timeout.Infinite);

    static void Reread(int attempt)
    {
        var before       = TextCompat.TextSizeFactor;
        var readable     = File.Exists(FilePath);
        var parsed       = readable ? TryRead() : (present: true, value: 1f); // missing == defaults, settled
        if (!parsed.present && attempt < 3)
        {
            Thread.Sleep(200); // a write may have been in flight - one more reading later
            Reread(attempt + 1);
            return;
        }
        TextCompat.TextSizeFactor = parsed.present ? parsed.value : 1f;
        var modeBefore = TextCompat.Mode;
        LoadMode();
        if (Math.Abs(TextCompat.TextSizeFactor - before) > 0.0001f || modeBefore != TextCompat.Mode) Changed?.Invoke();
    }
}
