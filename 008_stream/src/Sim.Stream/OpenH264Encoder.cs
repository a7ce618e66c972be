/*
 * Wraps a native OpenH264 library for software H.264 encoding on Linux. Open checks the platform,
 * finds and loads libsish264.so, and opens a native encoder whose handle the instance owns.
 * SetBitrate and Dispose share one lock, so no native call runs on a closed handle. Probe drives a
 * full encoder over synthetic frames and reports whether the output counts as a picture. The
 * nested Native class holds the P/Invoke entry points and the library lookup.
 */
using System.Runtime.InteropServices;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

/// <summary>Linux software H.264 through OpenH264 in libsish264.so.</summary>
public sealed partial class OpenH264Encoder : IPanelEncoder
{
    private readonly nint _handle;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Keyframe request flag. It starts at 1, and RequestKeyframe sets it back to 1 atomically, so
    /// it can be raised from any thread.
    /// </summary>
    private int _force = 1;
    private OpenH264Encoder(nint handle, EncoderIdentity identity) { _handle = handle; Identity = identity; }
    public EncoderIdentity Identity { get; }
    public int KeyframeControlStatus => 0;
    public static EncoderOpenResult Open(int width, int height, int framesPerSecond, int bitrate)
    {
        if (!OperatingSystem.IsLinux())
            return EncoderOpenResult.Fail("The OpenH264 encoder runs on Linux. This process is not Linux.");
        try
        {
            StreamFormats.RequireEven(width, height);
            // Runs Native's static constructor, which in turn touches the LibDataChannel native
            // type, before any lookup or load.
            Native.Touch();
            var path = Native.FindLibrary();
            if (path is null)
                return EncoderOpenResult.Fail(
                    "Simulation Instruments Studio could not load libsish264.so, so it cannot start the panel display on " +
                    "Simulation Panel. The Linux package includes this file next to the program.");
            Native.Load(path);
            // On failure the native side writes a zero-terminated UTF-8 message here, and
            // Native.Text cuts it at the first zero byte.
            var err = new byte[512];
            var handle = Native.veltevik_h264_open(width, height, framesPerSecond,
                StreamPicture.CapBitrate(bitrate), StreamPicture.GopFrames(framesPerSecond), 18, err, err.Length);
            if (handle == nint.Zero)
                return EncoderOpenResult.Fail("Simulation Instruments Studio could not open the Linux H.264 encoder: " + Native.Text(err));
            var identity = new EncoderIdentity("OpenH264", false, "OpenH264", "openh264:software");
            StreamLog.Note("encoder " + identity.Name + " " + Native.Version() + " " + StreamPicture.Describe(framesPerSecond, StreamPicture.CapBitrate(bitrate), "openh264"));
            return new EncoderOpenResult(new OpenH264Encoder(handle, identity), null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // Only load failures become a failed result. Any other exception type leaves this
            // method.
            StreamLog.Note("openh264 open " + ex.GetType().Name + " " + ex.Message);
            return EncoderOpenResult.Fail("Simulation Instruments Studio could not load the Linux H.264 encoder (" +
                ex.GetType().Name + "). " + ex.Message);
        }
    }
    /// <summary>Test helper: encode <paramref name="frames"/> flat NV12 frames and count IDRs.</summary>
    public static int Probe(int width, int height, int frames, Action<string> write)
    {
        if (!OperatingSystem.IsLinux()) { write("encode-probe needs Linux for OpenH264."); return 1; }
        var probe = Open(width, height, 30, 12_000_000);
        if (probe.Encoder is not OpenH264Encoder encoder) { write("encode-probe openh264 " + (probe.Error ?? "no picture")); return 1; }
        try
        {
            int nals = 0, bytes = 0, idr = 0;
            // The luma plane is filled with one flat value, while the chroma bytes stay zero.
            var frame = new byte[StreamFormats.Nv12Length(width, height)];
            frame.AsSpan(0, width * height).Fill(0x7e);
            for (int i = 0; i < frames; i++)
            {
                // Calls RequestKeyframe after the first frame has gone through, so the forced
                // keyframe path runs within the probe.
                if (i is 1) encoder.RequestKeyframe();
                if (!encoder.TryEncode(frame, width, height, out var unit, out var failure))
                { write("encode-probe openh264 frame " + i + " failed " + failure); break; }
                if (unit is not null) { nals++; bytes += unit.AnnexB.Length; if (unit.Keyframe) idr++; }
            }
            var ok = EncoderProbePlan.IsPicture(bytes);
            write("encode-probe result name=OpenH264 hardware=no " + EncoderProbePlan.Counters(nals, bytes, idr, nals > 0 ? 0 : -1, nals, bytes, idr));
            write(ok ? "encode-probe picture=yes" : "encode-probe picture=no");
            // Returns an exit-style code: 0 when the byte total counts as a picture, otherwise 1.
            return ok ? 0 : 1;
        }
        finally { encoder.Dispose(); }
    }
    public void RequestKeyframe() => Interlocked.Exchange(ref _force, 1);
    public void SetBitrate(int bitsPerSecond)
    {
        var capped = StreamPicture.CapBitrate(bitsPerSecond);
        lock (_gate)
        {
            // Checked under the same lock as Dispose, so the handle cannot be closed between this
            // check and the native call.
            if (_disposed) return;
            if (Native.veltevik_h264_set_bitrate(_handle, capped) is not 0) StreamLog.Note("openh264 bitrate rejected " + capped);
        }
    }
    /// <summary>
    /// Can be called more than once: the flag is set before the native close, under the lock, so
    /// the handle is closed at most once.
    /// </summary>
    public void Dispose() { lock (_gate) { if (!_disposed) { _disposed = true; Native.veltevik_h264_close(_handle); } } }

    /// <summary>Native entry points of libsish264.so.</summary>
    private static class Native
    {
        /// <summary>
        /// On Linux the runtime maps this name to libsish264.so when it resolves the imports.
        /// </summary>
        private const string Lib = "sish264";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint veltevik_h264_open(int width, int height, int fps, int bitrate, int gop, int qp, byte[] err, int errLen);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void veltevik_h264_close(nint encoder);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int veltevik_h264_set_bitrate(nint encoder, int bitrate);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern int veltevik_h264_encode(nint encoder, byte* nv12, int nv12Len, int forceIdr,
            out nint nal, out int nalLen, out int keyframe, byte[] err, int errLen);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void veltevik_h264_free(nint p);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint veltevik_h264_version();
        static Native() => Veltevik.Stream.Native.LibDataChannel.Touch();
        /// <summary>Forces this type's static constructor to run.</summary>
        public static void Touch() { }
        /// <summary>Absolute path to the native encoder, or null when it is not deployed.</summary>
        public static string? FindLibrary()
        {
            // Any architecture other than Arm64 is looked up under the x64 folder.
            var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            var runtimes = Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native", "libsish264.so");
            // The runtimes/<rid>/native location wins over a copy placed directly beside the
            // program.
            if (File.Exists(runtimes)) return runtimes;
            var flat = Path.Combine(AppContext.BaseDirectory, "libsish264.so");
            return File.Exists(flat) ? flat : null;
        }
        public static void Load(string path) => NativeLibrary.Load(path);
        public static string Text(byte[] err)
        {
            var len = Array.IndexOf(err, (byte)0);
            if (len < 0) len = err.Length;
            return System.Text.Encoding.UTF8.GetString(err, 0, len);
        }
        public static string Version()
        {
            var p = veltevik_h264_version();
            // A null version pointer, or one that marshals to null, falls back to the plain name.
            return p == 0 ? "OpenH264" : Marshal.PtrToStringUTF8(p) ?? "OpenH264";
        }
    }
}
