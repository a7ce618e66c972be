/*
 * Finds which H.264 encoder on this machine actually produces frames, and counts this process's
 * kernel handles by type for diagnostics. TryParse reads the switch and sizes from the arguments.
 * Run picks a path by operating system; on Windows it runs Diagnose on a dedicated MTA thread,
 * entering and leaving the encoder apartment around it. Diagnose tries AMF on a chosen AMD adapter
 * first, then a Media Foundation hardware encoder and then a software encoder through TryPictures,
 * and logs each step before mapping the outcome to an exit code. HandleTypes reads the system-wide
 * handle table, keeps the rows that belong to this process, and turns type indexes into names
 * through a cached lookup with a timeout.
 */
using System.Runtime.InteropServices;
using System.Threading;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

public static class EncoderProbe
{
    public const string Switch = "--encode-probe";
    /// <summary>
    /// Returns false only when the switch is absent, leaving the defaults in place. When the switch
    /// is present it always returns true, even after a parse or range error, so the caller must
    /// check error before using the values.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out int width, out int height,
        out int frames, out string? error)
    {
        width = 1280; height = 720; frames = 8; error = null;
        var on = args.Any(arg => arg == Switch);
        if (!on) { return false; }
        // Short-circuiting stops at the first bad flag, so a bad width leaves height and frames at
        // their defaults and error names only that flag.
        if (!Take(args, "--encode-width", 1280, out width, out error)
            || !Take(args, "--encode-height", 720, out height, out error)
            || !Take(args, "--encode-frames", 8, out frames, out error)) { return true; }
        // The low-bit test rejects odd sizes: 1281 & 1 is 1, so 1281 fails, while 1280 passes.
        if (width < 2 || height < 2 || (width & 1) != 0 || (height & 1) != 0)
        { error = "encode width and height must be even and at least 2."; return true; }
        if (frames is < 1 or > 120) { error = "--encode-frames must be from 1 to 120."; return true; }
        return true;
    }

    public static int Run(int width, int height, int frames, Action<string> write)
    {
        if (OperatingSystem.IsMacOS())
        {
            return VideoToolboxH264Encoder.Probe(width, height, frames, write);
        }
        if (OperatingSystem.IsLinux())
        {
            return OpenH264Encoder.Probe(width, height, frames, write);
        }
        if (!OperatingSystem.IsWindows())
        {
            write("encode-probe needs Windows."); return 1;
        }
        // The lambda captures code and failed and sets them, and they are read only after Join
        // returns.
        var code = 1;
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            // The returned hr is only logged, so the probe continues even when Enter reports a
            // failure code.
            var hr = EncoderApartment.Enter();
            write("encode-probe com-mta hr=" + hr.ToString("X8"));
            try { code = Diagnose(width, height, frames, write); }
            catch (Exception ex) { failed = ex; }
            finally { EncoderApartment.Leave(); }
        })
        { IsBackground = true, Name = "encode-probe" };
        // The apartment state has to be set before Start is called.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start(); thread.Join();
        if (failed != null) { write("encode-probe failed " + failed.GetType().Name + " " + failed.Message); return 1; }
        return code;
    }

    private static int Diagnose(int width, int height, int frames, Action<string> write)
    {
        // Every diagnostic line goes both to the caller's sink and to StreamLog.
        void Write(string text) { write(text); StreamLog.Note(text); }
        try
        {
            StreamFormats.RequireEven(width, height);
            var gpus = EncoderDxgi.ListAdapters(Write);
            var chosen = EncoderGpuChoice.Pick(gpus);
            // amf stays false if the AMF probe throws, so the fallback encoders still run.
            var amf = false;
            if (chosen is { } gpu)
            {
                Write("encode-probe amf choose index=" + gpu.Index + " luid=" +
                    EncoderDxgi.LuidText(gpu.Luid) + " name=" + gpu.Name);
                try
                {
                    amf = AmfH264Encoder.Probe(gpu, width, height, frames, 30, 12_000_000, Write);
                }
                catch (Exception ex)
                {
                    Write("encode-probe amf failed hr=" + ex.HResult.ToString("X8") + " " + ex.Message);
                }
                Write("encode-probe encoder=AMD AMF H.264 produced=" + (amf ? "yes" : "no"));
            }
            else
            {
                Write("encode-probe skip amf reason=no AMD adapter");
            }
            var other = false;
            // The fallbacks run only when AMF produced nothing, and the software encoder runs only
            // when the hardware one also produced nothing.
            if (!amf)
            {
                other = TryPictures(PanelEncoders.OpenHardware(width, height, 30, 12_000_000), "mf-hardware",
                    width, height, frames, Write);
                if (!other)
                {
                    other = TryPictures(PanelEncoders.OpenSoftware(width, height, 30, 12_000_000), "software",
                        width, height, frames, Write);
                }
            }
            // ExitCode also receives whether an AMD adapter was chosen, not only whether frames
            // came out; a result of 0 is reported as picture=yes.
            var code = EncoderProbePlan.ExitCode(chosen != null, amf, other);
            Write(code == 0 ? "encode-probe picture=yes" : "encode-probe picture=no");
            if (chosen != null)
            {
                Write("encode-probe amf=" + (amf ? "yes" : "no") + " other=" + (other ? "yes" : "no"));
            }
            if (amf) { Write("encode-probe chosen=AMD AMF H.264 reason=driver runtime produced frames"); }
            else if (other) { Write("encode-probe chosen=later-encoder reason=AMF did not produce frames"); }
            else { Write("encode-probe chosen=none reason=no encoder produced frames"); }
            return code;
        }
        catch (Exception ex)
        {
            // This catches anything thrown outside the inner AMF try, including the RequireEven
            // check and the adapter listing.
            Write("encode-probe failed hr=" + ex.HResult.ToString("X8") + " " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// When the encoder opened, TryPictures takes ownership of it and disposes it through using; a
    /// missing encoder is logged with its open error and counts as no output.
    /// </summary>
    private static bool TryPictures(EncoderOpenResult opened, string label, int width, int height,
        int frames, Action<string> line)
    {
        if (opened.Encoder == null)
        {
            line("encode-probe skip " + label + " reason=" + (opened.Error ?? "did not open"));
            return false;
        }
        using var encoder = opened.Encoder;
        var produced = 0;
        var bytes = 0;
        // Only the first width*height bytes, the NV12 luma plane, are set to 126, and the chroma
        // bytes stay zero. For 1280x720 that fills 921600 bytes.
        var picture = new byte[StreamFormats.Nv12Length(width, height)];
        picture.AsSpan(0, width * height).Fill(126);
        // frames caps the number of attempts, and the loop stops once anything is produced. If the
        // first two calls return no access unit and the third returns one, the loop ends with
        // produced=1.
        for (var frame = 0; frame < frames && produced == 0; frame++)
        {
            if (!encoder.TryEncode(picture, width, height, out var access, out var reason))
            {
                line("encode-probe " + label + " frame " + frame + " failed " + reason);
                // A reason containing MF_E_NO_SAMPLE_TIMESTAMP ends all remaining attempts, while
                // any other failure moves on to the next frame. A null reason is treated as empty.
                if ((reason ?? "").Contains("MF_E_NO_SAMPLE_TIMESTAMP", StringComparison.Ordinal))
                {
                    break;
                }
                continue;
            }
            // A successful call that returns no access unit still uses up one attempt.
            if (access == null) { continue; }
            produced++; bytes += access.AnnexB.Length;
        }
        line("encode-probe encoder=" + encoder.Identity.Name + " produced=" +
            (produced > 0 ? "yes" : "no") + " frames=" + produced + " bytes=" + bytes);
        return produced > 0;
    }

    /// <summary>
    /// Only the first occurrence of the flag is read. An absent flag gives the fallback value and
    /// true. A flag with no following value, or one that fails to parse, gives false with an error,
    /// and TryParse will then have set value to 0.
    /// </summary>
    private static bool Take(IReadOnlyList<string> args, string name, int fallback,
        out int value, out string? error)
    {
        value = fallback; error = null;
        for (var index = 0; index < args.Count; index++)
        {
            if (args[index] != name) { continue; }
            if (index + 1 >= args.Count || !int.TryParse(args[index + 1], out value))
            { error = name + " needs a number."; return false; }
            return true;
        }
        return true;
    }
}

/// <summary>
/// Reports this process's handle counts grouped by kernel object type, both as a summary line and
/// as a count for a single type name.
/// </summary>
internal static class HandleTypes
{
    public static string Line()
    {
        // The row offsets used below assume 64-bit pointers, so other processes or platforms get a
        // placeholder instead.
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) { return "types=n/a"; }
        try
        {
            return Summarize();
        }
        catch { return "types=unavailable"; }
    }

    /// <summary>
    /// Returns -1 for an unsupported platform, an empty name or any failure. Otherwise it returns
    /// how many of this process's handles have a type name matching typeName, ignoring case.
    /// </summary>
    public static int Count(string typeName)
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess ||
            string.IsNullOrEmpty(typeName)) { return -1; }
        try
        {
            if (!TryQuery(out var buffer, out var bytes)) { return -1; }
            try
            {
                // The buffer begins with a pointer-sized count, and 40-byte rows start at offset
                // 16. The check makes sure every row lies inside the allocation: 10000 handles
                // need 16 + 400000 = 400016 bytes.
                var handleCount = (long)Marshal.ReadIntPtr(buffer);
                if (handleCount < 0 || 16 + handleCount * 40 > bytes) { return -1; }
                var wanted = (ulong)Environment.ProcessId;
                var matching = 0;
                for (var index = 0L; index < handleCount; index++)
                {
                    var row = (IntPtr)(buffer + 16 + index * 40);
                    // The owning process id is read as a pointer-sized value at row offset 8 and
                    // compared with this process's id.
                    if (Marshal.ReadIntPtr(row, 8) != (IntPtr)unchecked((long)wanted)) { continue; }
                    if (string.Equals(NameOf((ushort)Marshal.ReadInt16(row, 30), Marshal.ReadIntPtr(row, 16)),
                        typeName, StringComparison.OrdinalIgnoreCase)) { matching++; }
                }
                return matching;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { return -1; }
    }

    /// <summary>
    /// Counts this process's handles by the type index at row offset 30 and keeps the first handle
    /// value seen for each type so it can be named. It then reports the six most common types.
    /// </summary>
    private static string Summarize()
    {
        var wanted = (ulong)Environment.ProcessId;
        if (!TryQuery(out var info, out var bytes))
        {
            return "types=unavailable";
        }
        try
        {
            var counts = new Dictionary<int, int>();
            var sample = new Dictionary<int, IntPtr>();
            var count = (long)Marshal.ReadIntPtr(info);
            if (count < 0 || 16 + count * 40 > bytes) { return "types=unavailable"; }
            for (long i = 0; i < count; i++)
            {
                var row = (IntPtr)(info + 16 + i * 40);
                if (Marshal.ReadIntPtr(row, 8) != (IntPtr)unchecked((long)wanted)) { continue; }
                var type = (ushort)Marshal.ReadInt16(row, 30);
                counts[type] = counts.TryGetValue(type, out var seen) ? seen + 1 : 1;
                if (!sample.ContainsKey(type)) { sample[type] = Marshal.ReadIntPtr(row, 16); }
            }
            var parts = new List<string>();
            foreach (var item in counts.OrderByDescending(pair => pair.Value).Take(6))
            {
                parts.Add(NameOf(item.Key, sample[item.Key]) + "=" + item.Value);
            }
            // The result is types=none when no row belongs to this process.
            return parts.Count == 0 ? "types=none" : "types " + string.Join(" ", parts);
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Starts with 1 MiB and makes at most 6 attempts. On a length mismatch it grows to the size
    /// the call reported plus 64 KiB, which leaves slack for handles opened between calls. On
    /// success the caller owns buffer and must free it; bytes is the allocated size.
    /// </summary>
    private static bool TryQuery(out IntPtr buffer, out int bytes)
    {
        buffer = 0; bytes = 1024 * 1024;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var trial = Marshal.AllocHGlobal(bytes);
            var status = NtQuerySystemInformation(SystemExtendedHandleInformation, trial, bytes, out var real);
            if (status == 0) { buffer = trial; return true; }
            Marshal.FreeHGlobal(trial);
            // It gives up when the status is anything other than a length mismatch, or when the
            // reported size is no larger than what was already tried.
            if (status != StatusInfoLengthMismatch || bytes >= real) { return false; }
            bytes = real + 64 * 1024;
        }
        return false;
    }

    /// <summary>
    /// Results are cached per type index, including the typeN fallback, so a failed lookup is never
    /// retried. Option 2 is DUPLICATE_SAME_ACCESS, which gives a copy of the handle that can be
    /// queried and then closed.
    /// </summary>
    private static string NameOf(int type, IntPtr handle)
    {
        lock (Names) { if (Names.TryGetValue(type, out var seen)) { return seen; } }
        var name = "type" + type;
        IntPtr copy = 0;
        try
        {
            if (!DuplicateHandle(GetCurrentProcess(), handle, GetCurrentProcess(), out copy, 0,
                false, 2) || copy == 0) { lock (Names) { Names[type] = name; } return name; }
            string? read = null;
            // The query runs on a background thread and the wait for it is limited to 80 ms; if it
            // does not finish in time, the fallback name is used.
            var thread = new Thread(() =>
            {
                try { read = TypeName(copy); } catch { }
            }) { IsBackground = true };
            thread.Start();
            if (thread.Join(80) && !string.IsNullOrWhiteSpace(read)) { name = read; }
        }
        catch { }
        finally { if (copy != 0) { CloseHandle(copy); } }
        lock (Names) { Names[type] = name; }
        return name;
    }

    /// <summary>
    /// Reads a counted UTF-16 string from the start of the buffer: a 16-bit length in bytes, then a
    /// pointer at pointer-size offset. A length of 10 gives 5 characters. Spaces become underscores
    /// so each summary entry stays a single token.
    /// </summary>
    private static string? TypeName(IntPtr handle)
    {
        const int size = 512;
        var info = Marshal.AllocHGlobal(size);
        try
        {
            if (NtQueryObject(handle, ObjectTypeInformation, info, size, out _) != 0) { return null; }
            var length = Marshal.ReadInt16(info);
            var text = Marshal.ReadIntPtr(info, IntPtr.Size);
            if (length <= 0 || text == 0) { return null; }
            var name = Marshal.PtrToStringUni(text, length / 2)?.Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name.Replace(' ', '_');
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    private const int SystemExtendedHandleInformation = 64;
    private const int ObjectTypeInformation = 2;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    /// <summary>
    /// This cache is shared by all callers, and every read and write of it happens under a lock on
    /// the dictionary itself.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new();

    [DllImport("ntdll.dll", SetLastError = false)]
    private static extern int NtQuerySystemInformation(int cls, IntPtr info, int length,
        out int returned);

    [DllImport("ntdll.dll", SetLastError = false)]
    private static extern int NtQueryObject(IntPtr handle, int cls, IntPtr info, int length,
        out int returned);

    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = false)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DuplicateHandle(IntPtr source, IntPtr handle, IntPtr target,
        out IntPtr copy, uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint options);

    [DllImport("kernel32.dll", SetLastError = false)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
