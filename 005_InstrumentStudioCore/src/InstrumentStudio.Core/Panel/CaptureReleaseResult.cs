namespace InstrumentStudio.Core.Panel
{
    /// <summary>What a release request did.</summary>
    public enum CaptureReleaseResult
    {
        /// <summary>Nothing armed, or already released.</summary>
        Nothing,
        /// <summary>Refused: asked from a thread other than the one that armed it.</summary>
        WrongThread,
        Released
    }
}
