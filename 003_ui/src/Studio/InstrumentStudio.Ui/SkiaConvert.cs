using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace InstrumentStudio.Ui;

/// <summary>A Skia picture as an Avalonia bitmap: the pixels copied once, row by row, as premultiplied BGRA.</summary>
public static class SkiaConvert
{
    public static WriteableBitmap ToWriteableBitmap(SKBitmap source)
    {
        int width = Math.Max(1, source.Width), height = Math.Max(1, source.Height);
        var bmp = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var fb = bmp.Lock();
        using var converted = source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Premul
            ? null : new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var pixels = source;
        if (converted != null && source.Width > 0 && source.Height > 0)
        {
            using var canvas = new SKCanvas(converted);
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(source, 0, 0);
            pixels = converted;
        }
        if (source.Width == 0 || source.Height == 0) return bmp;
        unsafe
        {
            var from = (byte*)pixels.GetPixels();
            var to = (byte*)fb.Address;
            long row = Math.Min(pixels.RowBytes, fb.RowBytes);
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy(from + (long)y * pixels.RowBytes, to + (long)y * fb.RowBytes, fb.RowBytes, row);
        }
        return bmp;
    }
}
