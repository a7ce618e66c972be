/*
 * Loads the AMF runtime library on Windows, initialises its factory once, and then calls that
 * factory through its native vtable to create contexts and components. Load has to succeed before
 * CreateContext or CreateComponent is called, because both read the shared static factory pointer
 * without checking it. One library handle and one factory are kept for the whole process.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;

namespace Veltevik.Stream;

internal static class AmfRuntime
{
    /// <summary>
    /// Serialises Load so that two threads cannot both load the library and call AMFInit.
    /// </summary>
    private static readonly object Gate = new();
    private static IntPtr _module;
    private static IntPtr _factory;

    [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string name);

    [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    public static bool Load(out string? error)
    {
        error = null;
        lock (Gate)
        {
            // A factory from an earlier successful call is reused as it is.
            if (_factory != IntPtr.Zero) return true;
            if (!OperatingSystem.IsWindows()) { error = "not Windows"; return false; }
            _module = LoadLibrary("amfrt64.dll");
            if (_module == IntPtr.Zero) { error = "amfrt64.dll was not found"; StreamLog.Note("encoder-amf init missing amfrt64.dll"); return false; }
            var query = GetProcAddress(_module, "AMFQueryVersion");
            var init = GetProcAddress(_module, "AMFInit");
            if (init == IntPtr.Zero) { error = "AMFInit was not found"; StreamLog.Note("encoder-amf init missing AMFInit"); return false; }
            if (query != IntPtr.Zero)
            {
                var queryFn = Marshal.GetDelegateForFunctionPointer<QueryFn>(query);
                int hrv = queryFn(out ulong v);
                // The version is logged as four 16-bit fields, high to low, which is the same
                // layout that Sdk builds.
                StreamLog.Note($"encoder-amf version hr={hrv} {(v >> 48) & 0xffff}.{(v >> 32) & 0xffff}.{(v >> 16) & 0xffff}.{v & 0xffff}");
            }
            var initFn = Marshal.GetDelegateForFunctionPointer<InitFn>(init);
            int hr = initFn(Sdk(), out _factory);
            StreamLog.Note($"encoder-amf init hr={hr} sdk=1.5.3");
            // Any result other than 0 or 12, or a null factory, counts as failure and clears the
            // factory, so a later Load starts over.
            if ((hr != 0 && hr != 12) || _factory == IntPtr.Zero) { error = $"AMFInit hr={hr}"; _factory = IntPtr.Zero; return false; }
            return true;
        }
    }

    public static int CreateContext(out IntPtr context)
    {
        context = IntPtr.Zero;
        return Fn<ContextFn>(_factory, 0)(_factory, out context);
    }

    public static int CreateComponent(IntPtr context, string id, out IntPtr component)
    {
        component = IntPtr.Zero;
        // The id is passed as a UTF-16 copy in unmanaged memory, which is freed when this method
        // returns.
        using var stringId = new AmfH264EncoderWide(id);
        return Fn<ComponentFn>(_factory, 1)(_factory, context, stringId.Pointer, out component);
    }

    /// <summary>
    /// Packs 1, 5 and 3 into the top three 16-bit fields and leaves the lowest field at 0.
    /// </summary>
    private static ulong Sdk() => ((ulong)1 << 48) | ((ulong)5 << 32) | ((ulong)3 << 16);
    /// <summary>
    /// Reads the vtable pointer stored at the start of the object, then the entry at slot times
    /// pointer size; slot 1 in a 64-bit process is at offset 8.
    /// </summary>
    private static T Fn<T>(IntPtr obj, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
    }

    private delegate int QueryFn(out ulong version);
    private delegate int InitFn(ulong version, out IntPtr factory);
    private delegate int ContextFn(IntPtr self, out IntPtr context);
    private delegate int ComponentFn(IntPtr self, IntPtr context, IntPtr id, out IntPtr component);
}

internal sealed class AmfH264EncoderWide : IDisposable
{
    public readonly IntPtr Pointer;

    public AmfH264EncoderWide(string text) => Pointer = Marshal.StringToHGlobalUni(text);
    public void Dispose() => Marshal.FreeHGlobal(Pointer);
}
