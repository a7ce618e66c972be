using System.Globalization;

namespace InstrumentStudio.Core;

/// <summary>Stream names, device ids and the VSUB/VFR line format of X-Plane video streams.</summary>
public static class XplVideo
{
    public const string Prefix = "xpl/";

    // Underscores are optional and case is ignored: GNS430_1 and gns4301 fold alike.
    private static string Fold(string s) => s.Replace("_", "").ToUpperInvariant();

    public static bool TryStreamName(string key, out string name)
    {
        name = "";
        if (key == null || !key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        name = key[Prefix.Length..].Trim();
        return true;
    }

    private static string Strip(string name) =>
        name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? name[Prefix.Length..] : name;

    /// <summary>Named streaming devices and their ids. <c>gauges[n]</c> and <c>panel</c> are
    /// handled separately.</summary>
    private static readonly (string Name, int Id)[] Devices =
    {
        ("GNS430_1", 0), ("GNS430_2", 1),
        ("GNS530_1", 2), ("GNS530_2", 3),
        ("CDU739_1", 4), ("CDU739_2", 5),
        ("G1000_PFD_1", 6), ("G1000_PFD1", 6), ("G1000_PFD", 6),
        ("G1000_MFD", 7), ("G1000_MFD_1", 7), ("G1000_MFD1", 7),
        ("G1000_PFD_2", 8), ("G1000_PFD2", 8),
        ("CDU815_1", 9), ("CDU815_2", 10),
        ("Primus_PFD_1", 11), ("Primus_PFD_2", 12),
        ("Primus_MFD_1", 13), ("Primus_MFD_2", 14), ("Primus_MFD_3", 15),
        ("Primus_RMU_1", 16), ("Primus_RMU_2", 17),
        ("MCDU_1", 18), ("MCDU_2", 19), ("MCDU_3", 24),
    };

    /// <summary>Device id for a stream name like "GNS430_1"/"G1000_PFD1";
    /// -1 means not a device.</summary>
    public static int DeviceId(string name)
    {
        string folded = Fold(Strip(name));
        foreach (var (n, id) in Devices)
            if (Fold(n) == folded) return id;
        return -1;
    }

    public static int GaugesIndex(string name)
    {
        name = Strip(name);
        if (!name.StartsWith("gauges", StringComparison.Ordinal)) return -1;
        string tail = name["gauges".Length..];
        if (tail.Length == 0) return 1; // "gauges" alone == gauges[1]
        if (tail.Length < 3 || tail[0] != '[' || tail[^1] != ']') return -1;
        string digits = tail[1..^1];
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return -1;
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n <= 8 ? n : -1;
    }

    /// <summary>A name that maps to a device, a gauges index or the panel.</summary>
    public static bool IsKnown(string name) =>
        DeviceId(name) >= 0 || GaugesIndex(name) >= 0 || IsPanel(name);

    public static bool IsPanel(string name)
    {
        if (name.StartsWith(Prefix, StringComparison.Ordinal)) name = name[4..];
        return string.Equals(name.Replace("_", ""), "panel", StringComparison.OrdinalIgnoreCase);
    }

    // --- Additive blend ------------------------------------------------------------------------

    /// <summary>Per-channel min(255, a+b) over RGBA pixels, with alpha set to 255.</summary>
    public static void AddLayers(Span<byte> dst, ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        for (int i = 0; i + 3 < dst.Length; i += 4)
        {
            for (int c = 0; c < 3; c++)
                dst[i + c] = (byte)Math.Min(255, (int)a[i + c] + b[i + c]);
            dst[i + 3] = 255;
        }
    }

    // --- Frame path math -----------------------------------------------------------------------

    /// <summary>Clamps a top-left based crop rectangle to the texture and returns it with a
    /// bottom-left row origin. A non-positive size means the whole texture.</summary>
    public static bool CropRect(int texW, int texH, int x, int y, int w, int h,
                                out int gx, out int gy, out int gw, out int gh)
    {
        gx = gy = gw = gh = 0;
        if (w <= 0 || h <= 0) { x = 0; y = 0; w = texW; h = texH; }
        int l = Math.Max(0, x), t = Math.Max(0, y);
        int r = Math.Min(texW, x + w), b = Math.Min(texH, y + h);
        if (r <= l || b <= t) return false;
        gx = l; gw = r - l; gh = b - t;
        gy = texH - b;
        return true;
    }

    /// <summary>VSUB id name fps maxWidth [cx cy cw ch]. The crop is left off unless both its
    /// width and height are positive.</summary>
    public static string SubscribeLine(int id, string name, int fps, int maxW,
                                       int cx = 0, int cy = 0, int cw = 0, int ch = 0) =>
        cw <= 0 || ch <= 0
            ? string.Create(CultureInfo.InvariantCulture, $"VSUB {id} {name} {fps} {maxW}")
            : string.Create(CultureInfo.InvariantCulture, $"VSUB {id} {name} {fps} {maxW} {cx} {cy} {cw} {ch}");

    /// <summary>True iff <c>line</c> is a well-formed <c>VFR id w h JPG n</c> header.</summary>
    public static bool TryParseFrameHeader(string line, out int id, out int w, out int h, out int len)
    {
        id = w = h = len = 0;
        // Exactly six space-separated fields; the payload is n raw bytes after the line.
        if (!line.StartsWith("VFR ", StringComparison.Ordinal)) return false;
        string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return f.Length == 6 && f[4] == "JPG"
            && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
            && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
            && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out h)
            && int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out len)
            && len is >= 0 and <= 32 * 1024 * 1024;
    }
}

/// <summary>Splits an incoming byte stream into text lines and binary frames, whatever the
/// transport's packet boundaries were.</summary>
public sealed class XplStreamReader
{
    private byte[] _buf = new byte[64 * 1024];
    private int _len;
    private int _id;
    private int _w, _h;
    private int _need = -1; // >=0: payload bytes still owed to the current VFR header

    public Action<string>? Line;
    public Action<int, int, int, byte[]>? Frame;

    public void Reset() { _len = 0; _need = -1; }

    public void Feed(byte[] data, int offset, int count)
    {
        if (_len + count > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
        Buffer.BlockCopy(data, offset, _buf, _len, count);
        _len += count;

        int o = 0;
        while (true)
        {
            if (_need >= 0)
            {
                if (_len - o < _need) break;                       // wait for the rest of the payload
                var jpg = _buf.AsSpan(o, _need).ToArray();
                o += _need;
                _need = -1;
                Frame?.Invoke(_id, _w, _h, jpg);
                continue;
            }
            int nl = Array.IndexOf(_buf, (byte)'\n', o, _len - o);
            if (nl < 0) break;                                     // no complete line yet
            string s = System.Text.Encoding.UTF8.GetString(_buf, o, nl - o).TrimEnd('\r');
            o = nl + 1;
            if (XplVideo.TryParseFrameHeader(s, out int id, out int w, out int h, out int len))
            { _id = id; _w = w; _h = h; _need = len; }
            else if (s.Length > 0) Line?.Invoke(s);                // blank lines are skipped
        }
        if (o > 0)
        {
            Buffer.BlockCopy(_buf, o, _buf, 0, _len - o);
            _len -= o;
        }
    }
}
