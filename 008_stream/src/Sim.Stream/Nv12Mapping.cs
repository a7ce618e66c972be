/*
 * Checks NV12 frame geometry against a mapped destination's row pitch and depth pitch, then copies
 * a tightly packed NV12 frame into that padded layout. Copy calls Plan before touching either
 * buffer, and Plan decides where the chroma plane starts.
 */
namespace Veltevik.Stream;

/// <summary>Geometry for NV12 CPU mapping.</summary>
public static class Nv12Map
{
    public readonly record struct Layout(int RowPitch, int AlignedHeight, int ChromaOffset, int ChromaRows);
    public const int Macroblock = 16;
    /// <summary>
    /// Rounds up to the next multiple of 16, so 1080 becomes 1088. Any height below 1 yields 16.
    /// </summary>
    public static int MacroblockHeight(int height) => height < 1 ? Macroblock : (height + 15) & ~15;
    public static Layout Plan(int width, int height, int rowPitch, int depthPitch)
    {
        if (width < 2 || height < 2 || (width & 1) is not 0 || (height & 1) is not 0)
            throw new ArgumentOutOfRangeException(nameof(height), "NV12 width and height must be even and at least 2.");
        if (rowPitch < width)
            throw new ArgumentOutOfRangeException(nameof(rowPitch), "NV12 row pitch " + rowPitch + " is below the width " + width + ".");
        if (depthPitch < 0) depthPitch = 0; // zero means contiguous
        if (depthPitch > 0 && depthPitch < (long)rowPitch * height)
            throw new InvalidOperationException("NV12 map luma is smaller than the frame. pitch=" + rowPitch + " depth=" + depthPitch + " " + width + "x" + height + ".");
        var aligned = height;
        // A depth pitch that is a whole number of rows can reveal a padded luma height. For 1080
        // rows with depthPitch = rowPitch*1088, visible is 1088, which passes all three bounds, so
        // chroma starts 1088 rows in. With depthPitch 0, visible is 0 and the real height is kept.
        if (rowPitch > 0 && depthPitch % rowPitch is 0)
        {
            var visible = depthPitch / rowPitch;
            var cached = MacroblockHeight(height);
            if (visible > height && visible < height + height / 2 && visible <= cached) aligned = visible;
        }
        // Only width*chromaRows is read/copied. Hardware may expose a taller/padded chroma tail.
        return new(rowPitch, aligned, rowPitch * aligned, height / 2);
    }
    public static void Copy(ReadOnlySpan<byte> src, int width, int height, Span<byte> dst, int rowPitch, int depthPitch)
    {
        var layout = Plan(width, height, rowPitch, depthPitch);
        var sourceChroma = width * height;
        var chromaLength = width * layout.ChromaRows;
        // Only the real half-height of chroma need be present in the source.
        if (src.Length < sourceChroma + chromaLength) throw new ArgumentException("NV12 source is short.");
        // The last chroma row needs only width bytes, not a full pitch. For 1920x1080 at pitch
        // 2048 this gives 2048*1080 + 2048*539 + 1920 = 3,317,632.
        var end = layout.ChromaOffset + (long)rowPitch * (layout.ChromaRows - 1) + width;
        if (dst.Length < end) throw new ArgumentException("NV12 destination is short.");
        // Copy only visible columns.
        for (var y = 0; y < height; y++) src.Slice(y * width, width).CopyTo(dst.Slice(y * rowPitch, width));
        var sourceUv = src.Slice(sourceChroma, chromaLength);
        for (var y = 0; y < layout.ChromaRows; y++) sourceUv.Slice(y * width, width).CopyTo(dst.Slice(layout.ChromaOffset + y * rowPitch, width));
    }
}
