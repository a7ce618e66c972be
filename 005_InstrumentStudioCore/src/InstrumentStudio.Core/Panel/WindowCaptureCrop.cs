using SkiaSharp;

namespace InstrumentStudio.Core.Panel;

/// <summary>The part of a captured frame a layer keeps: the frame less the pixels cut from each edge.
/// Empty when the cuts leave nothing of the frame.</summary>
public static class WindowCaptureCrop
{
    public static SKRectI Rect(int sourceWidth, int sourceHeight, int cropLeft, int cropTop, int cropRight, int cropBottom)
    {
        int left = Math.Max(0, cropLeft), top = Math.Max(0, cropTop);
        int right = sourceWidth - Math.Max(0, cropRight), bottom = sourceHeight - Math.Max(0, cropBottom);
        if (right <= left || bottom <= top) return SKRectI.Empty;
        return new SKRectI(left, top, right, bottom);
    }
}
