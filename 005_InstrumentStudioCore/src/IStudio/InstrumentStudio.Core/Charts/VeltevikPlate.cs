/*
 * Reads a binary plate file, checks its 12-byte header, decompresses the body with one of four
 * codecs and replays the drawing operations it holds into an SKPicture with a white background.
 * Parse first reads a JSON metadata block giving size, coordinate quantum, font names and named
 * crops. It then loops over tagged operations (filled or stroked paths, clip push and pop,
 * positioned glyph runs) until a zero tag. The nested Reader keeps the read position and a running
 * point cursor, so points are delta-coded across the whole operation stream, not per path. Draw
 * and Render then map a named crop of the recorded picture onto a destination, optionally rotated
 * or colour-inverted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using SkiaSharp;

namespace InstrumentStudio.Core.Charts;

/// <summary>
/// Renders a .sisplate back into a picture. The draw order IS the file order.
/// </summary>
public sealed class VeltevikPlate : IDisposable
{
    /// <summary>
    /// Decode compares this against header byte 4 and rejects any other value.
    /// </summary>
    public const int Version = 1;

    public float Width { get; }
    public float Height { get; }
    public string Source { get; }
    public IReadOnlyDictionary<string, SKRect> Crops { get; }
    public JsonElement Meta { get; }
    public SKPicture Picture { get; }
    /// <summary>
    /// Number of path operations and text operations replayed by Parse, clip operations excluded.
    /// </summary>
    public int PathCount { get; private set; }
    public int TextCount { get; private set; }

    private VeltevikPlate(float w, float h, string source, Dictionary<string, SKRect> crops,
        JsonElement meta, SKPicture pic, int paths, int texts)
    {
        Width = w; Height = h; Source = source; Crops = crops;
        Meta = meta; Picture = pic; PathCount = paths; TextCount = texts;
    }

    /// <summary>
    /// Releases only the recorded picture; typefaces stay in the shared static cache.
    /// </summary>
    public void Dispose() => Picture.Dispose();

    /// <summary>
    /// Resolves a plate font name to a typeface. The default uses the bundled
    /// Arial metric clone (Fonts/arimo_*) and falls back to Arial by family name.
    /// </summary>
    public static Func<string, SKTypeface> FontResolver { get; set; } = DefaultFont;

    /// <summary>
    /// Shared by all plates and guarded by locking itself; DefaultFont only builds two keys, so it
    /// holds at most two typefaces.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface> FontCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any name containing "Bold" in any case picks the bold face, and every other name picks
    /// regular, including the empty name passed for an out-of-range font index. Lookup goes from a
    /// file beside the executable, to the system Arial family, to Skia's default typeface.
    /// </summary>
    private static SKTypeface DefaultFont(string name)
    {
        bool bold = name.Contains("Bold", StringComparison.OrdinalIgnoreCase);
        string key = bold ? "arimo_bold" : "arimo_regular";
        lock (FontCache)
        {
            if (FontCache.TryGetValue(key, out var hit)) return hit;
            string path = Path.Combine(AppContext.BaseDirectory, "Fonts", key + ".ttf");
            var tf = File.Exists(path) ? SKTypeface.FromFile(path) : null;
            tf ??= SKTypeface.FromFamilyName("Arial", bold ? SKFontStyle.Bold : SKFontStyle.Normal)
                   ?? SKTypeface.Default;
            return FontCache[key] = tf!;
        }
    }

    // --------------------------------------------------------------- load

    public static VeltevikPlate Load(string path) => Decode(File.ReadAllBytes(path));

    public static VeltevikPlate Decode(byte[] file)
    {
        // Header as read here: bytes 0–3 magic, byte 4 version, byte 5 codec, bytes 8–11 the
        // uncompressed body length; bytes 6–7 are not read and the body starts at byte 12.
        if (file.Length < 12 || file[0] != 'S' || file[1] != 'P' || file[2] != 'L' || file[3] != 'T')
            throw new InvalidDataException("not a .sisplate file");
        if (file[4] != Version) throw new InvalidDataException($"unsupported .sisplate version {file[4]}");
        int rawLen = BitConverter.ToInt32(file, 8);
        // 64 << 20 is 64 MiB, a bound checked before the body buffer is allocated.
        if (rawLen < 0 || rawLen > 64 << 20) throw new InvalidDataException("bad body length");
        var raw = new byte[rawLen];
        using (var body = new MemoryStream(file, 12, file.Length - 12))
        using (Stream s = file[5] switch
        {
            0 => body,
            1 => new DeflateStream(body, CompressionMode.Decompress),
            2 => new BrotliStream(body, CompressionMode.Decompress),
            3 => new ZLibStream(body, CompressionMode.Decompress),
            _ => throw new InvalidDataException($"unknown codec {file[5]}"),
        })
        {
            int got = 0;
            // A stream Read may return fewer bytes than asked, so this loops until exactly rawLen
            // bytes arrive; an early end throws, and data past rawLen is ignored.
            while (got < rawLen)
            {
                int n = s.Read(raw, got, rawLen - got);
                if (n <= 0) throw new InvalidDataException("truncated body");
                got += n;
            }
        }
        return Parse(raw);
    }

    private sealed class Reader(byte[] b)
    {
        public int Pos;
        /// <summary>
        /// Parse overwrites this with 1/q from the metadata; 0.1 corresponds to the default q of
        /// 10.
        /// </summary>
        public float Scale = 0.1f;
        /// <summary>
        /// Absolute quantized coordinates that Pt accumulates; they carry over between paths and
        /// text runs for the whole plate.
        /// </summary>
        private long cx, cy;

        public byte Byte() => Pos < b.Length ? b[Pos++] : throw new InvalidDataException("unexpected end of plate");
        public uint U32()
        {
            if (Pos + 4 > b.Length) throw new InvalidDataException("unexpected end");
            uint v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v;
        }
        /// <summary>
        /// Varint with low 7 bits first and the high bit meaning more bytes follow: 0xAC 0x02 gives
        /// 0x2C | 2 &lt;&lt; 7 = 300. More than ten bytes throws.
        /// </summary>
        public ulong U()
        {
            ulong r = 0; int sh = 0;
            while (true)
            {
                byte v = Byte();
                r |= (ulong)(v & 0x7F) << sh;
                if ((v & 0x80) == 0) return r;
                sh += 7; if (sh > 63) throw new InvalidDataException("varint too long");
            }
        }
        /// <summary>
        /// Zigzag decoding maps 0, 1, 2, 3 to 0, -1, 1, -2, so small negative deltas stay short.
        /// </summary>
        public long I() { ulong z = U(); return (long)(z >> 1) ^ -(long)(z & 1); }
        /// <summary>Reads an element count, each element taking at least minBytes of the remaining data.</summary>
        public int Count(int minBytes)
        {
            ulong n = U();
            // Rejects counts that would need more bytes than remain: with 10 bytes left and
            // minBytes 3, at most 3 is allowed. Dividing first keeps the check free of overflow.
            if (n > (ulong)(b.Length - Pos) / (ulong)minBytes)
                throw new InvalidDataException("count exceeds plate data");
            return (int)n;
        }
        public SKPoint Pt()
        {
            // With Scale 0.1, cursor (100, 50) and deltas +20, -10, the cursor becomes (120, 40)
            // and the point (12, 4).
            cx += I(); cy += I();
            return new SKPoint(cx * Scale, cy * Scale);
        }
        /// <summary>
        /// Segment opcodes: 0 move, 1 line, 2 cubic with two control points and an end, 3 close,
        /// and 4 an axis-aligned rectangle from two corners given in either order.
        /// </summary>
        public SKPath Path()
        {
            var p = new SKPath();
            int n = (int)U();
            for (int i = 0; i < n; i++)
            {
                switch (Byte())
                {
                    case 0: p.MoveTo(Pt()); break;
                    case 1: p.LineTo(Pt()); break;
                    case 2: { var c1 = Pt(); var c2 = Pt(); var to = Pt(); p.CubicTo(c1, c2, to); break; }
                    case 3: p.Close(); break;
                    case 4: { var a0 = Pt(); var a1 = Pt(); p.AddRect(SKRect.Create(Math.Min(a0.X, a1.X), Math.Min(a0.Y, a1.Y),
                            Math.Abs(a1.X - a0.X), Math.Abs(a1.Y - a0.Y))); break; }
                    default: throw new InvalidDataException("bad segment");
                }
            }
            return p;
        }
    }

    private static VeltevikPlate Parse(byte[] b)
    {
        var r = new Reader(b);
        int metaLen = r.Count(1);
        // Clone detaches the root element from the document's buffer, so Meta stays valid after
        // parsing.
        var meta = JsonDocument.Parse(new ReadOnlyMemory<byte>(b, r.Pos, metaLen)).RootElement.Clone();
        r.Pos += metaLen;

        float w = (float)meta.GetProperty("w").GetDouble();
        float h = (float)meta.GetProperty("h").GetDouble();
        // q is quantized units per point, and every coordinate is divided by it; with no q,
        // coordinates are tenths of a point.
        float q = meta.TryGetProperty("q", out var qe) ? (float)qe.GetDouble() : 10f;
        r.Scale = 1f / q;

        var fonts = new List<string>();
        if (meta.TryGetProperty("fonts", out var fe))
            foreach (var f in fe.EnumerateArray()) fonts.Add(f.GetString() ?? "");

        // "full" always exists and covers the whole plate. Names match case-insensitively, and a
        // valid "full" in the metadata replaces it.
        var crops = new Dictionary<string, SKRect>(StringComparer.OrdinalIgnoreCase)
        {
            ["full"] = new SKRect(0, 0, w, h),
        };
        if (meta.TryGetProperty("crops", out var ce))
            foreach (var p in ce.EnumerateObject())
            {
                // Crop values are fractions of width and height as left, top, right, bottom: [0,
                // 0.5, 0.5, 1] on a 200×100 plate gives (0, 50, 100, 100). Wrong lengths or
                // inverted edges are skipped silently.
                var a = p.Value.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                if (a.Length == 4 && a[2] > a[0] && a[3] > a[1])
                    crops[p.Name] = new SKRect(a[0] * w, a[1] * h, a[2] * w, a[3] * h);
            }

        // replay
        using var rec = new SKPictureRecorder();
        var canvas = rec.BeginRecording(new SKRect(0, 0, w, h));
        // The white background is recorded into the picture, so Draw paints an opaque crop.
        canvas.Clear(SKColors.White);

        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        int paths = 0, texts = 0;

        while (true)
        {
            byte tag = r.Byte();
            if (tag == 0) break; // end of ops
            switch (tag)
            {
                case 1: // path
                {
                    // Flag bit 0 means fill, bit 1 even-odd fill rule and bit 2 stroke; the fill
                    // is drawn before the stroke.
                    byte flags = r.Byte();
                    uint fill_ = 0, str = 0;
                    float wdt = 0f;
                    float[]? dash = null;
                    float phase = 0f;
                    int capj = 0;
                    if ((flags & 1) != 0) fill_ = r.U32();
                    if ((flags & 4) != 0)
                    {
                        str = r.U32();
                        // Stroke width, dash lengths and phase are stored in hundredths.
                        wdt = r.U() / 100f;
                        capj = r.Byte(); // StrokeCap (bits 0..1) | StrokeJoin << 2
                        int nd = r.Count(1);
                        if (nd > 0)
                        {
                            // The dash effect takes on/off pairs, so an odd list is repeated once:
                            // [3] becomes [3, 3] and [2, 1, 4] becomes [2, 1, 4, 2, 1, 4].
                            dash = new float[nd % 2 == 1 ? nd * 2 : nd];
                            for (int k = 0; k < nd; k++) dash[k] = (float)r.U() / 100f;
                            if (nd % 2 == 1)
                                for (int k = 0; k < nd; k++) dash[nd + k] = dash[k];
                        }
                        phase = (float)r.U() / 100f;
                    }
                    using var p = r.Path();
                    p.FillType = (flags & 2) != 0 ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
                    if ((flags & 1) != 0) { fill.Color = new SKColor(fill_); canvas.DrawPath(p, fill); }
                    if ((flags & 4) != 0)
                    {
                        stroke.Color = new SKColor(str);
                        stroke.StrokeWidth = wdt;
                        stroke.StrokeCap = (capj & 3) switch { 1 => SKStrokeCap.Round, 2 => SKStrokeCap.Square, _ => SKStrokeCap.Butt };
                        stroke.StrokeJoin = (capj >> 2 & 3) switch { 1 => SKStrokeJoin.Round, 2 => SKStrokeJoin.Bevel, _ => SKStrokeJoin.Miter };
                        // The stroke paint is reused across operations, so the previous effect is
                        // disposed first. No dash list, or one of all zero lengths, leaves a solid
                        // line.
                        stroke.PathEffect?.Dispose();
                        stroke.PathEffect = dash != null && dash.Length > 0 && dash.Any(d => d > 0)
                            ? SKPathEffect.CreateDash(dash, phase) : null;
                        canvas.DrawPath(p, stroke);
                    }
                    paths++;
                    break;
                }
                // Each clip pushes a save level that tag 3 pops later; clips nest by intersection.
                case 2: // clip
                {
                    bool ev = r.Byte() != 0;
                    using var p = r.Path();
                    p.FillType = ev ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
                    canvas.Save();
                    canvas.ClipPath(p, SKClipOperation.Intersect, true);
                    break;
                }
                case 3:
                    // Skipping restores at the base level means extra pops are ignored, and clips
                    // still open after the loop are closed there.
                    if (canvas.SaveCount > 1) canvas.Restore();
                    break;
                case 4: // text
                {
                    int fontIdx = (int)r.U();
                    float size = (float)r.U() / 100f;
                    uint col = r.U32();
                    // The signed angle is in hundredths of a degree: 9000 becomes 90°, which is
                    // π/2 radians.
                    float angle = r.I() / 100f * MathF.PI / 180f;
                    // Each glyph needs at least one byte for its id and one for each point delta.
                    int n = r.Count(3); // glyph id + point x + point y
                    var gids = new int[n];
                    var pos = new SKPoint[n];
                    for (int i = 0; i < n; i++) { gids[i] = (int)r.U(); pos[i] = r.Pt(); }
                    var tf = FontResolver(fontIdx < fonts.Count ? fonts[fontIdx] : "");
                    using var font = new SKFont(tf, size, 1, 0);
                    var glyphs = new ushort[n];
                    // The stored values are looked up as character codes in the resolved typeface,
                    // so a different typeface may yield different glyph ids.
                    for (int i = 0; i < n; i++) glyphs[i] = tf.GetGlyph(gids[i]);
                    // One rotation-scale transform per glyph: the letters follow the run's angle.
                    var xf = new SKRotationScaleMatrix[n];
                    var (sin, cos) = MathF.SinCos(angle);
                    // Every glyph gets scale 1 with the run's rotation, anchored at its own
                    // absolute position; this is why the blob is drawn at 0, 0.
                    for (int i = 0; i < n; i++) xf[i] = new SKRotationScaleMatrix(cos, sin, pos[i].X, pos[i].Y);
                    using var tb = new SKTextBlobBuilder();
                    var buf = tb.AllocateRotationScaleRun(font, n);
                    buf.SetGlyphs(glyphs);
                    buf.SetRotationScale(xf);
                    using var blob = tb.Build();
                    // Build can return null, such as for an empty run; the text counter counts the
                    // operation either way.
                    if (blob != null)
                    {
                        fill.Color = new SKColor(col);
                        canvas.DrawText(blob, 0, 0, fill);
                    }
                    texts++;
                    break;
                }
                default:
                    throw new InvalidDataException($"unknown op {tag} at {r.Pos - 1}");
            }
        }
        while (canvas.SaveCount > 1) canvas.Restore();

        var pic = rec.EndRecording();
        string source = meta.TryGetProperty("source", out var se) ? se.GetString() ?? "" : "";
        return new VeltevikPlate(w, h, source, crops, meta, pic, paths, texts);
    }

    // --------------------------------------------------------------- draw

    /// <summary>Draw the named crop into dest. rotationDeg is clockwise about the
    /// centre of dest.</summary>
    public bool Draw(SKCanvas canvas, string crop, SKRect dest, float rotationDeg = 0f, bool night = false)
    {
        // A null or empty crop means "full"; an unknown name returns false without drawing.
        if (!Crops.TryGetValue(string.IsNullOrEmpty(crop) ? "full" : crop, out var src)) return false;
        if (dest.Width <= 0 || dest.Height <= 0 || src.Width <= 0 || src.Height <= 0) return false;

        // Order matters: rotate about dest's centre, clip to dest, then map src onto dest. For src
        // (0, 50, 100, 100) and dest (10, 10, 210, 110), the scale is 2 and source point (0, 50)
        // lands at (10, 10). Differing aspect ratios stretch the picture.
        canvas.Save();
        if (rotationDeg != 0) canvas.RotateDegrees(rotationDeg, dest.MidX, dest.MidY);
        canvas.ClipRect(dest, SKClipOperation.Intersect, true);
        canvas.Translate(dest.Left, dest.Top);
        canvas.Scale(dest.Width / src.Width, dest.Height / src.Height);
        canvas.Translate(-src.Left, -src.Top);

        if (night)
        {
            // Night mode: invert the colour channels, keep alpha.
            using var diff = new SKPaint
            {
                ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    -1, 0, 0, 0, 1,
                     0,-1, 0, 0, 1,
                     0, 0,-1, 0, 1,
                     0, 0, 0, 1,   0,
                }),
            };
            canvas.DrawPicture(Picture, diff);
        }
        else
        {
            canvas.DrawPicture(Picture);
        }
        // Undoes the transform and clip, leaving the caller's canvas as it was.
        canvas.Restore();
        return true;
    }

    /// <summary>Render a crop at a given scale (pixels per source point).</summary>
    public SKBitmap Render(string crop, float pixelsPerPoint)
    {
        // Unlike Draw, an unknown crop name throws here, from the dictionary indexer.
        var src = Crops[string.IsNullOrEmpty(crop) ? "full" : crop];
        // Size is rounded with a floor of one pixel: a 200×100 crop at 2.5 gives 500×250.
        var bmp = new SKBitmap(Math.Max(1, (int)MathF.Round(src.Width * pixelsPerPoint)),
                               Math.Max(1, (int)MathF.Round(src.Height * pixelsPerPoint)), false);
        using var cv = new SKCanvas(bmp);
        cv.Clear(SKColors.White);
        Draw(cv, crop, new SKRect(0, 0, bmp.Width, bmp.Height));
        return bmp;
    }
}
