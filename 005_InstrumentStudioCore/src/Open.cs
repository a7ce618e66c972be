using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace InstrumentStudio.Core;

/// <summary>
/// Packs an open instrument folder into a zip, the form a package travels in (store, get,
/// share). Only the files that belong in the shipped archive go in, in a fixed order, and the
/// target is replaced only once the new archive is complete.
/// </summary>
public static class OpenPacker
{
    /// <summary>Setting key for where Open Packaged Panel last looked. The browser remembers only
    /// the last folder chosen, not typed, so the field stays empty until a pick or a save, and the
    /// start falls back to <see cref="DefaultFolder"/> when that folder is gone.</summary>
    public const string LastFolderKey = "packOpenFolder";

    /// <summary>The app's folder for packaged work, beside the instrument library, the plugin and
    /// the other things the app keeps under its own name.</summary>
    public static string DefaultFolder()
    {
        return Path.Combine(UserFolders.DefaultRoot(), "Packed");
    }

    /// <summary>Where the folder browser should open. The remembered pick if it is still somewhere
    /// on disk, otherwise the app's packaging folder, so a first run and a deleted folder both
    /// land somewhere a save works without asking.</summary>
    public static string StartFolder(string remembered)
    {
        if (!string.IsNullOrWhiteSpace(remembered) && Directory.Exists(remembered))
        {
            return remembered;
        }

        return DefaultFolder();
    }

    /// <summary>The last path segment, separators trimmed, for when the header has no name to give
    /// and the panel's own folder is the next best one.</summary>
    private static string LastSegment(string folder)
    {
        string trimmed = folder.TrimEnd('\\', '/');
        int cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return cut < 0 ? trimmed : trimmed[(cut + 1)..];
    }

    /// <summary>The default save name for a panel: its header name, made safe for a file name,
    /// with the folder's own name when the header has none. Characters a file system rejects would
    /// otherwise silently become underscores at save time, so the dialog would offer a name it then
    /// quietly changes.</summary>
    public static string FileNameFor(string displayName, string folder)
    {
        string raw = string.IsNullOrWhiteSpace(displayName) ? LastSegment(folder) : displayName;
        HashSet<char> bad = new(Path.GetInvalidFileNameChars())
        {
            '<', '>', ':', '"', '/', '\\', '|', '?', '*',
        };
        StringBuilder built = new();
        foreach (char character in raw)
        {
            built.Append(bad.Contains(character) || char.IsControl(character) ? '_' : character);
        }

        // Trailing dots and spaces are invalid on Windows even where they look legal here.
        string safe = built.ToString().Trim().TrimEnd('.', ' ');
        if (safe.Length == 0)
        {
            safe = "instrument";
        }

        // Windows paths are capped at 260 characters; a long header name must not push the whole
        // install location over that, so the stem is held to a budget the save dialog's own folder
        // is nowhere near needing.
        if (safe.Length > 120)
        {
            safe = safe[..120].TrimEnd('.', ' ');
        }

        return safe + ".zip";
    }

    /// <summary>Every file in a package folder that belongs in the shipped archive, as the
    /// relative path it gets inside the zip and the file it comes from.
    ///
    /// Names are ordinal. Ordered by name at every level so the same folder packed on two
    /// machines comes out in the same order.</summary>
    public static List<(string Name, string Source)> Entries(string folder)
    {
        List<(string, string)> found = new();
        void Walk(string dir, string rel)
        {
            IOrderedEnumerable<FileSystemInfo> ordered = new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(x => x.Name, StringComparer.Ordinal);

            foreach (FileSystemInfo entry in ordered)
            {
                string name = rel.Length == 0 ? entry.Name : rel + "/" + entry.Name;
                if (!PackExclusions.IsExcluded(name))
                {
                    if (entry is DirectoryInfo sub)
                    {
                        Walk(sub.FullName, name);
                    }
                    else if (entry is FileInfo file)
                    {
                        found.Add((name, file.FullName));
                    }
                }
            }
        }
        Walk(folder, "");
        return found;
    }

    /// <summary>Pack a folder into a zip, replacing the target. Returns the number of entries
    /// written.
    ///
    /// Refuses a target inside the folder it is packing: that would read the folder it is writing.
    /// Fails before touching the old file when the folder has no logic.lua at its root.
    ///
    /// The file is written to a temporary beside the target and moved into place once it is complete,
    /// so the target is replaced when the pack succeeds, and untouched when it does not.</summary>
    public static int Pack(string folder, string target)
    {
        if (!File.Exists(Path.Combine(folder, "logic.lua")))
        {
            throw new InvalidOperationException("Pick an instrument folder with logic.lua at its root.");
        }

        string output = Path.GetFullPath(target);
        string separator = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        if (output.StartsWith(separator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Save the zip outside the instrument folder.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        string staging = output + ".tmp";
        List<(string, string)> files = Entries(folder);
        using (FileStream stream = File.Create(staging))
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create))
        {
            foreach ((string name, string source) in files)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTime(source);
                using Stream stored = entry.Open();
                using FileStream body = File.OpenRead(source);
                body.CopyTo(stored);
            }
        }

        // Move into place only here. Everything above either throws cleanly or leaves the
        // temporary for the next pack to replace, and the old target survives until the new one
        // is whole.
        File.Move(staging, output, overwrite: true);

        return files.Count;
    }
}
