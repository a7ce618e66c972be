namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Packing a NV12 picture into the rows a locked GPU buffer actually has. A buffer is padded, so its pitch is
/// wider than the picture, and copying the picture with the picture's own pitch shears it.
/// </summary>
public static class Nv12Layout
{
    /// <summary>
    /// Copies a tightly packed NV12 picture into <paramref name="dst"/>, whose rows are <paramref name="rowPitch"/>
    /// bytes apart. The luma plane ends at the bottom of its own rows and the chroma plane starts there.
    /// </summary>
    public static void CopyPacked(ReadOnlySpan<byte> src, int width, int height, Span<byte> dst, int rowPitch)
    {
        StreamFormats.RequireEven(width, height);
        if (rowPitch < width)
        {
            throw new ArgumentException("The destination row pitch is narrower than the frame.");
        }
        int packed = StreamFormats.Nv12Length(width, height);
        if (src.Length < packed)
        {
            throw new ArgumentException("The NV12 source is shorter than the frame.");
        }

        int chromaRows = height / 2;
        int required = rowPitch * (height + chromaRows);
        if (dst.Length < required)
        {
            throw new ArgumentException("The NV12 destination is shorter than the pitched frame.");
        }

        for (int row = 0; row < height; row++)
        {
            src.Slice(row * width, width).CopyTo(dst.Slice(row * rowPitch, width));
        }

        int packedChroma = width * height;
        int pitchedChroma = rowPitch * height;
        for (int row = 0; row < chromaRows; row++)
        {
            src.Slice(packedChroma + row * width, width).CopyTo(dst.Slice(pitchedChroma + row * rowPitch, width));
        }
    }
}
