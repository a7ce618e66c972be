namespace InstrumentStudio.Desktop;

using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

/// <summary>
/// Raise a window over whatever is in front. On macOS an Avalonia window that opens in the background
/// (or after ShowDialog returned) does not reliably come to the front on its own, and the app it would
/// share the screen with keeps the layer. Toggling Topmost then pulling the application forward with
/// NSApplication's activateIgnoringOtherApps closes that, and it is a no-op anywhere else.
/// </summary>
internal static class WindowFocus
{
    [DllImport("/usr/lib/libobjc.A.dylib")] private static extern IntPtr objc_getClass(string name);
    [DllImport("/usr/lib/libobjc.A.dylib")] private static extern IntPtr sel_registerName(string name);
    [DllImport("/usr/lib/libobjc.A.dylib")] private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);
    [DllImport("/usr/lib/libobjc.A.dylib")] private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, bool arg);

    /// <summary>Present a window above the focused app and give it the keyboard.</summary>
    public static void BringToFront(Window window)
    {
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;

        if (OperatingSystem.IsMacOS()) ActivateMacApp();
    }

    private static void ActivateMacApp()
    {
        try
        {
            var nsApplication = objc_getClass("NSApplication");
            var application = objc_msgSend(nsApplication, sel_registerName("sharedApplication"));
            objc_msgSend(application, sel_registerName("activateIgnoringOtherApps:"), true);
        }
        catch
        {
            // Best effort only; the window has already been asked to activate.
        }
    }
}
