namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// The rows of the hardware editor's per-channel controls – shared by the window
/// and its tests.
/// </summary>
public static class HwChannelList
{
    /// <summary>
    /// One "&lt;board&gt;|&lt;channel&gt;" key per device channel in play: the used and matched keys
    /// plus one for each added device whose prefix belongs to a channel board, without
    /// duplicates (ignoring case) and sorted by key.
    /// </summary>
    public static List<string> Keys(IEnumerable<string> used, IEnumerable<string> matched,
        IEnumerable<AddedDevice> added)
    {
        var addedKeys = added.Select(d => new { Board = HwBoards.All.FirstOrDefault(
                b => b.HasChannel && b.AmPrefix.Equals(d.Prefix, StringComparison.OrdinalIgnoreCase)), d.Channel })
            .Where(x => x.Board != null && x.Channel.Length > 0)
            .Select(x => HwAssignmentSet.ChannelKey(x.Board!.Name, x.Channel));
        return used.Concat(matched).Concat(addedKeys)
            .Where(k => k.Contains('|')).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The added device a channel key is wired to, or null when none matches.</summary>
    public static AddedDevice? AddedFor(string key, IEnumerable<AddedDevice> added)
    {
        var parts = key.Split('|');
        string? prefix = HwBoards.Find(parts[0])?.AmPrefix;
        if (string.IsNullOrEmpty(prefix) || parts.Length < 2) return null;
        return added.FirstOrDefault(d => d.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase) &&
            d.Channel.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
    }
}
