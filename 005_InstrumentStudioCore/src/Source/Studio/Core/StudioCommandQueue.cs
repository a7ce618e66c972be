namespace InstrumentStudio.Core;

/// <summary>
/// The app's command transport: one small file per command in a queue directory,
/// drained when the app ticks.
/// Format: "verb\narg" (one line when there is no argument).
/// </summary>
public static class StudioCommandQueue
{
    /// <summary>The known verbs; a queue file with any other verb is rejected by Parse.</summary>
    public static readonly string[] Verbs = { "open", "datarefs", "stop" };

    /// <summary>Parses one queue file's text; null when the verb is unrecognized
    /// (fail-closed). The arg may be empty (verbs like stop carry none), trimmed.</summary>
    public static (string Verb, string Arg)? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var newline = text.IndexOf('\n');
        var verb    = (newline < 0 ? text : text[..newline]).Trim();
        var arg     = newline < 0 ? "" : text[(newline + 1)..].Trim();
        return Array.IndexOf(Verbs, verb) < 0 ? null : (verb, arg);
    }

    /// <summary>Formats one verb's wire text (verb, newline, arg).</summary>
    public static string Format(string verb, string arg) => verb + "\n" + arg;

    /// <summary>Writes one command file: the file name embeds UTC ticks (20 digits) and a
    /// GUID, so two writers never collide on a name and names sort by time. Atomic: the
    /// temp name never matches the scanned pattern, so a reader never sees a half-written
    /// file. Returns the written path.</summary>
    public static string Write(string dir, string verb, string arg)
    {
        System.IO.Directory.CreateDirectory(dir);
        var file = System.IO.Path.Combine(dir, DateTime.UtcNow.Ticks.ToString("D20")
            + "-" + Guid.NewGuid().ToString("N") + ".cmd");
        System.IO.File.WriteAllText(file + ".tmp", Format(verb, arg));
        System.IO.File.Move(file + ".tmp", file);
        return file;
    }

    /// <summary>Drains the queue in ordinal file-name order (oldest first), deleting every
    /// .cmd file it reads; stale or malformed commands are dropped.</summary>
    public static List<(string Verb, string Arg)> Take(string dir,
        TimeSpan? maxAge = null) // null = two minutes
    {
        var commands = new List<(string, string)>();
        if (!System.IO.Directory.Exists(dir)) return commands;
        var limit = maxAge ?? TimeSpan.FromMinutes(2);
        foreach (var file in System.IO.Directory.GetFiles(dir, "*.cmd")
                     .OrderBy(x => x, StringComparer.Ordinal))
        {
            try
            {
                var fresh = DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(file) < limit;
                var text = System.IO.File.ReadAllText(file);
                System.IO.File.Delete(file);
                if (fresh && Parse(text) is { } command) commands.Add(command);
                // stale or malformed: consumed quietly both
            }
            catch { } // a transient lock must not wedge the tick
        }
        return commands;
    }
}
