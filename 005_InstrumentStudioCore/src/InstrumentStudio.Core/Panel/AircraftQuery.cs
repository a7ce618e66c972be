using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Compares an aircraft rule's text with an aircraft title word by word: case, punctuation, glob
/// characters and a trailing version number do not count, so "Asobo_C172SP*" and "Asobo C172SP"
/// are the same aircraft.
/// </summary>
public static class AircraftQuery
{
    /// <summary>The largest <see cref="Dist"/> at which two texts name the same aircraft.</summary>
    public const int MatchThreshold = 0;

    private static readonly Regex VersionTail = new(@"[\s_\-]*v?\d+(\.\d+)+\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The text without a trailing version number such as " v1.2" or "_2.0.3".</summary>
    public static string TrimVersionTail(string text) => VersionTail.Replace(text ?? "", "").Trim();

    /// <summary>The lower-case words of the text; anything not a letter or digit separates them.</summary>
    public static string[] Split(string text)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        foreach (var c in text ?? "")
        {
            if (char.IsLetterOrDigit(c))
            {
                word.Append(char.ToLowerInvariant(c));
            }
            else if (word.Length > 0)
            {
                words.Add(word.ToString());
                word.Clear();
            }
        }
        if (word.Length > 0) words.Add(word.ToString());
        return words.ToArray();
    }

    /// <summary>How many words stand in one text and not the other.</summary>
    public static int Dist(string[] a, string[] b)
    {
        var left = new HashSet<string>(a, StringComparer.Ordinal);
        var right = new HashSet<string>(b, StringComparer.Ordinal);
        return left.Count(w => !right.Contains(w)) + right.Count(w => !left.Contains(w));
    }
}
