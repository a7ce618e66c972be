using SkiaSharp;

namespace InstrumentStudio.Core.Panel;

/// <summary>The box drawn over the capture dialog's picture: the drag as a rectangle, the picture as it is
/// fitted into the box's canvas, and the drag turned into the captured window's own pixels.</summary>
public static class RubberBand
{
    /// <summary>The rectangle between the press and the pointer, whichever way it was dragged.</summary>
    public static BandRect Drag(double x0, double y0, double x1, double y1)
        => new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));

    /// <summary>Where a source of srcW by srcH sits in a box of boxW by boxH when fitted uniformly and centred.</summary>
    public static BandRect Fitted(double boxW, double boxH, int srcW, int srcH)
    {
        if (srcW < 1 || srcH < 1) return new BandRect(0, 0, boxW, boxH);
        var scale = Math.Min(boxW / srcW, boxH / srcH);
        double width = srcW * scale, height = srcH * scale;
        return new BandRect((boxW - width) / 2, (boxH - height) / 2, width, height);
    }

    /// <summary>The part of the drag that lies on the picture.</summary>
    public static BandRect ClampTo(BandRect drag, BandRect fitted)
    {
        double left = Math.Max(drag.X, fitted.X), top = Math.Max(drag.Y, fitted.Y);
        double right = Math.Min(drag.X + drag.Width, fitted.X + fitted.Width);
        double bottom = Math.Min(drag.Y + drag.Height, fitted.Y + fitted.Height);
        return new BandRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>The drag in the source's pixels: left, top, right and bottom, kept inside the source.</summary>
    public static (int x, int y, int right, int bottom) Source(BandRect drag, BandRect fitted, int srcW, int srcH)
    {
        var band = ClampTo(drag, fitted);
        if (fitted.Width <= 0 || fitted.Height <= 0) return (0, 0, 0, 0);
        double sx = srcW / fitted.Width, sy = srcH / fitted.Height;
        int x = Math.Clamp((int)Math.Floor((band.X - fitted.X) * sx), 0, srcW);
        int y = Math.Clamp((int)Math.Floor((band.Y - fitted.Y) * sy), 0, srcH);
        int right = Math.Clamp((int)Math.Ceiling((band.X + band.Width - fitted.X) * sx), 0, srcW);
        int bottom = Math.Clamp((int)Math.Ceiling((band.Y + band.Height - fitted.Y) * sy), 0, srcH);
        return (x, y, right, bottom);
    }

    /// <summary>A copy of the frame's pixels between left, top, right and bottom.</summary>
    public static SKBitmap Copy(SKBitmap frame, int x, int y, int right, int bottom)
    {
        var cut = new SKBitmap(Math.Max(1, right - x), Math.Max(1, bottom - y), frame.ColorType, frame.AlphaType);
        using var canvas = new SKCanvas(cut);
        canvas.DrawBitmap(frame, new SKRect(x, y, right, bottom), new SKRect(0, 0, cut.Width, cut.Height));
        return cut;
    }
}
