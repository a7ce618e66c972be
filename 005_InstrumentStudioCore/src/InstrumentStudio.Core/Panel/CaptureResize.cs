namespace InstrumentStudio.Core.Panel
{
    /// <summary>What became of a request to recreate the capture pool.</summary>
    public enum CaptureResize
    {
        /// <summary>No pool yet, or the pool already fits.</summary>
        NotNeeded,
        /// <summary>Refused: asked from a thread that does not own the pool.</summary>
        OffThread,
        /// <summary>The recreate was tried and failed.</summary>
        Failed,
        Resized
    }
}
