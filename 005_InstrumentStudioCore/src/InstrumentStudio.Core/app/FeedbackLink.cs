using System;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core.App;

/// <summary>
/// Where Studio's Help → Report a problem and Help → Request a feature point. The form
/// itself lives on the site at <c>/report/</c>; Studio only opens it, with the two facts
/// it already knows.
///
/// Pure on purpose, so the URL can be built and asserted by a test.
/// </summary>
public static class FeedbackLink
{
    public const string BaseUrl = "https://cydemex.com/report/";

    // Upper bounds for the two fields sent along.
    public const int MaxVersion = 50;
    public const int MaxOs = 100;

    public enum Kind { Bug, Feature }

    public static string Build(Kind kind, string? version, string? os)
    {
        var type = kind == Kind.Feature ? "feature" : "bug";
        return BaseUrl + "?type=" + type
             + "&version=" + Uri.EscapeDataString(bag(version, MaxVersion))
             + "&os=" + Uri.EscapeDataString(bag(os, MaxOs));
    }

    /// <summary>The form for this computer right now.</summary>
    public static string ForThisComputer(Kind kind) => Build(kind, BuildInfo.Version, OsDescription());

    /// <summary>
    /// "Windows 11 x64", "macOS 14 arm64". The kind of OS and the architecture are the
    /// whole point: "it crashes" is half an answer without them.
    /// </summary>
    public static string OsDescription()
    {
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(); // x64, arm64
        string os;
        if (OperatingSystem.IsWindows())
            os = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
        else if (OperatingSystem.IsMacOS())
            os = "macOS " + Environment.OSVersion.Version.ToString(Math.Clamp(Environment.OSVersion.Version.Build > 0 ? 3 : 2, 2, 3));
        else if (OperatingSystem.IsLinux())
            os = "Linux";
        else
            os = RuntimeInformation.OSDescription.Trim();
        return os + " " + arch;
    }

    internal static string bag(string? s, int max)
    {
        s = (s ?? "").Trim();
        if (s.Length <= max) return s;
        s = s[..max];
        // Never cut in the middle of a surrogate pair.
        return char.IsHighSurrogate(s[^1]) ? s[..^1] : s;
    }
}
