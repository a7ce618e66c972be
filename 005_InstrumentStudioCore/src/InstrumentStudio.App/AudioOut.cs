using System.Diagnostics;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core;

/// <summary>
/// The scenery's sound.
///
/// One code path, two backends chosen at run time. OpenAL's soft renderer is tried first. Only
/// when OpenAL is absent (or the file is not a wav it can read) does the host's own player take
/// the clip - afplay on a Mac, paplay on Linux, PlaySound on Windows.
///
/// One buffer and source per distinct file, reused on every retrigger.
/// </summary>
public sealed class AudioOut
{
    private readonly Dictionary<string, uint> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Process> _players = new(StringComparer.OrdinalIgnoreCase);
    private string? _systemClip;
    private nint _device;
    private nint _context;
    private bool _openAl;

    [DllImport("winmm", EntryPoint = "PlaySound", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? file, nint module, uint flags);

    [DllImport("OpenAL32", EntryPoint="alcOpenDevice", CallingConvention=CallingConvention.Cdecl)] static extern nint alcOpenDevice(string name);
    [DllImport("OpenAL32", EntryPoint="alcCreateContext", CallingConvention=CallingConvention.Cdecl)] static extern nint alcCreateContext(nint device, nint attr);
    [DllImport("OpenAL32", EntryPoint="alcMakeContextCurrent", CallingConvention=CallingConvention.Cdecl)] static extern bool alcMakeContextCurrent(nint context);
    [DllImport("OpenAL32", EntryPoint="alGenBuffers", CallingConvention=CallingConvention.Cdecl)] static extern void alGenBuffers(int n, ref uint buffers);
    [DllImport("OpenAL32", EntryPoint="alBufferData", CallingConvention=CallingConvention.Cdecl)] static extern void alBufferData(uint buffer, int format, byte[] data, int size, int freq);
    [DllImport("OpenAL32", EntryPoint="alGenSources", CallingConvention=CallingConvention.Cdecl)] static extern void alGenSources(int n, ref uint sources);
    [DllImport("OpenAL32", EntryPoint="alSourcei", CallingConvention=CallingConvention.Cdecl)] static extern void alSourcei(uint source, int param, int value);
    [DllImport("OpenAL32", EntryPoint="alSourcef", CallingConvention=CallingConvention.Cdecl)] static extern void alSourcef(uint source, int param, float value);
    [DllImport("OpenAL32", EntryPoint="alSourcePlay", CallingConvention=CallingConvention.Cdecl)] static extern void alSourcePlay(uint source);
    [DllImport("OpenAL32", EntryPoint="alSourceStop", CallingConvention=CallingConvention.Cdecl)] static extern void alSourceStop(uint source);

    public void Play(string path, float volume, bool loop)
    {
        if (!InstrumentFs.Exists(path)) return;
        if (EnsureOpenAl() && PlayOpenAl(path, volume, loop)) return;
        if (MemoryFolders.IsMemory(path)) return;
        PlayProcess(path, loop);
    }

    public void Stop(string path)
    {
        if (_openAl && _sources.TryGetValue(path, out uint s)) alSourceStop(s);
        else if (_players.Remove(path, out var player)) player.Kill();
        else if (OperatingSystem.IsWindows() && string.Equals(_systemClip, path, StringComparison.OrdinalIgnoreCase)) PlaySound(null, nint.Zero, 0);
    }

    public void Volume(string path, float volume)
    {
        if (_openAl && _sources.TryGetValue(path, out uint s)) alSourcef(s, /*AL_GAIN*/0x100A, volume);
    }

    bool EnsureOpenAl()
    {
        if (_openAl) return true;
        if (!NativeLibrary.TryLoad(LibraryName(), out _)) return false;
        _device = alcOpenDevice(null);
        if (_device == nint.Zero) return false;
        _context = alcCreateContext(_device, nint.Zero);
        alcMakeContextCurrent(_context);
        return _openAl = _context != nint.Zero;
    }

    bool PlayOpenAl(string path, float volume, bool loop)
    {
        try
        {
            var (pcm, rate, stereo) = Wav.Load(path);
            if (!_sources.TryGetValue(path, out uint source))
            {
                uint buf = 0, src = 0;
                alGenBuffers(1, ref buf);
                alBufferData(buf, stereo ? 0x1103 : 0x1101, pcm, pcm.Length, rate);
                alGenSources(1, ref src);
                alSourcei(src, /*AL_BUFFER*/0x1009, (int)buf);
                _sources[path] = source = src;
            }
            alSourcei(source, /*AL_LOOPING*/0x1007, loop ? 1 : 0);
            alSourcef(source, 0x100A, volume);
            alSourcePlay(source);
            return true;
        }
        catch { return false; }
    }

    void PlayProcess(string path, bool loop)
    {
        string? player = OperatingSystem.IsWindows() ? null
            : OperatingSystem.IsMacOS() ? "afplay" : "paplay";
        if (player is null)
        {   // SND_FILENAME | SND_ASYNC | SND_LOOP
            PlaySound(path, nint.Zero, 0x00020001 | (loop ? 0x0008u : 0));
            _systemClip = path;
            return;
        }
        try { _players[path] = Process.Start(new ProcessStartInfo(player) { ArgumentList = { path }, UseShellExecute = false, CreateNoWindow = true })!; }
        catch { /* no player on this host */ }
    }

    static string LibraryName() => OperatingSystem.IsWindows() ? "OpenAL32"
        : OperatingSystem.IsMacOS() ? "libopenal.dylib" : "libopenal.so.1";
}

/// <summary>Just enough of a RIFF wav: the fmt chunk's channels, rate and bit depth, and the data.
/// Any other chunk - LIST INFO, cue, bext - is skipped by its own declared length, so the walk
/// never stops at one it does not know. 8-bit unsigned PCM is widened to the 16-bit signed the
/// OpenAL path is hardcoded to; any other depth is refused, so the host's player takes it.</summary>
internal static class Wav
{
    public static (byte[] pcm, int rate, bool stereo) Load(string path)
    {
        using var s = InstrumentFs.OpenRead(path);
        using var r = new BinaryReader(s);
        r.ReadBytes(12);                       // RIFF <size> WAVE
        short channels = 1, bits = 16;
        int rate = 44100;
        byte[] pcm = [];
        while (s.Position + 8 <= s.Length)
        {
            string id = new(r.ReadChars(4));
            int len = r.ReadInt32();
            if (id == "fmt ")
            {
                r.ReadInt16();                 // format code
                channels = r.ReadInt16(); rate = r.ReadInt32();
                r.ReadInt32(); r.ReadInt16();  // byte rate, block align
                bits = r.ReadInt16();
                if (len > 16) r.ReadBytes(len - 16);
            }
            else if (id == "data") { pcm = r.ReadBytes(len); break; }
            else r.ReadBytes(len);
        }
        if (bits is not (8 or 16)) throw new NotSupportedException($"{bits}-bit wav");
        if (bits == 8)
        {
            var wide = new byte[pcm.Length * 2];
            for (int i = 0; i < pcm.Length; i++)
            {
                short v = (short)((pcm[i] - 128) << 8);
                wide[i * 2] = (byte)v;
                wide[i * 2 + 1] = (byte)(v >> 8);
            }
            pcm = wide;
        }
        return (pcm, rate, channels > 1);
    }
}
