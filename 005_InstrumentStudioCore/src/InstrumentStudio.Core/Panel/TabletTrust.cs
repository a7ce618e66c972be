using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Which tablets may come back without a code. Trust is kept on disk only by a tier that remembers
/// devices (<see cref="TabletPairPolicy.Remembers"/>); a tier that does not is never trusted, whatever
/// the file holds. A viewer admitted in this run is noted for the run only.
/// </summary>
public static class TabletTrust
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Session = new(StringComparer.Ordinal);

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SimulationInstruments", "tablet-trust.json");

    /// <summary>A device the tier remembers as trusted.</summary>
    public static bool IsTrusted(string? viewerId, StudioTier tier)
    {
        if (string.IsNullOrEmpty(viewerId) || !TabletPairPolicy.Remembers(tier)) return false;
        lock (Gate) return Load().Contains(viewerId);
    }

    /// <summary>Keeps the device as trusted, only where the tier remembers devices.</summary>
    public static void Grant(string? viewerId, StudioTier tier)
    {
        if (string.IsNullOrEmpty(viewerId) || !TabletPairPolicy.Remembers(tier)) return;
        lock (Gate)
        {
            var trusted = Load();
            if (!trusted.Add(viewerId)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(trusted.OrderBy(v => v, StringComparer.Ordinal)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The device was admitted during this run.</summary>
    public static bool InSession(string? viewerId)
    {
        if (string.IsNullOrEmpty(viewerId)) return false;
        lock (Gate) return Session.Contains(viewerId);
    }

    public static void NoteSession(string? viewerId)
    {
        if (string.IsNullOrEmpty(viewerId)) return;
        lock (Gate) Session.Add(viewerId);
    }

    private static HashSet<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new(), StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new HashSet<string>(StringComparer.Ordinal);
    }
}
