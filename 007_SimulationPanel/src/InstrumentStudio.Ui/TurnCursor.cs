using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace SimulationPanel.Desktop.Views;

/// <summary>GP encoder rotation: an arc with a comma arrowhead.</summary>
internal static class TurnCursor
{
    public static Cursor Make(bool clockwise, bool outer = false) => ToCursor(Draw(clockwise, outer));

    /// <summary>Clockwise: arc over the top to the right with the arrowhead hanging just below the right end; the bare stub carries on round under it so the hook opens the other way. Counter-clockwise mirrors this.</summary>
    internal static SKBitmap Draw(bool clockwise, bool outer)
    {
        var bmp = new SKBitmap(32, 32, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using (var cv = new SKCanvas(bmp))
        {
            cv.Clear(SKColors.Transparent);
            using var stroke = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };
            cv.DrawArc(outer ? new SKRect(-1f, -1f, 33f, 33f) : new SKRect(7f, 7f, 25f, 25f), startAngle: -90f, sweepAngle: clockwise ? 180f : -180f, useCenter: false, stroke);
            using var line = new SKPaint { Color = SKColors.White, IsAntialias = true, StrokeWidth = 2f, StrokeCap = SKStrokeCap.Round };
            cv.DrawLine(12f, 16f, 20f, 16f, line);
            if (clockwise) cv.DrawLine(16f, 12f, 16f, 20f, line);
            using var head = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
            using var path = new SKPath();
            int cy = outer ? 30 : 25;
            path.MoveTo(clockwise ? 10 : 22, cy);
            path.LineTo(16, cy - 3);
            path.LineTo(16, cy + 3);
            path.Close();
            cv.DrawPath(path, head);
        }

        return bmp;
    }

    private static Cursor ToCursor(SKBitmap bmp)
    {
        using (bmp)
        {
            var wb = new WriteableBitmap(new PixelSize(32, 32), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = wb.Lock())
            {
                var bytes = bmp.Bytes;
                for (int y = 0; y < 32; y++) System.Runtime.InteropServices.Marshal.Copy(bytes, y * 32 * 4, fb.Address + y * fb.RowBytes, 32 * 4);
            }

            return new Cursor(wb, new PixelPoint(16, 16));
        }
    }
}
