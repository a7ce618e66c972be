/*
 * Encodes and decodes the one-line description a tablet gives of its screen, sent over UDP port
 * 9741 in answer to the bare query string. Format writes space-separated key=value fields after
 * the protocol word, and TryParse reads them back into a ViewerSight. TryParse needs only a valid
 * usable size and skips missing or malformed optional fields. Sanitize restricts names and ids to
 * letters, digits and -._ before they go on the wire, and ShortCode turns an id into a
 * four-character label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace InstrumentStudio.Core.Panel;

public static class ViewerBeacon
{
    public const string Protocol = "VELTEVIK-VIEW/1";
    public const int Port = 9741;
    public const string Query = Protocol + "?";

    public static string Format(ViewerSight sight)
    {
        // Sanitizing keeps spaces out of the name and id, so each field stays a single
        // space-separated token that TryParse can split back out.
        var name = Sanitize(sight.Name);
        var id = Sanitize(sight.Id);
        // Density is written with the invariant culture, so the decimal separator is always '.',
        // whatever the host's locale, which matches the invariant parse in TryParse.
        var text = Protocol
            + " id=" + id
            + " name=" + name
            + " usable=" + sight.UsableWidth + "x" + sight.UsableHeight
            + " physical=" + sight.PhysicalWidth + "x" + sight.PhysicalHeight
            + " rot=" + sight.Rotation
            + " density=" + sight.Density.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " insets=" + sight.InsetLeft + "," + sight.InsetTop + "," + sight.InsetRight + "," + sight.InsetBottom;
        // The decoder ceiling rides along only once the viewer knows it.
        if (sight.DecoderLong > 0 && sight.DecoderShort > 0)
            text += " dec=" + sight.DecoderLong + "x" + sight.DecoderShort + " fps=" + sight.DecoderFps;
        return text;
    }

    public static bool IsQuery(string text) =>
        string.Equals(text?.Trim(), Query, StringComparison.Ordinal);

    public static bool TryParse(string text, out ViewerSight sight)
    {
        sight = new ViewerSight();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var line = text.Trim();
        var prefix = Protocol + " ";
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // A line containing token= anywhere, in any case, is rejected outright, whatever its other
        // fields say.
        if (line.Contains("token=", StringComparison.OrdinalIgnoreCase)) return false;
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var equals = item.IndexOf('=');
            // Words with no '=', or with '=' as the first character, are skipped, and a repeated
            // key keeps its last value.
            if (equals <= 0) continue;
            fields[item[..equals]] = item[(equals + 1)..];
        }
        // The usable size is the only required field; without a valid positive WxH the whole line
        // fails.
        if (!fields.TryGetValue("usable", out var usable) || !SplitSize(usable, out var usableWidth, out var usableHeight))
            return false;
        sight.Id = fields.GetValueOrDefault("id") ?? "";
        sight.Name = fields.GetValueOrDefault("name") ?? "";
        sight.UsableWidth = usableWidth;
        sight.UsableHeight = usableHeight;
        if (fields.TryGetValue("physical", out var physical) && SplitSize(physical, out var physicalWidth, out var physicalHeight))
        {
            sight.PhysicalWidth = physicalWidth;
            sight.PhysicalHeight = physicalHeight;
        }
        if (fields.TryGetValue("rot", out var rotation) && int.TryParse(rotation, out var rot))
            sight.Rotation = rot;
        if (fields.TryGetValue("density", out var density)
            && float.TryParse(density, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scale))
            sight.Density = scale;
        if (fields.TryGetValue("insets", out var insets))
        {
            var parts = insets.Split(',');
            if (parts.Length == 4
                && int.TryParse(parts[0], out var l)
                && int.TryParse(parts[1], out var t)
                && int.TryParse(parts[2], out var r)
                && int.TryParse(parts[3], out var b))
            {
                sight.InsetLeft = l;
                sight.InsetTop = t;
                sight.InsetRight = r;
                sight.InsetBottom = b;
            }
        }
        if (fields.TryGetValue("dec", out var dec) && SplitSize(dec, out var a, out var c))
        {
            // The decoder size is stored as its long and short sides, so dec=1080x1920 and
            // dec=1920x1080 both give DecoderLong 1920 and DecoderShort 1080.
            sight.DecoderLong = Math.Max(a, c);
            sight.DecoderShort = Math.Min(a, c);
        }
        // A zero, negative or unparsable fps leaves DecoderFps unchanged.
        if (fields.TryGetValue("fps", out var fps) && int.TryParse(fps, out var rate) && rate > 0)
            sight.DecoderFps = rate;
        return true;
    }

    private static bool SplitSize(string text, out int w, out int h)
    {
        w = h = 0;
        var mark = text.IndexOf('x');
        // Splits at the first 'x', so "1280x800" gives 1280 and 800, while "x800", "0x800" and
        // "1280x800x2" all fail.
        if (mark <= 0) return false;
        return int.TryParse(text[..mark], out w)
            && int.TryParse(text[(mark + 1)..], out h)
            && w > 0 && h > 0;
    }

    public static string ShortCode(string id)
    {
        var text = (id ?? "").Trim();
        // A null or blank id gives an empty code rather than a hash of nothing.
        if (text.Length == 0) return "";
        // This is the 32-bit FNV-1a offset basis, mixed per UTF-16 char with the FNV prime. The
        // 32-letter alphabet leaves out I, O, 0 and 1, and the four characters are the hash's
        // lowest base-32 digits, least significant first.
        var hash = (uint)2166136261;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 16777619;
        }
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = new char[4];
        for (var i = 0; i < 4; i++)
        {
            chars[i] = alphabet[(int)(hash % (uint)alphabet.Length)];
            hash /= (uint)alphabet.Length;
        }
        return new string(chars);
    }

    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "tablet";
        var filtered = new string(value.Trim()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
            .ToArray());
        // Disallowed characters become '_' rather than being dropped, so "Lab tab #2" becomes
        // "Lab_tab__2"; the result is cut to 40 characters.
        return string.IsNullOrEmpty(filtered) ? "tablet" : filtered[..Math.Min(filtered.Length, 40)];
    }
}
