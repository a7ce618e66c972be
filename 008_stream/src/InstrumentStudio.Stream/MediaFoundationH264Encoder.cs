/*
 * Wraps a Windows Media Foundation H.264 encoder transform that turns NV12 frames into encoded
 * access units. Open picks a hardware transform or a software one, then sets the CodecAPI rate,
 * QP, GOP and latency values and the output and input media types. Hardware transforms run
 * asynchronously: TryEncode spends input credits earned from TransformNeedInput events and polls
 * for TransformHaveOutput. Software transforms are driven synchronously with ProcessInput followed
 * by a few ProcessOutput pulls. Both paths end in PullOne and StoreOutput, which copy each picture
 * into a ready queue and feed a one-second byte window that can switch the rate mode through
 * StreamRateGuard. Encoding and bitrate changes run under one lock, and only the keyframe request
 * flag is touched without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice;
using Vortice.MediaFoundation;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;
public sealed class MediaFoundationH264Encoder : IPanelEncoder
{
    /// <summary>
    /// The encoder MFT itself, owned by this instance from construction until Dispose.
    /// </summary>
    private readonly IMFTransform _transform;
    /// <summary>
    /// Event source for the asynchronous hardware path; null on the synchronous software path,
    /// where Poll is never reached.
    /// </summary>
    private readonly IMFMediaEventGenerator? _events;
    /// <summary>
    /// Activation object the transform came from; null when the software encoder was created by
    /// class ID, so every use of it is null-checked.
    /// </summary>
    private readonly IMFActivate? _activate;
    private readonly IMFActivateCollection? _activates;
    /// <summary>
    /// CodecAPI view of the transform; when null, rate, GOP and keyframe requests are skipped and
    /// the keyframe status becomes -1.
    /// </summary>
    private readonly ICodecApi? _codec;
    private readonly bool _async;
    private readonly bool _lowLatency;
    /// <summary>
    /// Direct3D input helper; reset to null for good if building a GPU sample ever fails, so input
    /// falls back to system memory.
    /// </summary>
    private MfD3D11Input? _gpu;
    private readonly int _framesPerSecond;
    /// <summary>
    /// Bitrate last taken as the target, already capped by StreamPicture.CapBitrate.
    /// </summary>
    private int _bitrate;
    /// <summary>
    /// Keyframe request flag: 1 when asked, swapped back to 0 atomically by the next encode so a
    /// request is used once.
    /// </summary>
    private int _force;
    /// <summary>
    /// Serializes TryEncode, SetBitrate and the codec state they share.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Values last pushed through ApplyCodec; -1 and the empty mode mean nothing has been applied
    /// yet, which makes SetBitrate run the full setup.
    /// </summary>
    private int _stampBits = -1, _stampMin = -1, _stampMax = -1;
    private string _stampMode = "";
    /// <summary>
    /// One-second output window: bytes and pictures since NoteFrame last measured.
    /// </summary>
    private int _windowBytes, _windowFrames;
    /// <summary>
    /// Most recent requested bitrate, kept even when it equals the applied rate; used as the target
    /// once the rate guard turns to cbr.
    /// </summary>
    private int _estimate;
    /// <summary>
    /// Total inputs fed, logged as the latency in frames when the first output arrives.
    /// </summary>
    private int _fed;
    private long _sampleIndex;
    private bool _loggedFirstOutput;
    private bool _loggedSample;
    /// <summary>
    /// Inputs since the last picture came out; reaching MaxUnmatchedInputs with nothing ready makes
    /// TryEncode report an error.
    /// </summary>
    private int _inputsSinceOutput;
    private bool _noOutputReported;
    private const int MaxUnmatchedInputs = 60;
    /// <summary>
    /// Input credits: one per TransformNeedInput event seen and not yet spent on ProcessInput.
    /// </summary>
    private int _inputRequests;
    /// <summary>
    /// HRESULTs from open-time steps, kept for the ApplyCodec log; int.MinValue means the step was
    /// not attempted and is logged as skipped.
    /// </summary>
    private int _gopBeforeType = int.MinValue;
    private int _lowLatencyAttrHr = int.MinValue;
    /// <summary>
    /// Starts at 1 and is overwritten with -1 when no CodecAPI is present, or with the HRESULT of a
    /// keyframe request.
    /// </summary>
    public int KeyframeControlStatus { get; private set; } = 1;
    public const bool ReapplyForcesKeyframe = false;
    private const int MfNeedMoreInput = unchecked((int)0xC00D6D72);
    private const int MfStreamChange = unchecked((int)0xC00D6D61);
    private const int MfNotAccepting = unchecked((int)0xC00D36B5);
    /// <summary>
    /// Encoded pictures waiting to be handed out; TryEncode dequeues one per call.
    /// </summary>
    private readonly Queue<EncodedAccessUnit> _ready = new();
    /// <summary>
    /// One flag per input, dequeued per output; the keyframe bit on each unit comes from scanning
    /// the bytes, not from this queue.
    /// </summary>
    private readonly Queue<bool> _pendingKey = new();
    private readonly StreamRateGuard _rate = new();
    /// <summary>
    /// CodecAPI property keys passed to TrySet and TryGet; LowLatencyMode and MaxKeyframeSpacing
    /// are also used as attribute keys on the transform and the output type.
    /// </summary>
    private static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid MeanBitrate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid MaxBitrate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    private static readonly Guid RateControl = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid Quality = new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");
    private static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid BPictures = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid MaxKeyframeSpacing = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    private static readonly Guid MinQp = new("0ee22c6a-a37c-4568-b5f1-9d4c2b3ab886");
    private static readonly Guid MaxQp = new("3daf6f66-a6a7-45e0-a8e5-f2743f46a3a2");
    private static readonly Guid ContentType = new("66117aca-eb77-459d-930c-a48d9d0683fc");
    private static readonly Guid BufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");

    /// <summary>
    /// Takes ownership of every COM object passed in; the caller has already capped bitrate, and
    /// the estimate starts equal to it.
    /// </summary>
    private MediaFoundationH264Encoder(IMFTransform transform, IMFMediaEventGenerator? events, IMFActivate? activate, IMFActivateCollection? activates, ICodecApi? codec, EncoderIdentity identity, int bitrate, int framesPerSecond, bool asyncMode, MfD3D11Input? gpu, bool lowLatency)
    {
        _transform = transform;
        _events = events;
        _activate = activate;
        _activates = activates;
        _codec = codec;
        Identity = identity;
        _bitrate = bitrate;
        _estimate = bitrate;
        _framesPerSecond = framesPerSecond;
        _async = asyncMode;
        _gpu = gpu;
        _lowLatency = lowLatency;
    }

    public EncoderIdentity Identity { get; }
    /// <summary>
    /// Can switch from gpu-surface to system-memory during a session when CreateInputSample drops
    /// the GPU path.
    /// </summary>
    public string InputPath => _gpu is null ? "system-memory" : "gpu-surface";

    /// <summary>The HRESULT the last keyframe ask returned, so the log says
    /// whether the encoder took it and what it said back.</summary>
    public int LastKeyframeHresult
    {
        // Shares storage with KeyframeControlStatus, so both report the same value.
        get => KeyframeControlStatus;
        private set => KeyframeControlStatus = value;
    }

    public static EncoderOpenResult OpenHardware(int width, int height, int framesPerSecond, int bitrate) =>
        OpenKind(hardware: true, width, height, framesPerSecond, bitrate);

    public static EncoderOpenResult OpenSoftware(int width, int height, int framesPerSecond, int bitrate) =>
        OpenKind(hardware: false, width, height, framesPerSecond, bitrate);

    /// <summary>
    /// Never throws: a non-Windows process and any exception during open both become a failed
    /// result carrying the HRESULT in hex.
    /// </summary>
    private static EncoderOpenResult OpenKind(bool hardware, int width, int height, int framesPerSecond, int bitrate)
    {
        if (!OperatingSystem.IsWindows())
            return EncoderOpenResult.Fail("Hardware H.264 encoding needs Windows Media Foundation. This process is not running on Windows, so there is no NVENC, Quick Sync, or AMF encoder to open.");
        try { return OpenOnWindows(hardware, width, height, framesPerSecond, bitrate); }
        catch (Exception ex)
        {
            StreamLog.Note($"encoder failed to open hardware={hardware} hr={ex.HResult:X8} {ex.Message}");
            var kind = hardware ? "Hardware" : "Software";
            return EncoderOpenResult.Fail($"{kind} H.264 encoder failed to open (hr={ex.HResult:X8}): {ex.Message}");
        }
    }

    private static EncoderOpenResult OpenOnWindows(bool hardware, int width, int height, int framesPerSecond, int bitrate)
    {
        // Dimensions are checked before any Media Foundation work starts.
        StreamFormats.RequireEven(width, height);
        MediaFactory.MFStartup(false);
        // Each chooser returns either an Error or an identity with an activation object or a ready
        // transform, never both.
        var chosen = hardware ? ChooseHardwareEncoder() : ChooseSoftwareEncoder();
        if (chosen.Error is not null) return EncoderOpenResult.Fail(chosen.Error);
        var activate = chosen.Activate!;
        IMFTransform? transform = null;
        MfD3D11Input? gpu = null;
        MediaFoundationH264Encoder? encoder = null;
        try
        {
            // A transform created by class ID arrives ready-made; otherwise the chosen activation
            // object builds it.
            transform = chosen.Transform ?? activate.ActivateObject<IMFTransform>();
            var async = false;
            var asyncErr = int.MinValue;
            if (hardware)
            {
                var attrs = transform.Attributes;
                // Hardware MFTs are asynchronous and refuse use until unlocked, so the hardware
                // path is always treated as asynchronous afterwards.
                attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                async = true;
                // The low-latency attribute is removed on the hardware path and the HRESULT is
                // kept only for the log.
                asyncErr = TryDeleteAttribute(attrs, LowLatencyMode);
                gpu = MfD3D11Input.TryAttach(transform, width, height, out var gpuNote);
                StreamLog.Note($"encoder-d3d vendor={EncoderFallback.Vendor(chosen.Identity?.Name)} {gpuNote}");
            }
            var asyncEvents = async
                ? transform.QueryInterface<IMFMediaEventGenerator>()
                : (IMFMediaEventGenerator?)null;
            var codec = TryCodec(transform);
            // GOP length in frames from the frame rate, reused as the output type's keyframe
            // spacing and as the CodecAPI GOP size.
            var gopFrames = (uint)StreamPicture.GopFrames(framesPerSecond);
            var gopBeforeType = int.MinValue;
            var lowLatency = !hardware;
            // Low latency is on only for the software path, and a refused attribute is logged
            // rather than ending the open.
            if (lowLatency) { try { transform.Attributes.Set(LowLatencyMode, 1u); } catch (Exception ex) { StreamLog.Note($"encoder low-latency attr hr={ex.HResult:X8}"); } }
            if (codec is not null)
            {
                TrySetBool(codec, LowLatencyMode, lowLatency);
                TrySet(codec, BPictures, 0);
                // The GOP set before any media type exists is recorded and reported later as
                // before-type.
                gopBeforeType = TrySet(codec, GopSize, gopFrames);
            }
            IMFMediaType output = MediaFactory.MFCreateMediaType();
            // The output type is set before the input type, the order Media Foundation encoder
            // transforms expect.
            FillOutputType(output, width, height, framesPerSecond, bitrate, lowLatency, gopFrames);
            try
            {
                transform.SetOutputType(0, output, 0);
            }
            catch (Exception mft)
            {
                // The keyframe spacing is advisory and a transform can refuse
                // the output type that carries it; never lose the whole encoder
                // to it. CodecAPI keeps its own ask either way.
                StreamLog.Note($"encoder-gop spacing rejected-fallback hr={mft.HResult:X8} {mft.Message}");
                // The retry type is built the same way but with no keyframe spacing.
                output = MediaFactory.MFCreateMediaType();
                FillOutputType(output, width, height, framesPerSecond, bitrate, lowLatency, null);
                transform.SetOutputType(0, output, 0);
            }
            var input = MediaFactory.MFCreateMediaType();
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            // NV12 input with a stride equal to the width, matching the tightly packed copy
            // CreateCpuSample makes.
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.FromFourCC(new FourCC("NV12")));
            input.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            input.Set(MediaTypeAttributeKeys.FrameRate, Pack(framesPerSecond, 1));
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)width);
            input.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
            // MFNominalRange_16_235
            input.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
            transform.SetInputType(0, input, 0);
            // CodecAPI is queried again when the first attempt failed, now that both media types
            // are set.
            var capture = codec ?? TryCodec(transform);
            encoder = new MediaFoundationH264Encoder(transform, asyncEvents, activate, chosen.Activates!, capture,
                chosen.Identity!, StreamPicture.CapBitrate(bitrate), framesPerSecond, async, gpu, lowLatency);
            // Ownership has passed to the encoder, so the catch below must not dispose these a
            // second time.
            gpu = null;
            transform = null;
            encoder._gopBeforeType = gopBeforeType;
            encoder._lowLatencyAttrHr = asyncErr;
            // Full rate, QP and GOP setup with the capped bitrate; this first call also fills the
            // stamp fields that SetBitrate checks later.
            encoder.ApplyCodec(encoder._bitrate, forceKeyframe: false);
            // A failed begin-streaming message is only logged, while a failed start-of-stream
            // message ends the open and reaches the cleanup below.
            try { encoder._transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero); }
            catch (Exception ex) { StreamLog.Note($"encoder begin-streaming hr={ex.HResult:X8} {ex.Message}"); }
            encoder._transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
            return new EncoderOpenResult(encoder, null);
        }
        catch
        {
            // Once the encoder exists, its Dispose releases the transform, GPU helper and
            // activation objects; before that each is released by hand.
            if (encoder is not null) { try { encoder.Dispose(); } catch { } }
            else
            {
                try { gpu?.Dispose(); } catch { }
                try { transform?.Dispose(); } catch { }
                if (activate is not null) { try { activate.ShutdownObject(); } catch { } try { activate.Dispose(); } catch { } }
            }
            // Rethrown so OpenKind turns it into a failed result with the HRESULT.
            throw;
        }
    }

    /// <summary>
    /// Chooser result: Error alone on failure, otherwise an identity plus either an activation
    /// object with its collection or a transform.
    /// </summary>
    private sealed class Choice
    {
        public IMFTransform? Transform;
        public IMFActivate? Activate;
        public IMFActivateCollection? Activates;
        public EncoderIdentity? Identity;
        public string? Error;
    }

    private static Choice ChooseHardwareEncoder()
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.FromFourCC(new FourCC("NV12")) };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.FromFourCC(new FourCC("H264")) };
        // Hardware-only enumeration, sorted, matching NV12 input to H.264 output.
        var flags = (uint)(MftEnumFlags.Hardware | MftEnumFlags.SortAndFilter);
        var activates = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, input, output);
        // Becomes true only when the collection leaves inside the Choice; otherwise the finally
        // disposes it.
        var handedOn = false;
        try
        {
            if (!activates.Any())
                return new Choice { Error = "No hardware H.264 encoder is registered with Media Foundation (hardware MFT, NV12 in, H.264 out)." };
            IMFActivate? pick = null;
            EncoderIdentity? pickedIdentity = null;
            var rejected = new List<string>();
            foreach (var activate in activates)
            {
                var name = ReadString(activate, TransformAttributeKeys.MftFriendlyNameAttribute);
                var device = ReadString(activate, TransformAttributeKeys.MftEnumHardwareUrlAttribute);
                var identity = new EncoderIdentity(
                    string.IsNullOrWhiteSpace(name) ? "H.264 hardware MFT" : name,
                    device.Length > 0,
                    "Media Foundation hardware MFT",
                    device);
                // Only the first entry HardwareEncoderPolicy accepts is kept; every later entry,
                // including acceptable ones, is disposed and named in the rejected list.
                if (pick is null && HardwareEncoderPolicy.Reject(identity) is null)
                {
                    pick = activate;
                    pickedIdentity = identity;
                }
                else
                {
                    rejected.Add(identity.Name);
                    activate.Dispose();
                }
            }
            if (pick is null)
                return new Choice
                {
                    Error = "Media Foundation listed H.264 transform(s) (" + string.Join(", ", rejected) +
                            ") and none has a hardware device URL.",
                };
            handedOn = true;
            return new Choice { Activate = pick, Identity = pickedIdentity, Activates = activates };
        }
        finally
        {
            if (!handedOn) activates.Dispose();
        }
    }

    private static Choice ChooseSoftwareEncoder()
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.FromFourCC(new FourCC("NV12")) };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.FromFourCC(new FourCC("H264")) };
        // Synchronous, local transforms only; any failure in this block is logged and handled by
        // the class-ID fallback below.
        var flags = (uint)(MftEnumFlags.Synchronous | MftEnumFlags.Local | MftEnumFlags.SortAndFilter);
        try
        {
            var activates = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, input, output);
            var handedOn = false;
            try
            {
                IMFActivate? pick = null;
                EncoderIdentity? pickedIdentity = null;
                foreach (var activate in activates)
                {
                    var name = ReadString(activate, TransformAttributeKeys.MftFriendlyNameAttribute);
                    var device = ReadString(activate, TransformAttributeKeys.MftEnumHardwareUrlAttribute);
                    // A software match has no hardware URL and a name containing H264 or H.264, in
                    // any case.
                    var microsoft = device.Length == 0 &&
                                    (name.Contains("H264", StringComparison.OrdinalIgnoreCase) ||
                                     name.Contains("H.264", StringComparison.OrdinalIgnoreCase));
                    if (pick is null && microsoft)
                    {
                        pick = activate;
                        pickedIdentity = new EncoderIdentity(
                            string.IsNullOrWhiteSpace(name) ? "H264 Encoder MFT" : name,
                            false,
                            "Media Foundation software MFT",
                            "");
                    }
                    else
                    {
                        activate.Dispose();
                    }
                }
                if (pick is not null)
                {
                    handedOn = true;
                    return new Choice { Activate = pick, Identity = pickedIdentity, Activates = activates };
                }
            }
            finally
            {
                if (!handedOn) activates.Dispose();
            }
        }
        catch (Exception ex)
        {
            StreamLog.Note($"software encoder enum failed hr={ex.HResult:X8} {ex.Message}");
        }

        // Reached when enumeration threw or matched nothing.
        return CreateSoftwareByClass();
    }

    // The Microsoft H264 Encoder MFT's own CLSID, for when the category
    // enumeration produced nothing a plain IMFTransform can drive.
    private static Choice CreateSoftwareByClass()
    {
        var clsid = new Guid("6ca50344-051a-4ded-9779-a43305165e35");
        var iid = typeof(IMFTransform).GUID;
        // Requests the IMFTransform interface directly from the class ID in the context flag
        // given.
        var hr = CoCreateInstance(ref clsid, IntPtr.Zero, 0x1u, ref iid, out var pointer);
        if (hr < 0 || pointer == IntPtr.Zero)
            return new Choice { Error = "The Microsoft software H.264 encoder (H264 Encoder MFT) is not available (hr=" + hr.ToString("X8") + ")." };
        try
        {
            var icw = new IMFTransform(pointer);
            // Cleared once wrapped, so the catch releases the raw pointer only if the wrapper was
            // never built.
            pointer = IntPtr.Zero;
            return new Choice { Transform = icw, Identity = new EncoderIdentity("H264 Encoder MFT", false, "Media Foundation software MFT", "") };
        }
        catch (Exception ex)
        {
            if (pointer != IntPtr.Zero) Marshal.Release(pointer);
            return new Choice { Error = "The Microsoft software H.264 encoder did not start: " + ex.Message };
        }
    }

    // sizeof(PROPVARIANT) on x64. The named union members overlap on purpose.
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct Variant
    {
        public const ushort VtUi4 = 19;
        public const ushort VtBool = 11;
        /// <summary>
        /// The type tag decides which overlapping member at offset 8 is meaningful; TrySet and
        /// TrySetBool write Data, and TryGet reads Data only when the tag is VtUi4.
        /// </summary>
        [FieldOffset(0)] public ushort Vt;
        [FieldOffset(2)] public ushort Reserved1;
        [FieldOffset(4)] public ushort Reserved2;
        [FieldOffset(6)] public ushort Reserved3;
        [FieldOffset(8)] public uint Data;
        [FieldOffset(8)] public long LongData;
        [FieldOffset(8)] public IntPtr Pointer;
        [FieldOffset(16)] public IntPtr RecordInfo;
        /// <summary>
        /// True when the tag carries either flag bit in 0x6000, or its low twelve bits are one of
        /// the listed element types; only then does ReleaseVariant call VariantClear.
        /// </summary>
        public readonly bool HoldsResource
        {
            get
            {
                if ((Vt & 0x6000) != 0) return true;
                var element = (ushort)(Vt & 0x0FFF);
                return element is 8 or 9 || element is 12 or 13 || element == 36;
            }
        }
    }

    /// <summary>
    /// All members preserve the signature, so CodecAPI failures come back as negative HRESULTs
    /// instead of exceptions.
    /// </summary>
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICodecApi
    {
        [PreserveSig] int IsSupported(ref Guid api);
        [PreserveSig] int IsModifiable(ref Guid api);
        [PreserveSig] int GetParameterRange(ref Guid api, IntPtr min, IntPtr max, IntPtr step);
        [PreserveSig] int GetParameterValues(ref Guid api, out IntPtr values, out uint count);
        [PreserveSig] int GetDefaultValue(ref Guid api, IntPtr value);
        [PreserveSig] int GetValue(ref Guid api, IntPtr value);
        [PreserveSig] int SetValue(ref Guid api, ref Variant value);
    }

    /// <summary>
    /// Safe from any thread; the request is taken by the next encode, and repeated requests before
    /// then count as one.
    /// </summary>
    public void RequestKeyframe() => Interlocked.Exchange(ref _force, 1);

    /// <summary>A nudge to the rig reaches SetBitrate on every frame it has
    /// observed, so the setup is skipped when nothing about it changed.</summary>
    public static bool SameSetup(int bits, string mode, int minQp, int maxQp, int nextBits, string nextMode, int nextMin, int nextMax) =>
        bits == nextBits && mode == nextMode && minQp == nextMin && maxQp == nextMax;

    public void SetBitrate(int bitsPerSecond)
    {
        // Capped before comparing, so two requests that cap to the same value count as unchanged.
        var bitrate = StreamPicture.CapBitrate(bitsPerSecond);
        lock (_gate)
        {
            _estimate = bitrate;
            // An unchanged value is a nudge, not news.
            if (bitrate == _bitrate && bitrate == _stampBits) return;
            _bitrate = bitrate;
            // A non-empty mode means ApplyCodec has already done a full pass on this codec;
            // without a codec, ApplyCodec just sets the keyframe status to -1.
            if (_codec is not null && _stampMode.Length > 0)
            {
                // Only the rate moves; the floor, the quality and the
                // GOP/BufferSize the open pass set stay put.
                TrySet(_codec, MeanBitrate, (uint)bitrate);
                TrySet(_codec, MaxBitrate, (uint)bitrate);
                _stampBits = bitrate;
                return;
            }
            ApplyCodec(bitrate, forceKeyframe: false);
        }
    }

    public bool TryEncode(ReadOnlySpan<byte> nv12, int width, int height, out EncodedAccessUnit? unit, out string? error)
    {
        unit = null; error = null;
        if (_disposed) { error = "The hardware encoder is closed."; return false; }
        var need = StreamFormats.Nv12Length(width, height);
        // Shorter input is refused, while longer input is accepted and only its first need bytes
        // are used.
        if (nv12.Length < need) { error = "NV12 frame is short."; return false; }
        try
        {
            lock (_gate)
            {
                if (!_async) return EncodeSync(nv12, need, out unit, out error);
                // The asynchronous transform accepts input only against a credit from
                // TransformNeedInput, so with none left this waits up to two seconds for one.
                if (_inputRequests == 0 && !WaitForInput(need, out error)) return false;
                _inputRequests--;
                var forceKeyframe = Interlocked.Exchange(ref _force, 0) == 1;
                // The keyframe ask goes to the codec before this frame's input, so it applies to
                // this frame.
                if (forceKeyframe) LastKeyframeHresult = _codec is null ? -1 : TrySet(_codec, ForceKeyFrame, 1);
                using var sample = Stamp(CreateInputSample(nv12, width, height, need));
                _transform.ProcessInput(0, sample, 0);
                _pendingKey.Enqueue(forceKeyframe);
                _fed++;
                _inputsSinceOutput++;
                // One frame interval in ticks: 30 fps gives 1000 / 30 = 33 ms, or 330,000 ticks; a
                // rate of 0 is treated as 1, giving 1000 ms.
                var tick = TimeSpan.FromMilliseconds(Math.Max(1, 1000 / Math.Max(1, _framesPerSecond))).Ticks;
                // Once the transform has asked for more input, the wait for
                // this picture's output is bounded by one frame interval;
                // until then it waits up to two seconds.
                var inInterval = _inputRequests > 0;
                var intervalStart = inInterval ? DateTime.UtcNow.Ticks : 0L;
                var deadline = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < deadline)
                {
                    if (!Poll(out var type, out error))
                    {
                        if (error is not null) return false;
                        // Inside the interval with no picture ready, waiting stops once a full
                        // frame interval has passed since the interval began.
                        if (inInterval && _ready.Count == 0 && DateTime.UtcNow.Ticks - intervalStart >= tick) break;
                        // Before any new input request, a picture already queued ends the wait
                        // without waiting for TransformNeedInput.
                        if (_ready.Count > 0 && !inInterval) break;
                        Thread.Sleep(2);
                        continue;
                    }
                    if (type == MediaEventTypes.TransformHaveOutput)
                    {
                        if (!TakeOutput(need, out error)) return false;
                        // Before the interval starts, outputs keep being collected until the
                        // transform asks for input again.
                        if (!inInterval) continue;
                        break;
                    }
                    if (type == MediaEventTypes.TransformNeedInput)
                    {
                        if (!inInterval) intervalStart = DateTime.UtcNow.Ticks;
                        inInterval = true;
                        _inputRequests++;
                        // Each request adds a credit for the next call; if a picture is already
                        // waiting, the wait ends here.
                        if (_ready.Count > 0) break;
                    }
                }
                // Neither a picture nor a new input request within two seconds is treated as a
                // stalled transform.
                if (_ready.Count == 0 && !inInterval) { error = Stall(nameof(MediaEventTypes.TransformHaveOutput)); return false; }
                if (_ready.Count == 0 && _inputsSinceOutput >= MaxUnmatchedInputs)
                {
                    // Not a dead transform, not a picture: the work is in
                    // flight and the client bounds a feed with no answer.
                    error = "encoder no output after " + _inputsSinceOutput + " inputs";
                    // Logged once per dry spell; StoreOutput clears the flag and logs when output
                    // resumes.
                    if (!_noOutputReported)
                    {
                        _noOutputReported = true;
                        StreamLog.Note(error);
                    }
                    return false;
                }
                // Input was taken but no picture is out yet: success with a null unit.
                if (_ready.Count == 0) { unit = null; error = null; return true; }
                // Only one picture is handed out per call; any extra stay queued for later calls.
                unit = _ready.Dequeue();
                return true;
            }
        }
        catch (Exception ex)
        {
            // An exception before any output has been seen on the hardware path is reported as a
            // missing TransformHaveOutput.
            if (_async && !_loggedFirstOutput) error = "The hardware encoder produced no TransformHaveOutput. " + ex.Message;
            else error = (_async ? "Hardware" : "Software") + " encode failed: " + ex.Message;
            return false;
        }
    }

    private int ApplyCodec(int bitrate, bool forceKeyframe)
    {
        if (_codec is null) { KeyframeControlStatus = -1; return -1; }
        // StreamPicture.Program turns the rate guard's state into QP bounds, a rate-control mode
        // and whether to set a buffer size; mode 0 is logged as cbr, anything else as quality.
        var (min, max, mode, buffer) = StreamPicture.Program(_rate);
        var modeWord = mode == 0 ? "cbr" : "quality";
        // Skipped when bitrate, mode and QP bounds match the last applied set, unless a keyframe
        // is being forced.
        if (!forceKeyframe && SameSetup(_stampBits, _stampMode, _stampMin, _stampMax, bitrate, modeWord, min, max)) return 0;
        var rc = TrySet(_codec, RateControl, (uint)mode);
        // If the codec refuses mode 3, it falls back to mode 0 with QP 8 to 51 and a buffer, and
        // is logged as cbr.
        if (rc < 0 && mode == 3)
        {
            rc = TrySet(_codec, RateControl, 0);
            (min, max, mode, buffer) = (8, 51, 0, true);
            modeWord = "cbr";
        }
        TrySet(_codec, MinQp, (uint)min);
        TrySet(_codec, MaxQp, (uint)max);
        // One-eighth of the bitrate with a floor of 65,536: 4,000,000 gives 500,000, while 400,000
        // gives 50,000 and so uses 65,536.
        if (buffer) TrySet(_codec, BufferSize, (uint)Math.Max(bitrate / 8, 65_536));
        TrySet(_codec, Quality, 90);
        TrySet(_codec, MeanBitrate, (uint)bitrate);
        TrySet(_codec, MaxBitrate, (uint)bitrate);
        TrySet(_codec, ContentType, 1);
        var bframes = TrySet(_codec, BPictures, 0);
        var latency = TrySetBool(_codec, LowLatencyMode, _lowLatency);
        var gop = (uint)StreamPicture.GopFrames(_framesPerSecond);
        var gopHr = TrySet(_codec, GopSize, gop);
        // The GOP size is read back to confirm what the encoder actually holds, not only what the
        // set call returned.
        var read = TryGet(_codec, GopSize);
        var word = "set=" + gopHr.ToString("X8");
        // Logged as applied only when the set and the read both succeeded and the read-back equals
        // the wanted size; otherwise the raw HRESULTs are logged.
        if (read.Ok && gopHr >= 0 && read.Hr >= 0 && read.Value == gop) word = "applied";
        else if (read.Ok) word += " read=" + read.Value + " read-hr=" + read.Hr.ToString("X8");
        var gopBefore = _gopBeforeType == int.MinValue ? "skipped" : _gopBeforeType.ToString("X8");
        var asyncErr = _lowLatencyAttrHr == int.MinValue ? "skipped" : _lowLatencyAttrHr.ToString("X8");
        StreamLog.Note($"encoder-gop wanted={gop} before-type={gopBefore} codecapi={word} spacing={SpacingWord(gop, read.Ok, read.Value)} {BFrameNote(bframes)} low-latency={(_lowLatency ? "on" : "off")} hr={latency:X8} attr-hr={asyncErr}");
        // The stamps are updated only after a full pass, so SameSetup and SetBitrate compare
        // against what was last sent.
        _stampBits = bitrate; _stampMode = modeWord; _stampMin = min; _stampMax = max;
        StreamLog.Note($"{StreamPicture.Describe(_framesPerSecond, bitrate, modeWord)} rc-hr={rc:X8} qp-pin={modeWord == "quality"}");
        if (!forceKeyframe) return 0;
        LastKeyframeHresult = TrySet(_codec, ForceKeyFrame, 1);
        return LastKeyframeHresult;
    }

    private void NoteFrame(int bytes, bool keyframe)
    {
        // The window closes after as many pictures as the frame rate, so about one second of
        // output.
        _windowBytes += bytes; _windowFrames++;
        if (_windowFrames < _framesPerSecond) return;
        // Bits per second from the window: at 30 fps, 30 pictures totaling 150,000 bytes give
        // 150,000 × 8 × 30 / 30 = 1,200,000.
        var measured = (long)_windowBytes * 8 * _framesPerSecond / _windowFrames;
        var before = _rate.Mode;
        _rate.Observe(measured, _estimate);
        // A mode change re-runs ApplyCodec, and the new mode word keeps SameSetup from skipping
        // it; cbr targets the latest estimate, the other mode the applied bitrate.
        if (_rate.Mode != before && _codec is not null)
        {
            ApplyCodec(_rate.Mode == "cbr" ? _estimate : _bitrate, forceKeyframe: false);
            StreamLog.Note($"encoder-rate {before}->{_rate.Mode} estimate={_estimate} measured={measured}");
        }
        _windowBytes = 0; _windowFrames = 0;
    }

    internal static string SpacingWord(uint wanted, bool readOk, uint read) =>
        readOk && read == wanted ? "applied" : "ignored read=" + (readOk ? read.ToString() : "unread");

    internal static string BFrameNote(int hr) => hr switch
    {
        unchecked((int)0x80070057) => "b-frames unsupported hr=" + hr.ToString("X8"),
        < 0 => "b-frames hr=" + hr.ToString("X8"),
        _ => "b-frames=0 hr=" + hr.ToString("X8")
    };

    private static ICodecApi? TryCodec(IMFTransform transform)
    {
        try
        {
            var interfaceGuid = typeof(ICodecApi).GUID;
            var pointer = Query(transform, interfaceGuid);
            // Any failure along the way, including a transform without CodecAPI, yields null
            // instead of an exception.
            return (ICodecApi?)Marshal.GetObjectForIUnknown(pointer);
        }
        catch
        {
            return null;
        }
    }

    private static int TrySet(ICodecApi codec, Guid key, uint value)
    {
        // ICodecAPI takes the value as a VT_UI4 variant.
        var variant = new Variant { Vt = Variant.VtUi4, Data = value };
        return codec.SetValue(ref key, ref variant);
    }

    private static int TrySetBool(ICodecApi codec, Guid key, bool value)
    {
        // A true value is written as all sixteen bits set, and false as zero.
        var variant = new Variant { Vt = Variant.VtBool, Data = value ? ushort.MaxValue : (uint)0 };
        return codec.SetValue(ref key, ref variant);
    }

    private static int TryDeleteAttribute(IMFAttributes attrs, Guid key)
    {
        // Returns 0 on success, or the thrown HRESULT without rethrowing.
        try { attrs.DeleteItem(key); return 0; } catch (Exception ex) { return ex.HResult; }
    }

    private static (bool Ok, int Hr, uint Value) TryGet(ICodecApi codec, Guid key)
    {
        // GetValue writes a whole PROPVARIANT; anything it allocated is
        // released through VariantClear.
        unsafe
        {
            Variant variant = default;
            try
            {
                var hr = codec.GetValue(ref key, (IntPtr)(&variant));
                // A value is reported only when it came back as VtUi4; any other type reads as 0
                // while the HRESULT is still returned.
                var value = variant.Vt == Variant.VtUi4 ? (uint)variant.Data : 0u;
                ReleaseVariant(&variant);
                return (true, hr, value);
            }
            catch (Exception)
            {
                try { ReleaseVariant(&variant); } catch { }
                // Ok is false when the call threw, and a generic failure HRESULT is returned in
                // that case.
                return (false, unchecked((int)0x80004005), 0);
            }
        }
    }

    private static unsafe void ReleaseVariant(Variant* variant)
    {
        // VariantClear runs only on Windows and only for variants that HoldsResource says own
        // something; plain numbers are left as they are.
        if (!OperatingSystem.IsWindows() || variant is null || !variant->HoldsResource) return;
        VariantClear((IntPtr)variant);
    }

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr instance);

    [DllImport("oleaut32.dll")]
    private static extern int VariantClear(IntPtr variant);

    private bool WaitForInput(int need, out string? error)
    {
        error = null;
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (DateTime.UtcNow < deadline)
        {
            // Output events that arrive while waiting are drained into the ready queue, so no
            // picture is lost before the input request.
            if (!Poll(out var type, out error))
            {
                if (error is not null) return false;
                Thread.Sleep(5);
                continue;
            }
            // The credit earned here is spent by the caller right away.
            if (type == MediaEventTypes.TransformNeedInput) { _inputRequests++; return true; }
            if (type == MediaEventTypes.TransformHaveOutput && !TakeOutput(need, out error)) return false;
        }
        error = Stall(nameof(MediaEventTypes.TransformNeedInput));
        return false;
    }

    private string Stall(string which)
    {
        // The message states whether a Direct3D device was attached, to tell the two input paths
        // apart in the log.
        var detail = _gpu is null
            ? "This CPU-copy path does not attach a Direct3D device. If the transform only accepts a GPU surface, it is not used."
            : "A Direct3D device manager is attached and input is a GPU surface.";
        return $"The hardware encoder produced no {which} within 2 seconds. {detail}";
    }

    private bool EncodeSync(ReadOnlySpan<byte> nv12, int need, out EncodedAccessUnit? unit, out string? error)
    {
        unit = null; error = null;
        var forceKeyframe = Interlocked.Exchange(ref _force, 0) == 1;
        // As on the asynchronous path, the keyframe ask goes to the codec before the frame's
        // input.
        if (forceKeyframe) LastKeyframeHresult = _codec is null ? -1 : TrySet(_codec, ForceKeyFrame, 1);
        using var sample = Stamp(CreateCpuSample(nv12, need));
        try { _transform.ProcessInput(0, sample, 0); }
        catch (Exception ex) when (IsNotAccepting(ex))
        {
            // A synchronous MFT refuses input while earlier output is unread:
            // drain it, then feed the same sample once more.
            if (!PullSync(need, out error)) return false;
            // The same sample is fed again once; a second refusal of any kind ends the call with
            // an error.
            try { _transform.ProcessInput(0, sample, 0); }
            catch (Exception again) { error = "Software encode input failed: " + again.Message; return false; }
        }

        _pendingKey.Enqueue(forceKeyframe);
        _fed++;
        _inputsSinceOutput++;
        // Output is pulled right after each input, so a picture may come out in this same call.
        if (!PullSync(need, out error)) return false;
        if (_ready.Count == 0) { unit = null; return true; }
        unit = _ready.Dequeue();
        return true;
    }

    private bool PullSync(int need, out string? error)
    {
        error = null;
        // Pull until a picture is ready or the transform asks for more input,
        // at most four times.
        for (var guard = 0; guard < 4 && _ready.Count == 0; guard++)
        {
            var pulled = PullOne(need, "Software", out error);
            if (pulled == OutputPull.Failed) return false;
            if (pulled == OutputPull.NeedMore) return true;
        }
        return true;
    }

    private static bool IsNotAccepting(Exception ex) =>
        ex.HResult == MfNotAccepting || ex.ToString().Contains("MF_E_NOTACCEPTING", StringComparison.Ordinal);

    private IMFSample CreateInputSample(ReadOnlySpan<byte> nv12, int width, int height, int need)
    {
        if (_gpu is not null)
        {
            // A GPU failure is logged, the GPU path is dropped for the rest of the session, and
            // this frame falls back to a CPU copy.
            try { return _gpu.CreateSample(nv12, width, height); }
            catch (Exception ex)
            {
                StreamLog.Note($"encoder-gpu sample failed hr={ex.HResult:X8} {ex.Message}");
                try { _gpu.Dispose(); } catch { }
                _gpu = null;
            }
        }
        return CreateCpuSample(nv12, need);
    }

    private IMFSample Stamp(IMFSample sample)
    {
        // Time and duration come from the running sample index, so timestamps advance by one frame
        // per sample created.
        var duration = EncoderSampleClock.Duration(_framesPerSecond);
        var time = EncoderSampleClock.TimeAt(_sampleIndex, _framesPerSecond);
        _sampleIndex++;
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        if (!_loggedSample)
        {
            _loggedSample = true;
            StreamLog.Note($"encoder-sample time={time} duration={duration} fps={_framesPerSecond}");
        }
        return sample;
    }

    private unsafe IMFSample CreateCpuSample(ReadOnlySpan<byte> nv12, int need)
    {
        var sample = MediaFactory.MFCreateSample();
        var buffer = MediaFactory.MFCreateMemoryBuffer(need);
        // The span is copied into the locked buffer, and Unlock runs even if the copy throws.
        buffer.Lock(out var data, out _, out _);
        try { nv12.Slice(0, need).CopyTo(new Span<byte>((void*)data, need)); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = need;
        // The sample keeps its own reference to the buffer, so the local one is released here.
        sample.AddBuffer(buffer);
        buffer.Dispose();
        return sample;
    }

    // Non-blocking: false with no error when no event is queued yet.
    private bool Poll(out MediaEventTypes type, out string? error)
    {
        error = null; type = 0;
        try
        {
            // Fetches a queued event without waiting; an empty queue surfaces as an exception that
            // NoEventYet recognizes.
            using var ev = _events!.GetEvent(1);
            type = ev.EventType;
            var status = ev.Status;
            // A failed status on any other event becomes an error, while output and input events
            // pass through even when their status failed.
            if (status.Failure && type != MediaEventTypes.TransformHaveOutput && type != MediaEventTypes.TransformNeedInput)
            {
                error = "Media Foundation event " + type + " failed: " + status;
                return false;
            }
            return true;
        }
        catch (Exception ex) when (NoEventYet(ex)) { return false; }
    }

    private OutputPull PullOne(int need, string who, out string? error)
    {
        error = null;
        // Up to three attempts, each restarted by a stream change; a fourth change in a row is
        // reported as a failure.
        for (var restart = 0; restart < 3; restart++)
        {
            var info = _transform.GetOutputStreamInfo(0);
            // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
            var provides = (info.Flags & 0x100) != 0;

            var output = new OutputDataBuffer { StreamID = 0 };
            IMFSample? allocated = null;
            if (!provides)
            {
                // When the transform does not allocate its own samples, the buffer is the largest
                // of its stated size, the NV12 frame size and 64 KiB.
                var size = Math.Max(info.Size, Math.Max(need, 65_536));
                allocated = MediaFactory.MFCreateSample();
                var alignment = info.Alignment;
                using (var buffer = alignment > 1
                    ? MediaFactory.MFCreateAlignedMemoryBuffer(size, alignment)
                    : MediaFactory.MFCreateMemoryBuffer(size))
                    { allocated.AddBuffer(buffer); }
                output.Sample = allocated;
            }

            var result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
            if (result.Code == MfStreamChange)
            {
                // The buffer sized for the old type is dropped before the new type is accepted and
                // the pull retried.
                allocated?.Dispose();
                if (!AcceptStreamChange()) { error = who + " output changed and the new type was rejected."; return OutputPull.Failed; }
                continue;
            }
            if (result.Code == MfNeedMoreInput) { allocated?.Dispose(); return OutputPull.NeedMore; }
            if (result.Failure) { allocated?.Dispose(); error = who + " encode output failed: " + result; return OutputPull.Failed; }

            // Whichever sample carries the data is disposed after its bytes are copied out.
            var taken = output.Sample ?? allocated;
            try
            {
                if (taken is null) { error = who + " encoder returned no sample."; return OutputPull.Failed; }
                return StoreOutput(taken, out error) ? OutputPull.Sample : OutputPull.Failed;
            }
            finally { taken?.Dispose(); }
        }
        error = who + " encode output kept asking for a new type.";
        return OutputPull.Failed;
    }

    private enum OutputPull
    {
        Sample,
        NeedMore,
        Failed,
    }

    private bool AcceptStreamChange()
    {
        try
        {
            // Takes the first output type the transform offers as the new type.
            var available = _transform.GetOutputAvailableType(0, 0);
            _transform.SetOutputType(0, available, 0);
            StreamLog.Note("encoder stream-change output type reset");
            return true;
        }
        catch (Exception ex)
        {
            StreamLog.Note($"encoder stream-change hr={ex.HResult:X8} {ex.Message}");
            return false;
        }
    }

    /// <summary>One output picture, through the same pull the sync path
    /// uses.</summary>
    private bool TakeOutput(int need, out string? error)
    {
        // A request for more input counts as failure here, since TakeOutput runs only after a
        // TransformHaveOutput event.
        if (PullOne(need, _async ? "Hardware" : "Software", out error) != OutputPull.Sample)
        {
            if (error is null) error = "The encoder returned no sample.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The output type, with keyframe spacing when the caller has one. The
    /// spacing has to be on the type before SetOutputType. CodecAPI still
    /// sets the GOP size afterwards and logs what the encoder reads back.
    /// </summary>
    private static void FillOutputType(IMFMediaType output, int width, int height, int framesPerSecond, int bitrate, bool lowLatency, uint? spacing)
    {
        output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.FromFourCC(new FourCC("H264")));
        output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
        output.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
        output.Set(MediaTypeAttributeKeys.FrameRate, Pack(framesPerSecond, 1));
        output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u);
        // MFNominalRange_16_235
        output.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
        if (lowLatency) output.Set(LowLatencyMode, 1u);
        // The spacing goes on the type only when a value is passed; the retry after a refused type
        // passes null.
        if (spacing is { } gop) output.Set(MaxKeyframeSpacing, gop);
    }

    private bool StoreOutput(IMFSample taken, out string? error)
    {
        error = null;
        var data = CopySample(taken);
        // One pending flag is retired per stored picture, and an empty queue is tolerated.
        if (_pendingKey.Count > 0) _pendingKey.Dequeue();
        var keyframe = IsKeyframe(data);
        _ready.Enqueue(new EncodedAccessUnit(data, keyframe));
        if (_noOutputReported) StreamLog.Note("encoder output resumed after " + _inputsSinceOutput + " inputs");
        _noOutputReported = false;
        // Any picture resets the no-output counter and the once-only report flag.
        _inputsSinceOutput = 0;
        if (!_loggedFirstOutput)
        {
            _loggedFirstOutput = true;
            StreamLog.Note($"encoder-first-output latency-frames={_fed} input={InputPath}");
        }
        // The picture's byte count goes into the rate window, which may change the rate mode.
        NoteFrame(data.Length, keyframe);
        return true;
    }

    private static bool NoEventYet(Exception ex)
    {
        var text = ex.ToString();
        // Decided by the exception text, covering the named code, its hex form and a plain
        // message.
        return text.Contains("MF_E_NO_EVENTS_AVAILABLE", StringComparison.Ordinal) ||
               text.Contains("0xC00D3E80", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("No events", StringComparison.OrdinalIgnoreCase);
    }

    private static unsafe byte[] CopySample(IMFSample sample)
    {
        // Output that spans several buffers is joined into one before copying.
        using var sampleBuffer = sample.ConvertToContiguousBuffer();
        sampleBuffer.Lock(out var src, out _, out var current);
        try
        {
            // Falls back to the sample's total length when the buffer reports zero current length.
            var length = current > 0 ? current : sample.TotalLength;
            var data = new byte[length];
            new ReadOnlySpan<byte>((void*)src, length).CopyTo(data);
            return data;
        }
        finally { sampleBuffer.Unlock(); }
    }

    private static bool IsKeyframe(byte[] annexB)
    {
        // Annex B: looks for an IDR slice (NAL type 5) after a start code.
        for (var i = 0; i + 4 < annexB.Length; i++)
        {
            // Matches either a three-byte or a four-byte start code; for 00 00 00 01 65, the NAL
            // byte is at offset 4, and 0x65 & 0x1F = 5 counts as IDR.
            if (annexB[i] == 0 && annexB[i + 1] == 0 && (annexB[i + 2] == 1 || (annexB[i + 2] == 0 && annexB[i + 3] == 1)))
            {
                var nal = annexB[i + (annexB[i + 2] == 1 ? 3 : 4)] & 0x1F;
                if (nal == 5) return true;
            }
        }
        return false;
    }

    private static string ReadString(IMFAttributes attrs, Guid key)
    {
        // A missing or unreadable attribute comes back as an empty string, which the choosers read
        // as no hardware URL or no name.
        try { return attrs.GetString(key) ?? ""; } catch { return ""; }
    }

    private static IntPtr Query(IMFTransform transform, Guid iid)
    {
        var hr = Marshal.QueryInterface(transform.NativePointer, in iid, out var pointer);
        // A failed query throws, and TryCodec turns that into null.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        return pointer;
    }

    /// <summary>
    /// High value in the upper 32 bits, low value in the lower ones: Pack(1920, 1080) gives 1920 ×
    /// 2^32 + 1080.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    public void Dispose()
    {
        // A second call returns at once; TryEncode checks the same flag and refuses to encode
        // after disposal.
        if (_disposed) return;
        _disposed = true;
        // The transform is flushed first, then the GPU helper, events, transform, activation
        // object, CodecAPI reference and enumeration collection are released in that order.
        try { _transform.ProcessMessage(TMessageType.CommandFlush, UIntPtr.Zero); } catch { }
        try { _gpu?.Dispose(); } catch { }
        _gpu = null;
        _events?.Dispose();
        _transform.Dispose();
        // ShutdownObject runs before the activation object is disposed, and its failure is
        // ignored.
        try { _activate?.ShutdownObject(); } catch { }
        _activate?.Dispose();
        if (_codec is not null) Marshal.ReleaseComObject(_codec);
        _activates?.Dispose();
    }
    private bool _disposed;
}
