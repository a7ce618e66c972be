namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// One monitor, by what Windows calls it rather than by where the window
    /// happens to be lying.
    /// </summary>
    /// <remarks>
    /// <see cref="DeviceName"/> is the monitor's device name, the stable
    /// identity a saved placement uses to find its monitor again.
    /// <see cref="X"/>, <see cref="Y"/>, <see cref="Width"/> and
    /// <see cref="Height"/> are the bounds Windows reports.
    /// </remarks>
    public sealed record ScreenInfo(
        int RawIndex,
        string DeviceName,
        int X, int Y, int Width, int Height);
}
