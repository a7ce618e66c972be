using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace InstrumentStudio.Desktop;

/// <summary>
/// The app's own Dock logo.
///
/// When the bundle is opened the Dock reads the bundle's CFBundleIconFile and
/// this is never needed. A plain `dotnet build` run has no .app around the
/// assembly, so the Dock falls back to a generic exec icon — until the process
/// sets one itself through AppKit.
///
/// Drawn straight against the Objective-C runtime; off macOS the call returns at once.
/// </summary>
internal static class MacDockIcon
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend(IntPtr t, IntPtr sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend(IntPtr t, IntPtr sel, IntPtr a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend(IntPtr t, IntPtr sel, IntPtr a, nuint b);

    public static void Set()
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://VELTEVIK/Assets/mark-1024.png"));
            using var m = new MemoryStream();
            s.CopyTo(m);
            var png = m.ToArray();

            var pin = GCHandle.Alloc(png, GCHandleType.Pinned);
            try
            {
                // NSData copies the bytes, so the pin only has to outlive this call.
                var data  = Send(objc_getClass("NSData"), "dataWithBytes:length:",
                    pin.AddrOfPinnedObject(), (nuint)png.Length);

                var image = Send(Send(objc_getClass("NSImage"), "alloc"), "initWithData:", data);
                if (image == IntPtr.Zero) return;

                SendVoid(Send(objc_getClass("NSApplication"), "sharedApplication"),
                    "setApplicationIconImage:", image);
            }
            finally { pin.Free(); }
        }
        catch { /* the icon is cosmetic — never worth a process exit */ }
    }

    private static IntPtr Send(IntPtr t, string sel) => objc_msgSend(t, sel_registerName(sel));
    private static IntPtr Send(IntPtr t, string sel, IntPtr a) => objc_msgSend(t, sel_registerName(sel), a);
    private static IntPtr Send(IntPtr t, string sel, IntPtr a, nuint b)
        => objc_msgSend(t, sel_registerName(sel), a, b);
    private static void SendVoid(IntPtr t, string sel, IntPtr a) => objc_msgSend(t, sel_registerName(sel), a);
}
