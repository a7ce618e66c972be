using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.WindowCapture;

/// <summary>
/// Entry point for the pop-out window-capture module. Returns the platform backend
/// (the stub on non-Windows).
/// </summary>
public static class WindowCaptureService
{
    public static IPopoutCapture Create() => new Backend();
}

/// <summary>Non-Windows placeholder — no native window catalogs or Graphics Capture here.</summary>
internal sealed class Backend : IPopoutCapture
{
    public bool Supported => false;
    public string Reason => "Window capture is only available on Windows.";

    public IReadOnlyList<WindowSight> List() => [];

    public Task<WindowCaptureLayer?> PickAsync(nint ownerHwnd, WindowCaptureLayer layer, PopoutSlot slot)
    {
        slot.SetStatus("unavailable", Reason);
        return Task.FromResult<WindowCaptureLayer?>(null);
    }

    public bool TryStart(WindowCaptureLayer layer, WindowSight sight, PopoutSlot slot, out string error)
    {
        error = Reason;
        return false;
    }

    public Task<WindowSight?> PickOnScreenAsync(CancellationToken cancel) => Task.FromResult<WindowSight?>(null);

    public void Stop(string layerId) { }
}
