using SkiaSharp;
using System.Diagnostics;

namespace InstrumentStudio.Core;

/// <summary>
/// Live retained scene: a Z-sorted widget list that is rendered into a bitmap from the CURRENT
/// values of its nodes. Exposes stable lookup-by-id, content-signature caching and per-frame
/// animation of node transforms rather than hard-coding one widget type.
/// </summary>
public sealed class SceneGraph
{
    public int Width { get; }
    public int Height { get; }
    public List<SceneNode> Nodes { get; } = new();
    private readonly Dictionary<int, SceneNode> _byId = new();
    private int _next = 1;

    /// <summary>Per-document multiplier for every text node's FontSize (the classic ".fx" sprite
    /// text scale; renderer-only, so bound/label sizes stay concept-level). 1 = as designed.</summary>
    public float TextScale { get; set; } = 1.0f;

    public SceneGraph(int width, int height) { Width = width; Height = height; }

    public int Add(SceneNode node) { var id = _next++; Nodes.Add(node); _byId[id] = node; return id; }
    public SceneNode this[int id] => _byId[id];

    /// <summary>Render the whole scene into a fresh RGBA bitmap, back-to-front (Z ascending).</summary>
    public SKBitmap Render()
    {
        var bmp = new SKBitmap(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        foreach (var n in Nodes.OrderBy(n => n.Z))
        {
            if (!n.Visible || n.Removed) continue;
            canvas.Save();
            if (n.Viewport is { } vp) canvas.ClipRect(vp);
            if (n.Shape is { } clip) canvas.ClipPath(clip);
            byte a = (byte)Math.Clamp((int)(n.Opacity * 255), 0, 255);

            if (n.Image is not null && n.Kind is "img" or "button" or "switch" or "slider" or "dial" or "running_img" or "scroll_h" or "scroll_v")
            {
                canvas.Save();
                float pivotX = n.PivotX, pivotY = n.PivotY;
                // Rotation is about the element's own pivot, relative to the element — NOT the
                // canvas origin.
                canvas.Translate(pivotX, pivotY);
                canvas.RotateDegrees(n.Rotation);
                using var p = new SKPaint { Color = new SKColor(255, 255, 255, a), IsAntialias = true, FilterQuality = SKFilterQuality.None };
                var dst = SKRect.Create(n.X - pivotX, n.Y - pivotY, n.W, n.H);
                canvas.DrawBitmap(n.Image, dst, p);
                canvas.Restore();
            }
            else if (n.Kind == "canvas" && n.CanvasBitmap is not null)
            {
                canvas.Save();
                float pivotX = n.PivotX, pivotY = n.PivotY;
                canvas.Translate(pivotX, pivotY);
                canvas.RotateDegrees(n.Rotation);
                var dst = SKRect.Create(n.X - pivotX, n.Y - pivotY, n.W, n.H);
                using var p = new SKPaint { Color = new SKColor(255, 255, 255, a), FilterQuality = SKFilterQuality.None };
                if (a >= 255)
                    canvas.DrawBitmap(n.CanvasBitmap, dst);
                else
                    canvas.DrawBitmap(n.CanvasBitmap, dst, p);
                canvas.Restore();
            }
            else if (n.Kind == "txt")
            {
                var tf = FxStyle.Typeface(n.FontFamily, n.Bold);
                if (tf is null) { canvas.Restore(); continue; }      // no font backing (glyph-only trees)
                SKColor col = ParseColor(n.Fill, a);
                // DSEG7 stand-in (see FxStyle.UsesDseg7StandIn): scale up ~12% and add
                // collision-proof gaps between the digits.
                bool digits = FxStyle.UsesDseg7StandIn(n.FontFamily);
                float size = TextCompat.Scale(n.FontSize, tf) * TextScale * (digits ? 1.12f : 1f);
                using var paint = new SKPaint { Color = col, TextSize = size, Typeface = tf, IsAntialias = true };
                float spacing = n.LetterSpacing + (digits ? size * 0.22f : 0f);
                float tx = n.X;
                if (n.Align == "center") tx = n.X + n.W / 2; else if (n.Align == "right") tx = n.X + n.W;
                paint.TextAlign = n.Align switch { "center" => SKTextAlign.Center, "right" => SKTextAlign.Right, _ => SKTextAlign.Left };
                canvas.Save();
                if (n.W > 0 && n.H > 0) canvas.ClipRect(SKRect.Create(n.X, n.Y, n.W, n.H));
                if (n.W > 0 && n.H > 0 && !string.IsNullOrWhiteSpace(n.Background) &&
                    !n.Background.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                {
                    using var bg = new SKPaint { Color = ParseColor(n.Background, a), Style = SKPaintStyle.Fill };
                    canvas.DrawRect(SKRect.Create(n.X, n.Y, n.W, n.H), bg);
                }
                DrawLabel(canvas, n, paint, tx, spacing);
                canvas.Restore();
            }

            canvas.Restore();
        }
        // Focus/pick overlay ("ni"): the designer paints an amber nice-ring around the selected item.
        foreach (var n in Nodes)
        {
            if (!n.NiceAssigned || n.Removed || !n.Visible) continue;
            using var ring = new SKPaint { Color = new SKColor(255, 214, 0, 230), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = NiceRingWidth };
            float inset = NiceRingWidth / 2; // stroke centre on the element's bounds
            if (n.Kind == "dial")
                canvas.DrawCircle(n.X + n.W / 2, n.Y + n.H / 2, Math.Max(1, Math.Max(n.W, n.H) / 2f - inset), ring);
            else
                canvas.DrawRoundRect(new SKRect(n.X + inset, n.Y + inset, n.X + n.W - inset, n.Y + n.H - inset), 6, 6, ring);
        }
        return bmp;
    }
    private const float NiceRingWidth = 3f;

    private static void DrawLabel(SKCanvas canvas, SceneNode n, SKPaint paint, float tx, float spacing)
    {
        float baseline = TextBaseline(n, paint);
        string text = AlignedText(n.Text, paint.TextAlign);
        if (spacing == 0)
        {
            canvas.DrawText(text, tx, baseline, paint);
            return;
        }
        // Manual per-glyph advance to honour the classic font-size/word `s` spacing exactly.
        float x = tx;
        if (paint.TextAlign == SKTextAlign.Center) x -= Measure(paint, text, spacing) / 2;
        else if (paint.TextAlign == SKTextAlign.Right) x -= Measure(paint, text, spacing);
        paint.TextAlign = SKTextAlign.Left;
        foreach (var ch in text)
        {
            var s = ch.ToString();
            canvas.DrawText(s, x, baseline, paint);
            x += paint.MeasureText(s) + spacing;
        }
    }

    public static string AlignedText(string text, SKTextAlign align) =>
        text is null ? "" : align == SKTextAlign.Left ? text : text.TrimEnd(' ', '\t');

    /// <summary>Classic <c>.fx</c> origins describe the legacy text box. Convert that box to the
    /// actual Skia baseline so glyphs are top/centre/bottom-aligned inside the box instead
    /// of turning a legacy top/leading origin into a baseline (which renders text as y + ascent).</summary>
    private static float TextBaseline(SceneNode n, SKPaint paint)
    {
        var m = paint.FontMetrics;
        float glyphH = m.Descent - m.Ascent;
        float top = n.VAlign switch
        {
            "center" => n.Y + (n.H - glyphH) / 2f,
            "bottom" => n.Y + n.H - glyphH,
            _ => n.Y,
        };
        return top - m.Ascent;
    }

    private static float Measure(SKPaint paint, string text, float spacing)
    {
        float total = 0;
        foreach (var c in text) total += paint.MeasureText(c.ToString()) + spacing;
        return Math.Max(0, total - spacing);
    }

    private static SKColor ParseColor(string? fill, byte alpha)
    {
        try
        {
            var c = FxStyle.Color(fill);
            return new SKColor(c.Red, c.Green, c.Blue, alpha);
        }
        catch { return new SKColor(255, 255, 255, alpha); }
    }

    /// <summary>Look up a node by id.</summary>
    public bool TryGet(int id, out SceneNode node) => _byId.TryGetValue(id, out node!);

    private long? _cachedSig;
    private SKBitmap? _cached;

    /// <summary>Content signature for cache invalidation: hashes every node property that affects
    /// the rendered output.</summary>
    public long Signature(out bool hasCanvas)
    {
        hasCanvas = false;
        var hash = new HashCode();
        hash.Add(Nodes.Count);
        hash.Add(TextCompat.TextSizeFactor);
        hash.Add(TextCompat.Mode);
        hash.Add(TextScale);
        foreach (var n in Nodes)
        {
            hash.Add(n.Kind);
            hash.Add(n.X);
            hash.Add(n.Y);
            hash.Add(n.W);
            hash.Add(n.H);
            hash.Add(n.Rotation);
            hash.Add(n.Z);
            hash.Add(n.Visible);
            hash.Add(n.Removed);
            hash.Add(n.Opacity);
            hash.Add(n.NiceAssigned);
            hash.Add(n.Image);
            hash.Add(n.PressedImage);
            hash.Add(n.RestImage);
            hash.Add(n.CanvasBitmap);
            hash.Add(n.CanvasVersion);
            hash.Add(n.Shape);
            hash.Add(n.Viewport);
            hash.Add(n.Text);
            hash.Add(n.Fill);
            hash.Add(n.Background);
            hash.Add(n.FontSize);
            hash.Add(n.Align);
            hash.Add(n.VAlign);
            hash.Add(n.FontFamily);
            hash.Add(n.Bold);
            hash.Add(n.LetterSpacing);
            hash.Add(n.Carot);
            hash.Add(n.VisibleItems);
            hash.Add(n.StripHorizontal);
            hash.Add(n.ItemW);
            hash.Add(n.ItemH);
            hash.Add(n.SwitchPosition);
            hash.Add(n.Frames.Count);
            hash.Add(n.AnchorX);
            hash.Add(n.AnchorY);
        }
        return hash.ToHashCode();
    }

    private long? _takenSig;

    /// <summary>True iff this call's content signature differs from the signature at the previous
    /// *taken* change.</summary>
    public bool TakeChanged()
    {
        long sig = Signature(out bool hasCanvas);
        if (!hasCanvas && sig == _takenSig) return false;
        _takenSig = sig; return true;
    }

    public SKBitmap RenderShared()
    {
        long sig = Signature(out bool hasCanvas);
        if (_cached is not null && !hasCanvas && sig == _cachedSig) return _cached;
        _cached?.Dispose();
        _cached = Render();
        _cachedSig = sig;
        return _cached;
    }

    /// <summary>Live motion: advance every actively-animating node's displayed transform toward its
    /// target, scaled by the real time elapsed since the previous call (in 60 Hz ticks).
    /// Returns true while any node is still converging.</summary>
    private readonly System.Diagnostics.Stopwatch _animClock = System.Diagnostics.Stopwatch.StartNew();
    private double _animLast = double.NaN;

    public bool Animate()
    {
        // Real elapsed time scales the per-tick rates, clamped to [0,10 ticks] (one stalled
        // frame must not teleport a node).
        double elapsedSeconds = _animClock.Elapsed.TotalSeconds;
        double ticks = double.IsNaN(_animLast)
            ? 1.0
            : Math.Clamp((elapsedSeconds - _animLast) * RendererTicksPerSecond, 0.0, 10.0);
        _animLast = elapsedSeconds;
        bool busy = false;
        foreach (var n in Nodes)
        {
            if (n.Removed)
            {
                n.TargetX = n.TargetY = n.TargetW = n.TargetH = n.TargetRotation = n.TargetOpacity = float.NaN;
                continue;
            }
            if (!float.IsNaN(n.TargetX)) { busy = true; n.X = Step(n.X, ref n.TargetX, n.MoveAnim, ticks, MoveMaxStep, MoveSnap); }
            if (!float.IsNaN(n.TargetY)) { busy = true; n.Y = Step(n.Y, ref n.TargetY, n.MoveAnim, ticks, MoveMaxStep, MoveSnap); }
            if (!float.IsNaN(n.TargetW)) { busy = true; n.W = Step(n.W, ref n.TargetW, n.MoveAnim, ticks, MoveMaxStep, MoveSnap); }
            if (!float.IsNaN(n.TargetH)) { busy = true; n.H = Step(n.H, ref n.TargetH, n.MoveAnim, ticks, MoveMaxStep, MoveSnap); }
            // Rotation lands exactly on its final RotationEnd once it has converged.
            if (!float.IsNaN(n.TargetRotation))
            {
                busy = true;
                n.Rotation = Step(n.Rotation, ref n.TargetRotation, n.RotateAnim, ticks, RotateLinearMaxStep, RotateSnap);
                if (float.IsNaN(n.TargetRotation)) n.Rotation = n.RotationEnd;
            }
            if (!float.IsNaN(n.TargetOpacity)) { busy = true; n.Opacity = Step(n.Opacity, ref n.TargetOpacity, n.OpacityAnim, ticks, OpacityMaxStep, OpacitySnap); }
        }
        return busy;
    }

    private const double MoveMaxStep = 20.0;
    public const double RotateLinearMaxStep = 120.0;
    private const double OpacityMaxStep = 0.067;
    private const double MoveSnap = 0.25;
    private const double RotateSnap = 0.05;
    private const double OpacitySnap = 0.002;
    private const double RendererTicksPerSecond = 60.0;

    /// <summary>One animation tick of a single channel. When the value comes within
    /// <paramref name="snap"/> of the target it lands exactly and the target is cleared (NaN).</summary>
    /// <param name="maxStep">Per-tick step at full speed for the linear mode.</param>
    private static float Step(float current, ref float target, SceneAnim anim, double ticks, double maxStep, double snap)
    {
        double speed = Math.Clamp(anim.Speed, 0.0, 1.0);
        double distance = target - current;
        double next;
        if (anim.Log)
        {
            // Exponential decay: each tick the node keeps a fixed fraction of the remaining
            // distance, the fraction shrinking as speed rises.
            double chainSpeed = Math.Clamp(0.01 + speed * 0.99, 0.0, 1.0);
            double chainRemain = Math.Pow(1.0 - chainSpeed, ticks);
            next = target - distance * chainRemain;
        }
        else
        {
            // Linear step: `current + sign(distance) * min(abs(distance), maxChange)`, with the
            // speed floored so a zero speed still converges.
            double maxChange = maxStep * Math.Max(speed, 0.01) * ticks;
            next = Math.Abs(distance) <= maxChange ? target : current + Math.Sign(distance) * maxChange;
        }
        if (Math.Abs(target - next) <= snap) { float landed = target; target = float.NaN; return landed; }
        return (float)next;
    }
}
