namespace InstrumentStudio.Core.Panel;

/// <summary>
/// One top-level window as the capture backend sees it: its handle, what identifies it,
/// its size and where it stands on screen.
/// </summary>
public sealed class WindowSight
{
    public nint Handle { get; init; }
    public string? Title { get; init; }
    public string? ProcessName { get; init; }
    public string? ClassName { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>The device name of the monitor the window is on.</summary>
    public string? Monitor { get; init; }
    public int ScreenX { get; init; }
    public int ScreenY { get; init; }
    public bool Minimized { get; init; }

    /// <summary>Height of the window's title strip, in window pixels.</summary>
    public int TopInset { get; init; }
}
