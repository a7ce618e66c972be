using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// macOS full screen the way the OS does it: the window takes over the whole display and the menu
/// bar and the Dock get out of the way. This goes through the plain Objective-C runtime entry
/// points every macOS process links: objc_getClass, sel_registerName, objc_msgSend.
/// </summary>
internal static class MacFullScreen
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_id(nint target, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_nuint(nint target, nint sel, nuint value);

    // NSApplicationPresentationOptions: HideDock = 1<<1, HideMenuBar = 1<<3.
    private const nuint HideDock = 1 << 1;
    private const nuint HideMenuBar = 1 << 3;

    public static void Apply(Window window, bool on)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var app = objc_msgSend_id(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app == nint.Zero) return;
            objc_msgSend_nuint(app, sel_registerName("setPresentationOptions:"), on ? HideMenuBar | HideDock : 0);
            if (on)
            {
                // Lay the window over its own screen's full frame instead of trusting
                // Window.WindowState=FullScreen.
                var screen = window.Screens.ScreenFromWindow(window);
                if (screen != null)
                {
                    var frame = screen.Bounds;
                    window.Position = frame.Position;
                    var scaling = screen.Scaling <= 0 ? 1 : screen.Scaling;
                    window.Width = window.MinWidth = window.MaxWidth = frame.Width / scaling;
                    window.Height = window.MinHeight = window.MaxHeight = frame.Height / scaling;
                }
            }
            else
            {
                window.ClearValue(Window.MinWidthProperty);
                window.ClearValue(Window.MaxWidthProperty);
                window.ClearValue(Window.MinHeightProperty);
                window.ClearValue(Window.MaxHeightProperty);
            }
        }
        catch
        {
            // Presentation options are a nicety: never let one take the window or the menu down.
        }
    }
}
