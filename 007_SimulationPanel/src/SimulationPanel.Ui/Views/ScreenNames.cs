/*
 * Lists the screens Avalonia reports, tagging each with its index as an id, its bounds and a
 * device name where one can be found. On Windows the name comes from the Win32 monitor info for
 * the screen's native handle; otherwise it falls back to the display name. Any failure while
 * looking up a name yields null, never an exception.
 */
using System;
using System.Collections.Generic;
using Avalonia.Platform;
using System.Runtime.InteropServices;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.Views;

public static class ScreenNames
{
    /// <summary>The device name for each screen, captured in DISPLAY ORDER so index == id.</summary>
    public static IReadOnlyList<ScreenInfo> Infos(IReadOnlyList<Avalonia.Platform.Screen> screens)
    {
        var list = new List<ScreenInfo>();
        // A null screen list gives an empty result.
        if (screens == null) return list;
        for (int i = 0; i < screens.Count; i++)
        {
            var s = screens[i];
            var b = s.Bounds;
            // Because the id is the loop index, ids depend on the order of the list passed in.
            list.Add(new ScreenInfo(i, DeviceName(s), b.X, b.Y, b.Width, b.Height));
        }
        return list;
    }

    /// <summary>Win32: MONITORINFOEX.szDevice (\\.\DISPLAY1…) via GetMonitorInfoW. Otherwise the
    /// screen's display name when it carries a Windows display number, else null.</summary>
    private static string? DeviceName(Avalonia.Platform.Screen s)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // A missing or zero handle skips straight to the display-name fallback.
                var h = s.TryGetPlatformHandle();
                if (h != null && h.Handle != IntPtr.Zero)
                {
                    // Setting cbSize to the extended struct's size tells GetMonitorInfoW to fill
                    // szDevice as well.
                    var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                    if (GetMonitorInfoW(h.Handle, ref mi) && !string.IsNullOrEmpty(mi.szDevice)) return mi.szDevice;
                }
            }
            catch { /* fall through */ }
        }
        // Keeps the display name only when DisplayNumbering can read a Windows display number from
        // it.
        try { return DisplayNumbering.WindowsNumber(s.DisplayName) != null ? s.DisplayName : null; } catch { return null; }
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags;
        /// <summary>
        /// Fixed 32-character inline buffer, as the Win32 struct declares it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string? szDevice; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEX lpmi);
}
