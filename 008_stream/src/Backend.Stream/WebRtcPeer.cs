using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Veltevik.Stream.Native;
using static Veltevik.Stream.Native.LibDataChannel;

namespace Veltevik.Stream;

/// <summary>One managed WebRTC peer connection around the libdatachannel native handle.</summary>
public sealed class WebRtcPeer : IDisposable
{
    private readonly GCHandle _self;
    private readonly List<IntPtr> _strings = new();
    private readonly bool _offerer;
    private int _pc = -1;
    private int _track = -1;
    private int _channel = -1;
    private bool _disposed;
    private readonly object _gate = new();

    private readonly DescriptionFn _onDescription;
    private readonly CandidateFn _onCandidate;
    private readonly StateFn _onState;
    private readonly GatheringFn _onGathering;
    private readonly DataChannelFn _onDataChannel;
    private readonly TrackFn _onTrack;
    private readonly MessageFn _onMessage;
    private readonly MessageFn _onMedia;
    private readonly OpenFn _onOpen;
    private readonly PliFn _onPli;
    private readonly RembFn _onRemb;
    private bool _expectMedia;
    private int _pictureLoss;

    /// <summary>Peers that are still open, so the process can close them before native code is
    /// unloaded at exit.</summary>
    private static readonly object _openGate = new();
    private static readonly List<WebRtcPeer> _open = new();

    static WebRtcPeer()
    {
        LibDataChannel.Touch();
        LibDataChannel.rtcInitLogger(0, IntPtr.Zero);
        LibDataChannel.rtcPreload();
    }

    private static void Track(WebRtcPeer peer) { lock (_openGate) _open.Add(peer); }
    private static void Untrack(WebRtcPeer peer) { lock (_openGate) _open.Remove(peer); }

    private static int _finished;

    /// <summary>Stop everything the process still owns before native code is unloaded:
    /// the hosts first, then every open peer, then libdatachannel itself. Runs only once.</summary>
    public static void FinishProcess(Action? stopHosts = null)
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0)
            return;
        WebRtcPeer[] open;
        lock (_openGate) open = _open.ToArray();
        StreamLog.Note("peers open at exit: " + open.Length);
        try { stopHosts?.Invoke(); }
        catch (Exception error) { StreamLog.Note("exit stop " + error.GetType().Name); }
        WebRtcPeer[] peers;
        lock (_openGate) peers = _open.ToArray();
        foreach (var peer in peers)
        {
            try { peer.Dispose(); }
            catch (Exception error) { StreamLog.Note("exit peer " + error.GetType().Name); }
        }
        StreamLog.Note("peers closed before exit: " + open.Length);
        try { LibDataChannel.rtcCleanup(); }
        catch (Exception error) { StreamLog.Note("rtcCleanup " + error.GetType().Name); }
    }

    /// <summary>Fires for each local description (offer or answer) once produced.</summary>
    public event Action<string, string>? LocalDescription;

    /// <summary>Fires for each locally gathered ICE candidate.</summary>
    public event Action<string, string>? LocalCandidate;

    /// <summary>Fires when the peer connection state changes.</summary>
    public event Action<int>? StateChanged;

    /// <summary>Fires for each message received on the input data channel.</summary>
    public event Action<string>? InputText;

    /// <summary>Fires when libdatachannel reports a picture loss on this video track.</summary>
    public event Action? PictureLoss;

    /// <summary>Fires when the receiver reports an estimated bitrate (REMB) for this video track.</summary>
    public event Action<uint>? ReceiverBitrate;
    public int PictureLossCount => _pictureLoss;
    public uint LastReceiverBitrate { get; private set; }

    /// <summary>Fires when the input data channel becomes open. The channel a server peer
    /// receives may arrive before its delegate exists, so input waits for this.</summary>
    public event Action? ChannelOpen;

    /// <summary>Fires for each whole H.264 picture a video track received.</summary>
    public event Action<byte[]>? MediaFrame;
    public static int OpenCount { get { lock (_openGate) return _open.Count; } }

    /// <summary>The complete local description, once gathering has produced one.</summary>
    public string LocalSdp { get; private set; } = "";

    public WebRtcPeer(bool offerer, string? bindAddress = null)
    {
        _self = GCHandle.Alloc(this);
        _onDescription = OnDescription;
        _onCandidate = OnCandidate;
        _onState = OnState;
        _onGathering = OnGathering;
        _onDataChannel = OnDataChannel;
        _onTrack = OnTrack;
        _onMessage = OnMessage;
        _onMedia = OnMedia;
        _onOpen = OnOpen;
        _onPli = OnPli;
        _onRemb = OnRemb;
        _offerer = offerer;
        var configuration = new Configuration
        {
            BindAddress = bindAddress == null ? IntPtr.Zero : Keep(bindAddress),
            DisableAutoNegotiation = 1
        };
        _pc = LibDataChannel.rtcCreatePeerConnection(ref configuration);
        if (_pc < 0) throw new InvalidOperationException($"libdatachannel could not create a peer connection ({_pc}).");
        Track(this);
        StreamLog.Note("peer create id=" + _pc);
        LibDataChannel.rtcSetUserPointer(_pc, GCHandle.ToIntPtr(_self));
        Check(LibDataChannel.rtcSetLocalDescriptionCallback(_pc, _onDescription), "description callback");
        Check(LibDataChannel.rtcSetLocalCandidateCallback(_pc, _onCandidate), "candidate callback");
        Check(LibDataChannel.rtcSetStateChangeCallback(_pc, _onState), "state callback");
        Check(LibDataChannel.rtcSetGatheringStateChangeCallback(_pc, _onGathering), "gathering callback");
        Check(LibDataChannel.rtcSetDataChannelCallback(_pc, _onDataChannel), "data channel callback");
        Check(LibDataChannel.rtcSetTrackCallback(_pc, _onTrack), "track callback");

        if (!offerer) return;
        var directory = Keep("0");
        var name = Keep("panel");
        var msid = Keep("veltevik");
        var trackId = Keep("panel");
        var profile = Keep("profile-level-id=64001f;packetization-mode=1;level-asymmetry-allowed=1");
        var trackInit = new TrackInit
        {
            Direction = 1,
            Codec = 0,
            PayloadType = 96,
            Ssrc = 1,
            Mid = directory,
            Name = name,
            Msid = msid,
            TrackId = trackId,
            Profile = profile
        };
        _track = LibDataChannel.rtcAddTrackEx(_pc, ref trackInit);
        if (_track < 0) throw new InvalidOperationException($"libdatachannel could not add an H.264 track ({_track}).");
        StreamLog.Note("peer track id=" + _pc + " track=" + _track);
        var packetizer = new PacketizerInit
        {
            Ssrc = 1,
            Cname = Keep("veltevik"),
            PayloadType = 96,
            ClockRate = 90_000,
            MaxFragmentSize = 1200,
            NalSeparator = 1
        };
        Check(LibDataChannel.rtcSetH264Packetizer(_track, ref packetizer), "H.264 packetizer");
        Check(LibDataChannel.rtcChainRtcpSrReporter(_track), "RTCP sender reports");
        Check(LibDataChannel.rtcChainRtcpNackResponder(_track, 512), "NACK responder");
        Check(LibDataChannel.rtcChainPliHandler(_track, _onPli), "PLI handler");
        Check(LibDataChannel.rtcChainRembHandler(_track, _onRemb), "REMB handler");
        LibDataChannel.rtcSetUserPointer(_track, GCHandle.ToIntPtr(_self));
        _channel = LibDataChannel.rtcCreateDataChannel(_pc, Keep("veltevik-input"));
        if (_channel < 0) throw new InvalidOperationException($"libdatachannel could not create the input data channel ({_channel}).");
        Check(LibDataChannel.rtcSetMessageCallback(_channel, _onMessage), "input callback");
        Check(LibDataChannel.rtcSetOpenCallback(_channel, _onOpen), "input open callback");
        LibDataChannel.rtcSetUserPointer(_channel, GCHandle.ToIntPtr(_self));
    }

    /// <summary>Sends one input message to the remote service as binary. Text travels as
    /// UTF-8 bytes with no terminator, because a zero byte placed after a payload an exact
    /// size is declared to contain cannot be told apart from one inside the text.</summary>
    public int SendInput(string text) => SendChannel(text, binary: true);

    /// <summary>Sends a control message as terminated text.</summary>
    public int SendText(string text) => SendChannel(text, binary: false);

    /// <summary>Sends a message on the data channel, announcing its size for binary content.</summary>
    private unsafe int SendChannel(string text, bool binary)
    {
        var data = Encoding.UTF8.GetBytes(binary ? text : text + "\0");
        lock (_gate)
        {
            if (_disposed || _channel < 0) return -1;
            fixed (byte* pointer = data)
                return LibDataChannel.rtcSendMessage(_channel, (IntPtr)pointer, binary ? data.Length : -1);
        }
    }

    /// <summary>Marks that this peer receives H.264 media, so an incoming track delivers whole pictures.</summary>
    public void ExpectAnnexB() => _expectMedia = true;

    /// <summary>Offerer side: begin negotiation. Descriptions and candidates arrive via the events.</summary>
    public void StartOffer()
    {
        var type = Keep("offer");
        Check(LibDataChannel.rtcSetLocalDescription(_pc, type), "local offer");
    }

    /// <summary>Answerer side: apply the remote offer; the local answer then arrives via the event.</summary>
    public void AcceptOffer(string sdp)
    {
        Check(LibDataChannel.rtcSetRemoteDescription(_pc, Keep(sdp), Keep("offer")), "remote offer");
        Check(LibDataChannel.rtcSetLocalDescription(_pc, Keep("answer")), "local answer");
    }

    /// <summary>Offerer side: apply the remote answer.</summary>
    public void AcceptAnswer(string sdp) =>
        Check(LibDataChannel.rtcSetRemoteDescription(_pc, Keep(sdp), Keep("answer")), "remote answer");

    /// <summary>Add a remote ICE candidate received over signaling.</summary>
    public void AddRemoteCandidate(string candidate, string? mid) =>
        Check(LibDataChannel.rtcAddRemoteCandidate(_pc, Keep(candidate), mid == null ? IntPtr.Zero : Keep(mid)),
              "remote candidate");

    /// <summary>Send one Annex-B H.264 access unit (a whole picture). The packetizer splits it 
    /// across the track's configured maximum fragment size and marks the picture boundary.</summary>
    public unsafe int SendAnnexB(byte[] annexB, uint timestamp)
    {
        if (annexB.Length == 0) return -1;
        lock (_gate) fixed (byte* pointer = annexB)
        {
            if (_disposed || _track < 0) return -1;
            LibDataChannel.rtcSetTrackRtpTimestamp(_track, timestamp);
            return LibDataChannel.rtcSendMessage(_track, (IntPtr)pointer, annexB.Length);
        }
    }

    /// <summary>Ask the remote side for a fresh keyframe. Returns -100 once the peer is closed.</summary>
    public int RequestKeyframe()
    {
        lock (_gate)
        {
            if (_disposed || _track < 0) return -100;
            return LibDataChannel.rtcRequestKeyframe(_track);
        }
    }

    /// <summary>Offer the remote side a new target delivery rate with REMB.</summary>
    public void RequestBitrate(uint bitsPerSecond)
    {
        lock (_gate)
        {
            if (_disposed || _track < 0) return;
            LibDataChannel.rtcRequestBitrate(_track, bitsPerSecond);
        }
    }

    /// <summary>Reads the complete local description, stripped of trailing terminators.</summary>
    public string ReadLocalDescription()
    {
        var buffer = new byte[256 * 1024];
        int length;
        unsafe { fixed (byte* pointer = buffer) length = LibDataChannel.rtcGetLocalDescription(_pc, pointer, buffer.Length); }
        if (length < 0) return "";
        while (length > 0 && buffer[length - 1] == 0) length -= 1;
        LocalSdp = Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\0');
        return LocalSdp;
    }

    private void OnDescription(int pc, IntPtr sdp, IntPtr type, IntPtr user)
    {
        var text = Ptr(sdp);
        var kind = Ptr(type);
        if (text.Length > 0) LocalSdp = text;
        LocalDescription?.Invoke(text, kind);
    }

    private void OnCandidate(int pc, IntPtr cand, IntPtr mid, IntPtr user) => LocalCandidate?.Invoke(Ptr(cand), Ptr(mid));
    private void OnState(int pc, int state, IntPtr user) => StateChanged?.Invoke(state);
    private void OnGathering(int pc, int state, IntPtr user)
    {
        if (state == 2)
        {
            ReadLocalDescription();
        }
    }

    private void OnTrack(int pc, int tr, IntPtr user)
    {
        if (_offerer) return;
        _track = tr;
        LibDataChannel.rtcSetUserPointer(tr, GCHandle.ToIntPtr(_self));
        if (_expectMedia)
        {
            var packetizer = new PacketizerInit
            {
                Ssrc = 1,
                Cname = Keep("veltevik"),
                PayloadType = 96,
                ClockRate = 90_000,
                MaxFragmentSize = 1200,
                NalSeparator = 1
            };
            LibDataChannel.rtcSetH264Packetizer(tr, ref packetizer);
            LibDataChannel.rtcSetMessageCallback(tr, _onMedia);
        }
        LibDataChannel.rtcChainRtcpReceivingSession(tr);
    }

    private void OnMedia(int id, IntPtr message, int size, IntPtr user)
    {
        if (size <= 0 || message == IntPtr.Zero) return;
        var copy = new byte[size];
        Marshal.Copy(message, copy, 0, size);
        MediaFrame?.Invoke(copy);
    }

    private void OnOpen(int id, IntPtr user) => ChannelOpen?.Invoke();

    private void OnDataChannel(int pc, int dc, IntPtr user)
    {
        _channel = dc;
        LibDataChannel.rtcSetUserPointer(dc, GCHandle.ToIntPtr(_self));
        LibDataChannel.rtcSetMessageCallback(dc, _onMessage);
        LibDataChannel.rtcSetOpenCallback(dc, _onOpen);
    }

    private void OnMessage(int id, IntPtr message, int size, IntPtr user)
    {
        if (size == 0 || message == IntPtr.Zero) return;
        // A negative size marks a text message; the magnitude is the length in both cases,
        // and a terminator that came with text is trimmed.
        var length = size < 0 ? -size : size;
        var buffer = new byte[length];
        Marshal.Copy(message, buffer, 0, length);
        var trimmed = length;
        if (size < 0 && trimmed > 0 && buffer[trimmed - 1] == 0) trimmed -= 1;
        InputText?.Invoke(Encoding.UTF8.GetString(buffer, 0, trimmed));
    }

    private void OnPli(int tr, IntPtr user)
    {
        Interlocked.Increment(ref _pictureLoss);
        PictureLoss?.Invoke();
    }

    private void OnRemb(int tr, uint bitrate, IntPtr user)
    {
        LastReceiverBitrate = bitrate;
        ReceiverBitrate?.Invoke(bitrate);
    }

    private static string Ptr(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";

    private IntPtr Keep(string text)
    {
        var pointer = Marshal.StringToHGlobalAnsi(text);
        lock (_gate) _strings.Add(pointer);
        return pointer;
    }

    private static void Check(int code, string what)
    {
        if (code < 0) throw new InvalidOperationException($"libdatachannel {what} failed ({code}).");
    }

    /// <summary>Stops callbacks first, then closes and deletes the native peer, then releases strings.</summary>
    public void Dispose()
    {
        Untrack(this);
        int pcSnapshot;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            pcSnapshot = _pc;
            _pc = -1;
            _track = -1;
            _channel = -1;
        }

        if (pcSnapshot >= 0)
        {
            StreamLog.Note("peer close id=" + pcSnapshot);
            try { LibDataChannel.rtcClosePeerConnection(pcSnapshot); }
            catch (Exception error) { StreamLog.Note("peer close failed " + error.GetType().Name); }
            try { LibDataChannel.rtcDeletePeerConnection(pcSnapshot); }
            catch (Exception error) { StreamLog.Note("peer delete failed " + error.GetType().Name); }
        }

        lock (_gate)
        {
            foreach (var pointer in _strings) Marshal.FreeHGlobal(pointer);
            _strings.Clear();
        }

        if (_self.IsAllocated) _self.Free();
    }
}
