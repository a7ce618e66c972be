namespace InstrumentStudio.Core.Panel;

/// <summary>
/// A folder as a menu of paths shows it: the home folder as ~, and a long path with its middle left out,
/// keeping the drive or first folder and the last two folders.
/// </summary>
public static class InstrumentMenuPath
{
    const int Longest = 60;

    public static string Display(string path)
    {
        var sep = Path.DirectorySeparatorChar;
        var compare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(sep);
        var s = path;
        if (home.Length > 0 && (string.Equals(s, home, compare) || s.StartsWith(home + sep, compare)))
            s = "~" + s[home.Length..];
        if (s.Length <= Longest) return s;
        var parts = s.TrimEnd(sep).Split(sep);
        if (parts.Length <= 3) return s;
        return parts[0] + sep + "…" + sep + parts[^2] + sep + parts[^1];
    }
}
