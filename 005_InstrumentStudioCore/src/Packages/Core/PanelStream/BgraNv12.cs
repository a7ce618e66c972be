namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Capture's premultiplied BGRA converted to NV12, shared by the panel stream
/// and the recorder so one bug can never be fixed in only one of them again.
/// </summary>
public static class BgraNv12
{
    /// <summary>
    /// 4:2:0 with full-range BT.601 weights, upper-left siting: each chroma
    /// sample averages the 2x2 block whose top-left luma it is named for.
    /// </summary>
    public static void Convert(ReadOnlySpan<byte> bgra, int width, int height,
        int stride, Span<byte> nv12)
    {
        StreamFormats.RequireEven(width, height);

        int size = StreamFormats.Nv12Length(width, height);
        if (nv12.Length < size)
            throw new ArgumentException($"NV12 buffer is {nv12.Length} bytes; {width}x{height} needs {size}.");
        if (stride < width * 4)
            throw new ArgumentException("BGRA stride is shorter than the width.");
        if (bgra.Length < stride * (height - 1) + width * 4)
            throw new ArgumentException("BGRA buffer is shorter than the frame.");

        Span<byte> y = nv12[..(width * height)];
        Span<byte> uv = nv12[(width * height)..];

        // Y per pixel.
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> source = bgra.Slice(row * stride, width * 4);
            Span<byte> lumaRow = y.Slice(row * width, width);
            for (int col = 0; col < width; col++)
            {
                Unpack(source, col, out int r, out int g, out int b);
                // Rec.601 weights (77/256, 150/256, 29/256), full range.
                lumaRow[col] = Clamp((77 * r + 150 * g + 29 * b) >> 8);
            }
        }

        int cw = width / 2;
        for (int row = 0; row < height; row += 2)
        {
            ReadOnlySpan<byte> top = bgra.Slice(row * stride, width * 4);
            ReadOnlySpan<byte> bottom = bgra.Slice((row + 1) * stride, width * 4);
            Span<byte> chroma = uv.Slice((row / 2) * width, width);
            for (int col = 0; col < cw; col++)
            {
                // Average the unpacked colour, not the raw components: the
                // four pixels of a 2x2 block may carry four different alphas.
                Unpack(top, col * 2, out int r0, out int g0, out int b0);
                Unpack(top, col * 2 + 1, out int r1, out int g1, out int b1);
                Unpack(bottom, col * 2, out int r2, out int g2, out int b2);
                Unpack(bottom, col * 2 + 1, out int r3, out int g3, out int b3);

                int r = (r0 + r1 + r2 + r3 + 2) >> 2;
                int g = (g0 + g1 + g2 + g3 + 2) >> 2;
                int b = (b0 + b1 + b2 + b3 + 2) >> 2;

                // Rec.601 full-range chroma weights plus 128 offset.
                int cb = ((-43 * r - 85 * g + 128 * b) >> 8) + 128;
                int cr = ((128 * r - 107 * g - 21 * b) >> 8) + 128;

                chroma[col * 2] = Clamp(cb);
                chroma[col * 2 + 1] = Clamp(cr);
            }
        }
    }

    /// <summary>
    /// Reads one premultiplied BGRA pixel and undoes the premultiplication;
    /// a fully transparent pixel reads as black.
    /// </summary>
    private static void Unpack(ReadOnlySpan<byte> row, int x, out int r, out int g, out int b)
    {
        int i = x * 4;
        byte bb = row[i + 0];
        byte gg = row[i + 1];
        byte rr = row[i + 2];
        byte aa = row[i + 3];

        if (aa == 255)
        {
            r = rr; g = gg; b = bb;
            return;
        }
        if (aa == 0)
        {
            r = g = b = 0;
            return;
        }

        // Un-premultiply.
        r = Math.Min(255, rr * 255 / aa);
        g = Math.Min(255, gg * 255 / aa);
        b = Math.Min(255, bb * 255 / aa);
    }

    private static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);
}
