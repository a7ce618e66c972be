using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core.App;

/// <summary>
/// Builder and Publisher instruments live in a per-session scratch folder until the person
/// picks "Save to library". The scratch folder is ours, so we may create, rewrite and delete
/// freely inside it; this class only decides which paths those are and what happens on the
/// way in and out. No Avalonia, so the tests need not boot one.
/// </summary>
public static class DraftInstruments
{
    /// <summary>What the modeless offer strip says.</summary>
    public const string SaveOfferText =
        "Builder or Publisher is active on this computer. The instrument you are working on is still a temporary draft that disappears when Studio quits. Save it to your instruments library now?";

    /// <summary>
    /// The per-session scratch folder. Keyed on the process id so two Studio windows on one
    /// machine (each its own process) never share a draft, and so <see cref="SweepStale"/>
    /// can tell which crashed process left folders behind.
    /// </summary>
    public static string SessionRoot => Path.Combine(BaseRoot, Environment.ProcessId.ToString());

    /// <summary>True when <paramref name="path"/> is inside the scratch tree, on any session's folder.</summary>
    public static bool IsDraft(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(BaseRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string EnsureSessionRoot()
    {
        Directory.CreateDirectory(SessionRoot);
        return SessionRoot;
    }

    /// <summary>This session's drafts, all gone. Their folders go with them. Safe when there were none.</summary>
    public static void DiscardSession()
    {
        StoreDemoPack.Cleanup();
        try { if (Directory.Exists(SessionRoot)) Directory.Delete(SessionRoot, true); }
        catch { }
    }

    /// <summary>
    /// Scratch folders left behind by Studio processes that are no longer running (a crash, a
    /// Task Manager kill, power loss). Called once at startup. Returns how many folders were removed.
    ///
    /// A folder whose process id is still running is kept, so two Studio windows on one machine
    /// never delete each other's drafts; a folder not named for a process id is removed too.
    /// </summary>
    public static int SweepStale(Func<int, bool>? isAlive = null)
    {
        isAlive ??= pid =>
        {
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch { return false; }
        };

        if (!Directory.Exists(BaseRoot)) return 0;
        int removed = 0;
        foreach (var dir in Directory.GetDirectories(BaseRoot))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int pid) || (pid != Environment.ProcessId && !isAlive(pid)))
            {
                try { Directory.Delete(dir, true); removed++; } catch { }
            }
        }
        return removed;

    }

    /// <summary>Copies a draft into the library as a normal instrument folder and returns its path.</summary>
    /// <remarks>
    /// The scratch folder is removed after the copy, which is the entire reason the draft lives
    /// in the scratch tree. The UUID rides along when the folder name is one and the library
    /// does not have it yet; otherwise the copy gets a new one.
    /// </remarks>
    public static string SaveToLibrary(string draftFolder, string libraryRoot)
    {
        var named = Path.GetFileName(draftFolder.TrimEnd('\\', '/'));
        string? uuid = Guid.TryParse(named, out _) && !Directory.Exists(Path.Combine(libraryRoot, named))
            ? named : null;

        Directory.CreateDirectory(libraryRoot);
        var saved = InstrumentSaveAs.Copy(draftFolder, libraryRoot, uuid);

        // Only once the library copy exists is it safe to let the scratch original go. A failed
        // delete just leaves the crash-sweep a folder to clear at next startup.
        try { Directory.Delete(draftFolder, true); } catch { }
        return saved;
    }

    /// <summary>
    /// Scratch always lives under a real temp root so a crash can never leave an instrument
    /// folder inside the library tree. A property, not a field, so tests redirect it.
    /// </summary>
    public static string BaseRoot { get; set; } = Path.Combine(Path.GetTempPath(), "CydeMex-drafts");
}
