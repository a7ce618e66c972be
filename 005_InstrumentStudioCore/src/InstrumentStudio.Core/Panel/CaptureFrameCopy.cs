using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Copies a captured frame out of a mapped texture into a tightly packed
    /// buffer. Everything that keeps the copy safe (no read past either buffer, no torn
    /// row) is plain arithmetic, so it can be checked without a device.
    ///
    /// Pitches differ on purpose: texture rows are aligned, the destination uses its own
    /// stride. Hardcoding either one copies a sheared image.</summary>
    public static class CaptureFrameCopy
    {
        /// <summary>How many rows, how many bytes from each, where to read them. Resolved
        /// once per frame so the per-row loop works over values already checked.</summary>
        public readonly record struct Plan(int Rows, int BytesPerRow, int SourceStride, bool SizeMismatch, string? Skip);

        /// <summary>Decide what to copy. The content and the texture need not share a
        /// size; the copy takes the overlap of both, starting at the top-left corner, and
        /// reports whether the sizes differed.</summary>
        public static Plan Measure(int contentWidth, int contentHeight, int textureWidth,
                                   int textureHeight, int rowPitch, int destStride)
        {
            if (contentWidth < 1 || contentHeight < 1 || textureWidth < 1 || textureHeight < 1
                || rowPitch < 1 || destStride < 1)
                return new Plan(0, 0, Math.Max(0, rowPitch), true, "The frame has no pixels.");

            int rows = Math.Min(contentHeight, textureHeight);
            int bytesPerRow = Math.Min(Math.Min(contentWidth, textureWidth) * 4,
                                       Math.Min(rowPitch, destStride));
            if (rows < 1 || bytesPerRow < 1)
                return new Plan(0, 0, rowPitch, true, "The frame has no pixels.");

            return new Plan(rows, bytesPerRow, rowPitch,
                SizeMismatch: contentWidth != textureWidth || contentHeight != textureHeight,
                Skip: null);
        }

        /// <summary>Copy the plan's rows. False on a plan marked Skip, or when a row would
        /// fall outside either buffer, so the caller can keep the last picture.</summary>
        public static bool Blit(ReadOnlySpan<byte> source, Span<byte> dest, int destStride, Plan plan)
        {
            if (plan.Skip != null || plan.Rows < 1 || plan.BytesPerRow < 1
                || plan.SourceStride < plan.BytesPerRow || destStride < plan.BytesPerRow)
                return false;
            // Row by row, each piece checked: a frame can claim a geometry the buffer did
            // not actually deliver, and the answer is a skipped frame, never a read past
            // the end of the buffer.
            for (int r = 0; r < plan.Rows; r++)
            {
                int from = r * plan.SourceStride, to = r * destStride;
                if ((uint)from > (long)source.Length - plan.BytesPerRow
                    || (uint)to > (long)dest.Length - plan.BytesPerRow)
                    return false;
                source.Slice(from, plan.BytesPerRow).CopyTo(dest.Slice(to, plan.BytesPerRow));
            }
            return true;
        }
    }
}
