using System;
using Avalonia;
using Avalonia.Controls;

namespace InstrumentStudio.Ui;

public static partial class Responsive
{
    /// <summary>A window larger than the screen's work area (less the title bar and frame) gets its content in a scroller
    /// and is made as large as the work area in the direction that does not fit.</summary>
    static void FitNow(Window w)
    {
        var screen = ScreenSize(w);
        var room = new Size(Math.Max(0, screen.Width - Chrome.Width), Math.Max(0, screen.Height - Chrome.Height));
        var want = Wanted(w);
        if (want.Width <= room.Width && want.Height <= room.Height) return;
        MakeScroll(w);
        if (want.Width > room.Width)
        {
            w.SizeToContent &= ~SizeToContent.Width;
            w.MinWidth = Math.Min(w.MinWidth, room.Width);
            w.Width = room.Width;
        }
        if (want.Height > room.Height)
        {
            w.SizeToContent &= ~SizeToContent.Height;
            w.MinHeight = Math.Min(w.MinHeight, room.Height);
            w.Height = room.Height;
        }
    }
}
