namespace InstrumentStudio.Core.Panel;

/// <summary>
/// A platform's window-capture backend: lists the windows, lets the user pick one, and
/// feeds a window's frames into a layer's slot.
/// </summary>
public interface IPopoutCapture
{
    bool Supported { get; }

    /// <summary>Why capture is not available, when it is not.</summary>
    string Reason { get; }

    IReadOnlyList<WindowSight> List();

    Task<WindowCaptureLayer?> PickAsync(nint ownerHwnd, WindowCaptureLayer layer, PopoutSlot slot);

    bool TryStart(WindowCaptureLayer layer, WindowSight sight, PopoutSlot slot, out string error);

    /// <summary>The window the user clicks on screen, or null when cancelled.</summary>
    Task<WindowSight?> PickOnScreenAsync(CancellationToken cancel);

    void Stop(string layerId);
}
