using SkiaSharp;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Panel;

/// <summary>An instrument on a running panel that waits for a licence: drawn as its package's preview
/// picture under the demo watermark, with a Buy and an Enter order code... spot, until it starts.</summary>
public sealed class LockedInstrument : IDisposable
{
    /// <summary>What a press on the preview asks for.</summary>
    public enum Action
    {
        None,
        Buy,
        EnterOrderCode
    }

    private readonly SKBitmap? _preview;
    private SKBitmap? _frame;

    private LockedInstrument(PanelInstrument placement, string name, SKBitmap? preview)
    {
        Placement = placement;
        Name = name;
        _preview = preview;
    }

    /// <summary>The placement it holds on the panel.</summary>
    public PanelInstrument Placement { get; }

    /// <summary>The instrument's name, from the package card (else the file name).</summary>
    public string Name { get; }

    /// <summary>Hold a placement whose package cannot open yet: its name and preview picture are read
    /// from the package's plain files, which need no licence.</summary>
    public static LockedInstrument From(PanelInstrument placement)
    {
        var path = placement.PackagePath ?? "";
        var package = SealedPackage.Read(path);
        var name = string.IsNullOrWhiteSpace(package.Header.name)
            ? Path.GetFileNameWithoutExtension(path)
            : package.Header.name;
        var preview = package.PlainFiles.TryGetValue("preview.png", out var png) ? SKBitmap.Decode(png) : null;
        return new LockedInstrument(placement, name, preview);
    }

    /// <summary>The preview at the given size; drawn again only when the size changes.</summary>
    public SKBitmap Render(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (_frame != null && _frame.Width == width && _frame.Height == height) return _frame;
        var frame = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(frame))
        {
            var dest = new SKRect(0, 0, width, height);
            c.Clear(new SKColor(20, 22, 26));
            if (_preview != null)
            {
                float scale = Math.Min(width / (float)_preview.Width, height / (float)_preview.Height);
                float w = _preview.Width * scale, h = _preview.Height * scale;
                c.DrawBitmap(_preview, SKRect.Create((width - w) / 2f, (height - h) / 2f, w, h));
            }
            using (var dim = new SKPaint { Color = new SKColor(0, 0, 0, 110) }) c.DrawRect(dest, dim);
            StoreDemoPack.DrawWatermark(c, dest);

            float nameSize = Math.Clamp(height * 0.07f, 9f, 28f);
            using var title = new SKPaint
            {
                Color = SKColors.White, IsAntialias = true, TextSize = nameSize, TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold)
            };
            FitText(title, Name, width * 0.9f);
            c.DrawText(Name, width / 2f, height * 0.16f + nameSize, title);

            var (buy, code) = Layout(width, height);
            DrawButton(c, buy, "Buy", new SKColor(46, 125, 220));
            DrawButton(c, code, "Enter order code…", new SKColor(70, 76, 88));
        }
        _frame?.Dispose();
        _frame = frame;
        return frame;
    }

    /// <summary>The spot of a preview of the given size under a point in its own pixels.</summary>
    public static Action HitTest(int width, int height, double x, double y)
    {
        var (buy, code) = Layout(Math.Max(1, width), Math.Max(1, height));
        if (buy.Contains((float)x, (float)y)) return Action.Buy;
        if (code.Contains((float)x, (float)y)) return Action.EnterOrderCode;
        return Action.None;
    }

    public void Dispose()
    {
        _frame?.Dispose();
        _frame = null;
        _preview?.Dispose();
    }

    /// <summary>The two buttons, side by side below the middle, clear of the watermark's footer.</summary>
    private static (SKRect Buy, SKRect Code) Layout(int width, int height)
    {
        float bw = Math.Clamp(width * 0.36f, 40f, 220f);
        float bh = Math.Clamp(height * 0.09f, 14f, 40f);
        float gap = bw * 0.08f;
        float top = height * 0.66f;
        float mid = width / 2f;
        return (new SKRect(mid - gap / 2f - bw, top, mid - gap / 2f, top + bh),
                new SKRect(mid + gap / 2f, top, mid + gap / 2f + bw, top + bh));
    }

    private static void DrawButton(SKCanvas c, SKRect rect, string label, SKColor fill)
    {
        float radius = rect.Height * 0.2f;
        using (var back = new SKPaint { Color = fill, IsAntialias = true }) c.DrawRoundRect(rect, radius, radius, back);
        using var text = new SKPaint
        {
            Color = SKColors.White, IsAntialias = true, TextSize = rect.Height * 0.45f, TextAlign = SKTextAlign.Center
        };
        FitText(text, label, rect.Width * 0.9f);
        c.DrawText(label, rect.MidX, rect.MidY + text.TextSize * 0.35f, text);
    }

    private static void FitText(SKPaint paint, string text, float width)
    {
        float measured = paint.MeasureText(text);
        if (measured > width && measured > 0) paint.TextSize *= width / measured;
    }
}
