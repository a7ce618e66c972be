namespace InstrumentStudio.Core.Panel
{
    /// <summary>The readback's dimensions. "I don't know" is 0, not a guess.</summary>
    public static class CapturePixels
    {
        /// <summary>The frame's own size when it has one; otherwise (0, 0), never a
        /// reused size.</summary>
        public static (int width, int height) FromFrame(
            int windowWidth, int windowHeight, int frameWidth, int frameHeight)
            => frameWidth > 0 && frameHeight > 0
                ? (frameWidth, frameHeight)
                : (0, 0);
    }
}
