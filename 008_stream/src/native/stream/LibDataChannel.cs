/*
 * Binds the libdatachannel C API for WebRTC peer connections, tracks and data channels, and
 * decides which native file backs those bindings. The static constructor installs Resolve as this
 * assembly's import resolver, and Touch gives callers a way to force that to happen. After that,
 * every datachannel import goes through Resolve, which picks a path by OS and architecture.
 * Imports named sish264 go to a separate loader that acts only on Linux. The constants, structs
 * and delegates below mirror the native ABI and are passed by reference or as function pointers
 * into the imported calls.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Veltevik.Stream.Native;

internal static class LibDataChannel
{
    /// <summary>
    /// Resolve compares the runtime's library string against this name, and every import below uses
    /// it. Changing it also changes what Resolve accepts.
    /// </summary>
    private const string Lib = "datachannel";

    /// <summary>
    /// This Win32 call adds a folder to the process DLL search path, so later native loads also
    /// search the app folder.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);

    /// <summary>
    /// This runs once per process, before any static member of this type is used.
    /// SetDllImportResolver throws if the assembly already has a resolver, so this must stay the
    /// only place that installs one.
    /// </summary>
    static LibDataChannel()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibDataChannel).Assembly, Resolve);
    }

    // Makes sure the resolver is installed before the first P/Invoke.
    public static void Touch() { }

    /// <summary>
    /// Returning IntPtr.Zero makes the runtime fall back to its default probing for that name, so
    /// unrelated imports are untouched. On Windows, the app folder is added to the search path,
    /// both OS branches are skipped, and datachannel.dll is loaded from the app folder. Any OS
    /// other than Windows, macOS or Linux gets datachannel.so from that folder instead.
    /// </summary>
    private static IntPtr Resolve(string library, Assembly assembly, DllImportSearchPath? paths)
    {
        if (library == "sish264")
        {
            return LoadOpenH264();
        }

        if (library != Lib)
        {
            return IntPtr.Zero;
        }

        if (OperatingSystem.IsWindows())
        {
            SetDllDirectory(AppContext.BaseDirectory);
        }

        if (OperatingSystem.IsMacOS())
        {
            return LoadMac();
        }

        if (OperatingSystem.IsLinux())
        {
            return LoadLinux();
        }

        // Only Windows, or an OS that is neither macOS nor Linux, reaches this line.
        // NativeLibrary.Load throws if the file is missing, so no fallback probing happens.
        var file = OperatingSystem.IsWindows() ? "datachannel.dll" : "datachannel.so";
        return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, file));
    }

    /// <summary>
    /// The loader looks first in runtimes/&lt;rid&gt;/native, with every non-Arm64 architecture
    /// treated as linux-x64. Only x64 falls back to a copy in the app folder; on Arm64 a loose
    /// datachannel.so is ignored. If nothing is found it throws rather than returning zero, so the
    /// runtime never tries its default search for this library.
    /// </summary>
    private static IntPtr LoadLinux()
    {
        var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "linux-arm64"
            : "linux-x64";
        var inRuntimes = Path.Combine(
            AppContext.BaseDirectory, "runtimes", rid, "native", "datachannel.so");
        if (File.Exists(inRuntimes))
        {
            return NativeLibrary.Load(inRuntimes);
        }

        // On x64 a copy of the .so in the app folder is also accepted.
        if (rid == "linux-x64")
        {
            var here = Path.Combine(AppContext.BaseDirectory, "datachannel.so");
            if (File.Exists(here))
            {
                return NativeLibrary.Load(here);
            }
        }

        // The message includes the expected runtimes path, and its second sentence depends on the
        // architecture.
        throw new DllNotFoundException(
            $"libdatachannel for {rid} was not next to Simulation Instruments Studio ({inRuntimes}). " +
            (rid == "linux-arm64"
                ? "The PC build of this library will not load on this computer."
                : "Video and touch stay down until datachannel.so is next to Simulation Instruments Studio."));
    }

    /// <summary>
    /// This uses the same search as LoadLinux, but with .dylib files and osx-arm64 or osx-x64
    /// folders. Only x64 accepts an app-folder copy, so an Arm64 process never loads a loose dylib
    /// from there.
    /// </summary>
    private static IntPtr LoadMac()
    {
        var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "osx-arm64"
            : "osx-x64";
        var inRuntimes = Path.Combine(
            AppContext.BaseDirectory, "runtimes", rid, "native", "datachannel.dylib");
        if (File.Exists(inRuntimes))
        {
            return NativeLibrary.Load(inRuntimes);
        }

        // Intel Macs can also use a copy in the app folder.
        if (rid == "osx-x64")
        {
            var here = Path.Combine(AppContext.BaseDirectory, "datachannel.dylib");
            if (File.Exists(here))
            {
                return NativeLibrary.Load(here);
            }
        }

        throw new DllNotFoundException(
            $"libdatachannel for {rid} was not next to Simulation Instruments Studio ({inRuntimes}). " +
            "Build it on the Mac with tools/macos/build-libdatachannel.sh. An Intel dylib will not load on Apple Silicon.");
    }

    /// <summary>
    /// This resolves sish264 only on Linux, trying runtimes/&lt;rid&gt;/native/libsish264.so and
    /// then the app folder, on both architectures. Unlike the datachannel loaders, it returns
    /// IntPtr.Zero when neither file exists. The runtime then continues with its default search,
    /// and any load failure surfaces there.
    /// </summary>
    private static IntPtr LoadOpenH264()
    {
        if (!OperatingSystem.IsLinux())
        {
            return IntPtr.Zero;
        }

        var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "linux-arm64"
            : "linux-x64";
        var inRuntimes = Path.Combine(
            AppContext.BaseDirectory, "runtimes", rid, "native", "libsish264.so");
        if (File.Exists(inRuntimes))
        {
            return NativeLibrary.Load(inRuntimes);
        }

        var here = Path.Combine(AppContext.BaseDirectory, "libsish264.so");
        if (!File.Exists(here))
        {
            return IntPtr.Zero;
        }

        return NativeLibrary.Load(here);
    }

    /// <summary>
    /// Ok is the success value compared against int results. These numbers must equal the native
    /// enum values; several of them share a number, such as Ok and CodecH264 both being 0, because
    /// they belong to different enums.
    /// </summary>
    public const int Ok = 0;
    public const int CodecH264 = 0;
    public const int DirectionSendOnly = 1;
    public const int NalLongStart = 1;

    /// <summary>
    /// GatheringComplete is checked against the state from GatheringFn, and the State values
    /// against the state from StateFn. Both using 2 does not clash, because they arrive through
    /// different callbacks.
    /// </summary>
    public const int GatheringComplete = 2;
    public const int StateConnected = 2;
    public const int StateDisconnected = 3;
    public const int StateFailed = 4;
    public const int StateClosed = 5;

    /// <summary>
    /// Field order, types and sequential layout must match the native configuration struct exactly,
    /// because it is passed by ref and read at fixed offsets. The byte fields hold C booleans as 0
    /// or 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        /// <summary>
        /// This points to an array of native string pointers whose length is IceServersCount. The
        /// caller allocates those strings and keeps them alive during rtcCreatePeerConnection.
        /// </summary>
        public IntPtr IceServers;
        public int IceServersCount;
        public IntPtr ProxyServer;
        public IntPtr BindAddress;
        public int CertificateType;
        public int IceTransportPolicy;
        public byte EnableIceTcp;
        public byte EnableIceUdpMux;
        public byte DisableAutoNegotiation;
        public byte ForceMediaTransport;
        public ushort PortRangeBegin;
        public ushort PortRangeEnd;
        public int Mtu;
        public int MaxMessageSize;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtcPreload();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtcCleanup();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtcInitLogger(int level, IntPtr cb);

    /// <summary>
    /// The returned int is the value the calls below take as pc.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcCreatePeerConnection(ref Configuration config);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcDeletePeerConnection(int pc);

    /// <summary>
    /// The native side stores ptr and hands it back as the user argument of callbacks for that id,
    /// which is how a callback finds its managed owner.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void rtcSetUserPointer(int id, IntPtr ptr);

    /// <summary>
    /// Each delegate instance passed to a callback or chain setter must stay referenced from
    /// managed code for as long as native code may call it. Otherwise the garbage collector can
    /// collect it, and the native call would jump into freed code. The IntPtr string arguments
    /// point at native memory, so copy them before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DescriptionFn(int pc, IntPtr sdp, IntPtr type, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetLocalDescriptionCallback(int pc, DescriptionFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CandidateFn(int pc, IntPtr cand, IntPtr mid, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetLocalCandidateCallback(int pc, CandidateFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StateFn(int pc, int state, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetStateChangeCallback(int pc, StateFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void GatheringFn(int pc, int state, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetGatheringStateChangeCallback(int pc, GatheringFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DataChannelFn(int pc, int dc, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetDataChannelCallback(int pc, DataChannelFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void TrackFn(int pc, int tr, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetTrackCallback(int pc, TrackFn cb);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetLocalDescription(int pc, IntPtr type);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetRemoteDescription(int pc, IntPtr sdp, IntPtr type);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcAddRemoteCandidate(int pc, IntPtr cand, IntPtr mid);

    /// <summary>
    /// This writes the local SDP into the caller's buffer. size must not exceed that buffer's real
    /// length, because native code writes through the raw pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int rtcGetLocalDescription(int pc, byte* buffer, int size);

    /// <summary>
    /// This struct is passed by ref to rtcAddTrackEx. Its field order must match the native track
    /// init struct, and its string pointers must stay valid for that call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TrackInit
    {
        public int Direction;
        public int Codec;
        public int PayloadType;
        public uint Ssrc;
        public IntPtr Mid;
        public IntPtr Name;
        public IntPtr Msid;
        public IntPtr TrackId;
        public IntPtr Profile;
    }

    /// <summary>
    /// The returned int is the tr taken by the packetizer, RTCP, keyframe and bitrate calls.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcAddTrackEx(int pc, ref TrackInit init);

    /// <summary>
    /// The layout must mirror the native packetizer struct field for field. Sequential layout pads
    /// the same way C does; for example, three bytes follow PayloadType so that ClockRate starts on
    /// a 4-byte boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PacketizerInit
    {
        public uint Ssrc;
        public IntPtr Cname;
        public byte PayloadType;
        public uint ClockRate;
        public ushort SequenceNumber;
        public uint Timestamp;
        public ushort MaxFragmentSize;
        /// <summary>
        /// This takes a separator value such as NalLongStart.
        /// </summary>
        public int NalSeparator;
        public int ObuPacketization;
        public byte PlayoutDelayId;
        public ushort PlayoutDelayMin;
        public ushort PlayoutDelayMax;
        public byte ColorSpaceId;
        public byte ColorChromaSitingHorz;
        public byte ColorChromaSitingVert;
        public byte ColorRange;
        public byte ColorPrimaries;
        public byte ColorTransfer;
        public byte ColorMatrix;
    }

    /// <summary>
    /// This installs the H.264 packetizer on track tr; the rtcChain calls add further handlers to
    /// the same track.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetH264Packetizer(int tr, ref PacketizerInit init);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcChainRtcpReceivingSession(int tr);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcChainRtcpSrReporter(int tr);

    /// <summary>
    /// maxStoredPackets bounds how many sent packets are kept so they can be resent on NACK.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcChainRtcpNackResponder(int tr, uint maxStoredPackets);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PliFn(int tr, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcChainPliHandler(int tr, PliFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RembFn(int tr, uint bitrate, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcChainRembHandler(int tr, RembFn cb);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcCreateDataChannel(int pc, IntPtr label);

    /// <summary>
    /// message points at size bytes of native memory; copy them before the callback returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MessageFn(int id, IntPtr message, int size, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetMessageCallback(int id, MessageFn cb);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OpenFn(int id, IntPtr user);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetOpenCallback(int id, OpenFn cb);

    /// <summary>
    /// data must point at size readable bytes for the duration of the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSendMessage(int id, IntPtr data, int size);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcSetTrackRtpTimestamp(int id, uint timestamp);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcRequestKeyframe(int tr);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcRequestBitrate(int tr, uint bitrate);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcDeleteTrack(int tr);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcClosePeerConnection(int pc);
}
