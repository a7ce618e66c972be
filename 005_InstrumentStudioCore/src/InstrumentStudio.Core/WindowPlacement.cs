namespace InstrumentStudio.Core;

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PxRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>A monitor's work area in physical pixels, and its scale (1.25 at 125%).</summary>
public sealed record WorkArea(PxRect Rect, double Scale);

/// <summary>The window frame around the client area, in physical pixels.</summary>
public readonly record struct FrameInsets(int Left, int Top, int Right, int Bottom);

/// <summary>
/// Where a window of a given client size goes: on the monitor it was last left on, or else on
/// the owner's monitor, shrunk to fit the work area (keeping its shape) and kept inside it.
/// </summary>
public static class WindowPlacement
{
    /// <summary>The frame's rectangle in pixels and the client size in DIPs of the chosen monitor.</summary>
    public sealed record Result(PxRect Window, double ClientWidthDip, double ClientHeightDip);

    public static Result Place(PxRect owner, IReadOnlyList<WorkArea> areas, int clientWidthDip, int clientHeightDip,
                               FrameInsets frame, (int X, int Y)? saved)
    {
        var area = saved is { } s ? AreaAt(areas, s.X, s.Y) : AreaAt(areas, owner.X + owner.Width / 2, owner.Y + owner.Height / 2);
        var r = area.Rect;
        double scale = area.Scale > 0 ? area.Scale : 1;

        double cw = Math.Max(1, clientWidthDip) * scale, ch = Math.Max(1, clientHeightDip) * scale;
        double roomW = Math.Max(1, r.Width - frame.Left - frame.Right), roomH = Math.Max(1, r.Height - frame.Top - frame.Bottom);
        double shrink = Math.Min(1, Math.Min(roomW / cw, roomH / ch));
        cw *= shrink;
        ch *= shrink;

        int ww = (int)Math.Round(cw) + frame.Left + frame.Right, wh = (int)Math.Round(ch) + frame.Top + frame.Bottom;
        int x = saved?.X ?? r.X + (r.Width - ww) / 2;
        int y = saved?.Y ?? r.Y + (r.Height - wh) / 2;
        x = Math.Max(r.X, Math.Min(x, r.Right - ww));
        y = Math.Max(r.Y, Math.Min(y, r.Bottom - wh));
        return new Result(new PxRect(x, y, ww, wh), cw / scale, ch / scale);
    }

    // The area holding the point, else the one whose centre is nearest.
    private static WorkArea AreaAt(IReadOnlyList<WorkArea> areas, int x, int y) =>
        areas.FirstOrDefault(a => a.Rect.Contains(x, y))
        ?? areas.OrderBy(a => Math.Pow(a.Rect.X + a.Rect.Width / 2.0 - x, 2) + Math.Pow(a.Rect.Y + a.Rect.Height / 2.0 - y, 2)).First();
}
