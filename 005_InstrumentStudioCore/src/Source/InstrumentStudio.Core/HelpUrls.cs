using System;
using System.Linq;

namespace InstrumentStudio.Core;

public static class HelpUrls
{
    /// Trims a user-entered help address down to one that is safe to follow, or declines it.
    public static bool TryNormalize(string? raw, out string url)
    {
        url = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string value = raw.Trim();
        // No spaces. A space would let "https://ok.example x;y|z" ride along as process arguments.
        if (value.Any(char.IsWhiteSpace)) return false;

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // http(s) only. Not file://, not custom scheme handlers.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (string.IsNullOrEmpty(uri.Host)) return false;

        url = value;
        return true;
    }
}
