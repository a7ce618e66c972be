using System;
using System.Collections.Generic;
using System.Globalization;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The geometry a viewer reports about its screen.
///
/// The Viewer reads its display once and sends this, and every consumer reads exactly these
/// fields, so no two readers disagree over which size is usable and which is physical.
///
/// The fields travel in the <c>SCREEN_HEADER</c>. Each hop calls <see cref="FromFields"/>, so a
/// reader without a field says so with <c>0</c> and nothing invents a geometry.
/// </summary>
public sealed class TabletScreenReport
{
    public int UsableWidth { get; init; }
    public int UsableHeight { get; init; }

    public int PhysicalWidth { get; init; }
    public int PhysicalHeight { get; init; }

    /// <summary>The Viewer's display rotation, as it reports it.</summary>
    public int Rotation { get; init; }

    public float Density { get; init; } = 1f;

    public int InsetLeft { get; init; }
    public int InsetTop { get; init; }
    public int InsetRight { get; init; }
    public int InsetBottom { get; init; }

    /// <summary>
    /// The Viewer's largest H.264 decoder, where it could measure one. Zero where nothing is known.
    /// </summary>
    public int DecoderLong { get; init; }
    public int DecoderShort { get; init; }
    public int DecoderFps { get; init; }

    public bool HasSize => UsableWidth > 0 && UsableHeight > 0;
    public bool HasDecoder => DecoderLong > 0 && DecoderShort > 0;

    public string Orientation => UsableWidth < UsableHeight ? "portrait" : "landscape";

    public ViewerSight ToSight(string id, string name) => new()
    {
        Id = id ?? "",
        Name = name ?? "",
        UsableWidth = UsableWidth,
        UsableHeight = UsableHeight,
        PhysicalWidth = PhysicalWidth,
        PhysicalHeight = PhysicalHeight,
        Rotation = Rotation,
        Density = Density,
        InsetLeft = InsetLeft,
        InsetTop = InsetTop,
        InsetRight = InsetRight,
        InsetBottom = InsetBottom,
        DecoderLong = DecoderLong,
        DecoderShort = DecoderShort,
        DecoderFps = DecoderFps
    };

    /// <summary>
    /// The fields as they go on the wire, for the log line. Keyed so a reader takes what it
    /// knows and ignores the rest.
    /// </summary>
    public string Tokens()
    {
        if (!HasSize) return "";
        var out_ = "usable=" + UsableWidth + "x" + UsableHeight
                 + " physical=" + PhysicalWidth + "x" + PhysicalHeight
                 + " rot=" + Rotation
                 + " density=" + Density.ToString(CultureInfo.InvariantCulture)
                 + " insets=" + InsetLeft + "," + InsetTop + "," + InsetRight + "," + InsetBottom;
        if (HasDecoder)
            out_ += " dec=" + DecoderLong + "x" + DecoderShort + " fps=" + DecoderFps;
        return out_;
    }

    /// <summary>
    /// Returns the geometry a viewer attached with, or null when it reported no usable size.
    /// Fields it did not send stay at their defaults.
    /// </summary>
    public static TabletScreenReport? FromFields(IReadOnlyDictionary<string, string> map)
    {
        if (!map.TryGetValue("usable", out var usable) || !Split(usable, out var w, out var h)) return null;

        var physicalW = 0;
        var physicalH = 0;
        if (map.TryGetValue("physical", out var physical)) Split(physical, out physicalW, out physicalH);

        var left = 0; var top = 0; var right = 0; var bottom = 0;
        if (map.TryGetValue("insets", out var insets))
        {
            var parts = insets.Split(',');
            if (parts.Length == 4)
            {
                int.TryParse(parts[0], out left);
                int.TryParse(parts[1], out top);
                int.TryParse(parts[2], out right);
                int.TryParse(parts[3], out bottom);
            }
        }

        var decLong = 0;
        var decShort = 0;
        if (map.TryGetValue("dec", out var dec) && Split(dec, out var dl, out var ds))
        {
            decLong = Math.Max(dl, ds);
            decShort = Math.Min(dl, ds);
        }

        return new TabletScreenReport
        {
            UsableWidth = w,
            UsableHeight = h,
            PhysicalWidth = physicalW,
            PhysicalHeight = physicalH,
            Rotation = FieldInt(map, "rot"),
            Density = FieldFloat(map, "density", 1f),
            InsetLeft = left,
            InsetTop = top,
            InsetRight = right,
            InsetBottom = bottom,
            DecoderLong = decLong,
            DecoderShort = decShort,
            DecoderFps = FieldInt(map, "fps")
        };
    }

    private static int FieldInt(IReadOnlyDictionary<string, string> map, string key) =>
        map.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : 0;

    private static float FieldFloat(IReadOnlyDictionary<string, string> map, string key, float fallback) =>
        map.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
            ? f : fallback;

    private static bool Split(string text, out int w, out int h)
    {
        w = 0; h = 0;
        var at = text.IndexOf('x');
        if (at <= 0) return false;
        if (!int.TryParse(text[..at], out w)) return false;
        if (!int.TryParse(text[(at + 1)..], out h)) return false;
        return w > 0 && h > 0;
    }
}
