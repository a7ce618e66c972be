namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The extended window styles a panel window is built with, and the rule for how such a window is painted. Kept in one place so the rule the painter checks and the style word the window is built with cannot drift apart.
/// </summary>
public static class PickCue
{
    /// <summary>WS_EX_LAYERED.</summary>
    public const int WsExLayered = 0x00080000;
    /// <summary>WS_EX_TOPMOST.</summary>
    public const int WsExTopmost = 0x00000008;
    /// <summary>WS_EX_TOOLWINDOW.</summary>
    public const int WsExToolWindow = 0x00000080;
    /// <summary>WS_EX_NOACTIVATE.</summary>
    public const int WsExNoActivate = 0x08000000;
    /// <summary>WS_EX_TRANSPARENT.</summary>
    public const int WsExTransparent = 0x00000020;

    /// <summary>The extended style bits a panel window is created with: transparent to the pointer, topmost, a tool window that never takes activation.</summary>
    public const int ExStyle = WsExTransparent | WsExTopmost | WsExToolWindow | WsExNoActivate;

    /// <summary>Whether a window with these extended styles is painted by the system rather than through layered-window updates: true when WS_EX_LAYERED is not set.</summary>
    public static bool PaintsWithoutLayeredUpdate(int exStyle) => (exStyle & WsExLayered) == 0;
}

/// <summary>
/// The pure maths behind moving and resizing a panel window by dragging, kept out of the window itself so it can be tested.
/// </summary>
public static class PlacementGesture
{
    /// <summary>The grab area in the bottom-right corner, in panel points (same for move and resize, so it feels like one control).</summary>
    public const double Handle = 18;

    /// <summary>True when a local point is inside the resize handle. Windows far too small to need one never have it, so they can always be moved by dragging anywhere.</summary>
    public static bool OnHandle(double localX, double localY, double width, double height)
        => width > Handle && height > Handle && localX >= width - Handle && localY >= height - Handle;

    /// <summary>Where a window's top-left ends up after the pointer has moved by (dx, dy) panel points from where the drag began, rounded to whole points. Never off the panel's top or left edge.</summary>
    public static (double X, double Y) Move(double originX, double originY, double dx, double dy)
        => (Math.Max(0, Math.Round(originX + dx)), Math.Max(0, Math.Round(originY + dy)));

    /// <summary>The window's bounds after the pointer has moved to (pointerX, pointerY), given the size it started at: the top-left stays put, the aspect ratio it started with is kept, and no side goes below 80 points.</summary>
    public static (double X, double Y, double W, double H) Size(double originX, double originY, double originW, double originH, double pointerX, double pointerY)
    {
        var lock_ = originH > 0 ? originW / originH : 1;
        var w = Math.Max(80, pointerX - originX);
        var h = Math.Max(80, pointerY - originY);
        if (lock_ > 0 && h > 0 && w / h > lock_) { w = Math.Max(80, h * lock_); }
        else if (lock_ > 0) { h = Math.Max(80, w / lock_); }
        return (originX, originY, w, h);
    }
}
