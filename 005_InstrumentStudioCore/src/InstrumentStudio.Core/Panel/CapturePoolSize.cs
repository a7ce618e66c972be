namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// Judges whether the captured window's content still matches the frame pool.
    /// </summary>
    public static class CapturePoolSize
    {
        /// <summary>
        /// True only when real content exists at a size other than the pool's.
        /// Zero means the frame says nothing, so it never asks for a rebuild.
        /// Equality never rebuilds.
        /// </summary>
        public static bool NeedsRecreate(
            int poolWidth, int poolHeight, int contentWidth, int contentHeight)
        {
            return contentWidth > 0
                && contentHeight > 0
                && (contentWidth != poolWidth || contentHeight != poolHeight);
        }
    }
}
