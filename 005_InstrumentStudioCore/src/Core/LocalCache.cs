using System.Security.Cryptography;
using System.Text.Json;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core;

/// <summary>Per-user paths the studio writes to.</summary>
public static class LocalCache
{
    /// <summary>Redirects the whole cache root.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>Base folder: %LOCALAPPDATA%\SimulationInstruments on Windows.</summary>
    public static string Root =>
        RootOverride ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SimulationInstruments");

    /// <summary>Folder for an unpacked bundle: a file-name slug plus a hash of the full path.</summary>
    public static string UnpackFolder(string sourcePath)
    {
        string full = Path.GetFullPath(sourcePath);
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full.ToLowerInvariant())))[..16];
        string slug = new(Path.GetFileNameWithoutExtension(full)
            .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (slug.Length > 40) slug = slug[..40];
        return Path.Combine(Root, "unpacked", slug + "-" + hash);
    }

    /// <summary>Folder-launched instruments keep their .veltevik-props.json in place; packaged ones
    /// get a hashed file under the cache root.</summary>
    public static string PropsFile(string loadedPath, string rootFolder, string instrumentId, bool packaged)
    {
        if (!packaged) return Path.Combine(rootFolder, ".veltevik-props.json");
        string key = string.IsNullOrWhiteSpace(instrumentId)
            ? Path.GetFullPath(loadedPath).ToLowerInvariant()
            : instrumentId;
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..24];
        return Path.Combine(Root, "props", hash + ".json");
    }

    /// <summary>Tolerates a missing file and bad JSON: both read as "no overrides".</summary>
    public static Dictionary<string, string> ReadProps(string file)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(file)) return map;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return map;
            foreach (var p in doc.RootElement.EnumerateObject())
                map[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() ?? ""
                    : p.Value.ToString();
        }
        catch
        {
            // Corrupt overrides must not block load.
        }
        return map;
    }

    /// <summary>Write to a temp file then rename: a crash mid-write must not leave half a JSON doc.</summary>
    public static void WriteProps(string file, Dictionary<string, string> map)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(map,
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, overwrite: true);
    }
}

/// <summary>A thread-safe string list; enumeration works on a snapshot.</summary>
public sealed class LogList : IEnumerable<string>
{
    private readonly List<string> _items = new();

    public int Count { get { lock (this) return _items.Count; } }
    public string this[int i] { get { lock (this) return _items[i]; } }
    public void Add(string line) { lock (this) _items.Add(line); }
    /// <summary>Clamped rather than thrown on: an out-of-range index inserts at the nearest end.</summary>
    public void Insert(int index, string line) { lock (this) _items.Insert(Math.Clamp(index, 0, _items.Count), line); }
    public void AddRange(IEnumerable<string> lines)
    {
        var arr = lines.ToArray();   // materialised outside the lock
        lock (this) _items.AddRange(arr);
    }
    public void Clear() { lock (this) _items.Clear(); }
    public void RemoveAt(int index) { lock (this) _items.RemoveAt(index); }
    public void RemoveRange(int index, int count) { lock (this) _items.RemoveRange(index, count); }
    public bool Contains(string line) { lock (this) return _items.Contains(line); }
    public string[] ToArray() { lock (this) return _items.ToArray(); }
    public List<string> ToList() { lock (this) return new List<string>(_items); }

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)ToArray()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Presentation text for a running .lua's error.</summary>
public static class LuaErrorText
{
    /// <summary>Multi-line, outermost first: each interpreter exception's message with its Lua
    /// stack, and the message of any other exception in the chain.</summary>
    public static string Describe(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is InterpreterException ie)
            {
                // The traceback repeats the message: print only the part after it, labelled "Lua stack:".
                string head = string.IsNullOrEmpty(ie.DecoratedMessage) ? ie.Message : ie.DecoratedMessage;
                sb.AppendLine(head);
                if (ie is Lua54Exception l && l.LuaTraceback is { Length: > 0 } tb)
                {
                    string rest = tb.StartsWith(head, StringComparison.Ordinal)
                        ? tb[head.Length..].TrimStart('\r', '\n') : tb;
                    rest = rest.Replace("stack traceback:", "Lua stack:");
                    if (rest.Length > 0) sb.AppendLine(rest);
                }
                else if (ie.InnerException == null && !head.Contains(".lua:", StringComparison.Ordinal))
                    sb.AppendLine("(no Lua position: a nil was called from C#, e.g. a callback argument that is nil)");
                continue;
            }

            sb.AppendLine(e.Message);
            if (e.Data.Contains("lua-described")) break;
        }
        return sb.ToString().TrimEnd();
    }
}
