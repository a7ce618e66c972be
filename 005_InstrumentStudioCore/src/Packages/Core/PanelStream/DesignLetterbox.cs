namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// One transform between a captured pixel and the surface, so the drawing
/// and screen-touch mapping code can never disagree.
///
/// The surface is what the user touches, and it has a shape. The frame has
/// another one, so the design is letterboxed into it rather than stretched —
/// stretching would put a finger on the wrong widget.
/// </summary>
public readonly record struct DesignLetterbox(float X, float Y, float Width, float Height, float Scale)
{
    /// <summary>
    /// Where a design of this size sits inside a frame of that size, preserving
    /// aspect and centred. The design is never scaled up.
    /// </summary>
    public static DesignLetterbox Fit(int frameW, int frameH, int designW, int designH)
    {
        if (frameW < 1 || frameH < 1 || designW < 1 || designH < 1)
            return new DesignLetterbox(0, 0, Math.Max(0, frameW), Math.Max(0, frameH), 1f);

        float scale = Math.Min(frameW / (float)designW, frameH / (float)designH);
        if (scale > 1f) scale = 1f; // never larger than the surface — that part has no widgets in it
        float w = designW * scale;
        float h = designH * scale;
        return new DesignLetterbox((frameW - w) / 2f, (frameH - h) / 2f, w, h, scale);
    }

    /// <summary>A rectangle on the surface, in captured pixels.</summary>
    public (float X, float Y, float W, float H) Map(float x, float y, float w, float h)
        => (X + x * Scale, Y + y * Scale, w * Scale, h * Scale);

    /// <summary>
    /// A captured-pixel position back on the surface.
    /// </summary>
    public (double X, double Y) ToDesign(double frameX, double frameY)
    {
        float s = Scale > 0 ? Scale : 1f;
        return ((frameX - X) / s, (frameY - Y) / s);
    }
}
