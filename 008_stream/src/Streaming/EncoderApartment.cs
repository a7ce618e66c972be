/*
 * Brackets encoder work with COM: Enter initialises COM on the calling thread and returns its
 * HRESULT, and Leave uninitialises it while swallowing any exception, so the two calls should pair
 * on the same thread.
 */
using System;
using System.Runtime.InteropServices;

namespace Veltevik.Stream;

internal static class EncoderApartment
{
    public static int Enter() => CoInitializeEx(IntPtr.Zero, 0); // COINIT_MULTITHREADED

    public static void Leave()
    {
        try { CoUninitialize(); } catch { }
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(IntPtr reserved, uint coinit);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();
}
