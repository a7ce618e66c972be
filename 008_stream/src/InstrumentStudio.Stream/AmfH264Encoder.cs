/*
 * Encodes NV12 frames to H.264 through the AMF runtime, calling its native objects by reading
 * entries from their function tables. OpenTier builds a context on a DXGI device for the chosen
 * adapter, creates the encoder component, applies the properties for a tier and initializes it.
 * TryOpen and Probe then feed flat test frames to check that pictures come out. Each TryEncode,
 * under _gate, hands the frame to Submit, which either wraps a GPU upload in a cached surface or
 * copies it into one host surface, stamps time and keyframe flags, and submits it. It then polls
 * output through Take, which copies the bitstream into an EncodedAccessUnit. Dispose releases the
 * component, context and surfaces, and the device last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using InstrumentStudio.Core.PanelStream;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Veltevik.Stream;

public sealed class AmfH264Encoder : IPanelEncoder
{
    private const ulong SdkVersion = (1UL << 48) | (5UL << 32) | (3UL << 16);
    /// <summary>
    /// Result codes the native calls return. Submit counts NeedMoreInput as an accepted frame, and
    /// Take treats NeedMoreInput, Repeat and Eof as normal outcomes that carry no output.
    /// </summary>
    private const int Ok = 0;
    private const int AlreadyInitialized = 12;
    private const int Eof = 23;
    private const int Repeat = 24;
    private const int InputFull = 25;
    private const int MustBeShared = 32;
    private const int NeedMoreInput = 44;
    private const int MemoryHost = 1;
    private const int MemoryDx11 = 3;
    private const int FormatNv12 = 1;
    private const int Dx11 = 110;
    /// <summary>
    /// Slot numbers index a native object's function table (see Fn). Equal numbers such as
    /// SlotGetDataType and SlotInit don't clash because they are used on different kinds of object:
    /// output data versus the component.
    /// </summary>
    private const int SlotRelease = 1;
    private const int SlotSetProperty = 3;
    private const int SlotGetProperty = 4;
    private const int SlotInitDx11 = 18;
    private const int SlotAllocSurface = 44;
    private const int SlotCreateDx11Surface = 49;
    private const int SlotConvert = 15;
    private const int SlotGetMemoryType = 13;
    private const int SlotGetDataType = 17;
    private const int SlotSetPts = 19;
    private const int SlotInit = 17;
    private const int SlotTerminate = 19;
    private const int SlotContextTerminate = 13;
    private const int SlotDrain = 20;
    private const int SlotFlush = 21;
    private const int SlotSubmit = 22;
    private const int SlotQuery = 23;
    private const int SlotGetSize = 24;
    private const int SlotGetNative = 25;
    private const int SlotPlaneNative = 4;
    private const int SlotPlaneHeight = 9;
    private const int SlotPlanePitch = 10;
    private const int SlotGetPlanes = 24;
    private const int SlotGetPlaneAt = 25;
    private const string ComponentId = "AMFVideoEncoderVCE_AVC";
    /// <summary>
    /// Static, so every encoder instance shares the delegates built for each object and slot.
    /// </summary>
    private static readonly DelegateCache Fns = new();

    private readonly EncoderGpu _gpu;
    /// <summary>
    /// GPU uploads already handed to the encoder. Submit keeps up to eight so each texture outlives
    /// its submission, and disposes the oldest past that.
    /// </summary>
    private readonly Queue<GpuNv12> _held = new();
    /// <summary>
    /// Native surfaces that wrap DXGI textures, keyed by EncoderDxgi.LastSlot. Each surface is
    /// created once per slot and reused afterwards.
    /// </summary>
    private readonly ReuseSlots<HeldSurface> _surfaces = new(8);
    private readonly int _fps;
    private readonly int _tier;
    /// <summary>
    /// Serializes SetBitrate and TryEncode, so property changes never interleave with submit and
    /// query calls on the component.
    /// </summary>
    private readonly object _gate = new();
    private int _bitrate;
    /// <summary>
    /// Count of successfully submitted frames. It drives sample timestamps, first-frame logging,
    /// forced IDR when zero, and the latency figure in Probe.
    /// </summary>
    private int _fed;
    private int _traces;
    /// <summary>
    /// Starts at 1 so the first frame is forced to an IDR. RequestKeyframe sets it and TryEncode
    /// atomically clears it.
    /// </summary>
    private int _force = 1;
    /// <summary>
    /// Once set, Submit stops trying the DXGI path for the rest of this instance's life and copies
    /// every frame into the host surface.
    /// </summary>
    private bool _hostOnly;
    private bool _disposed;
    private HeldSurface? _hostSurface;
    /// <summary>
    /// Output taken early while retrying a full input queue. The next TryEncode returns it instead
    /// of polling.
    /// </summary>
    private EncodedAccessUnit? _pending;
    private nint _context;
    private nint _component;
    private EncoderDxgi? _dxgi;

    private AmfH264Encoder(EncoderGpu gpu, int bitrate, int fps, int tier, nint context, nint component, EncoderDxgi? dxgi)
    {
        _gpu = gpu;
        _bitrate = bitrate;
        _fps = fps;
        _tier = tier;
        _context = context;
        _component = component;
        _dxgi = dxgi;
        Identity = new("AMD AMF H.264", true, "AMD AMF", "amfrt64.dll");
        KeyframeControlStatus = Ok;
    }

    public EncoderIdentity Identity { get; }
    public int KeyframeControlStatus { get; private set; }

    public static EncoderOpenResult TryOpen(EncoderGpu gpu, int width, int height, int framesPerSecond, int bitrate)
    {
        AmfH264Encoder? encoder = null;
        try
        {
            // The runtime is loaded before anything else, because every later call goes through
            // objects it creates.
            if (!AmfRuntime.Load(out var runtimeError))
            {
                return EncoderOpenResult.Fail(runtimeError ?? "AMF runtime is not available");
            }

            // Only the full tier is opened here; Probe is the method that walks the lower tiers.
            encoder = OpenTier(gpu, width, height, framesPerSecond, bitrate, 2);
            if (encoder is null)
            {
                return EncoderOpenResult.Fail("AMF did not open");
            }

            // Feeds up to eight flat test frames and rejects an encoder that initializes but never
            // emits bitstream.
            if (!encoder.Confirm(8, width, height))
            {
                encoder.Dispose();
                return EncoderOpenResult.Fail("AMF produced no picture");
            }

            // Flushes the test frames, then resets the counter and keyframe flag so the caller's
            // first real frame gets timestamp zero and is an IDR.
            encoder.Flush();
            encoder._fed = 0;
            encoder._force = 1;
            StreamLog.Note($"encoder-amf ready adapter={gpu.Name} tier={TierName(2)}");
            var result = encoder;
            // Ownership passes to the result. Nulling the local keeps the catch block from
            // disposing the encoder being returned.
            encoder = null;
            return new(result, null);
        }
        catch (Exception exception)
        {
            encoder?.Dispose();
            StreamLog.Note($"encoder-amf open hr={exception.HResult:X8} {exception.Message}");
            return EncoderOpenResult.Fail("AMF open failed");
        }
    }

    public static bool Probe(EncoderGpu gpu, int width, int height, int frames, int framesPerSecond, int bitrate, Action<string> line)
    {
        if (!AmfRuntime.Load(out var runtimeError))
        {
            line($"encoder-amf init failed {runtimeError ?? "runtime missing"}");
            return false;
        }

        var picture = false;
        // Tries the tiers in order 0, 1, 2. It stops at the first tier that fails to open, yields
        // no picture or throws, so a later tier is only reported when every earlier one worked.
        for (var tier = 0; tier <= 2; tier += 1)
        {
            line($"encoder-setup tier={TierName(tier)} name=AMD AMF H.264 attempt=amf");
            AmfH264Encoder? encoder = null;
            try
            {
                encoder = OpenTier(gpu, width, height, framesPerSecond, bitrate, tier);
                if (encoder is null)
                {
                    line($"encoder-setup tier={TierName(tier)} picture=no");
                    break;
                }

                var picturesOut = 0;
                var bytesOut = 0;
                var keyframesOut = 0;
                var latency = -1;
                var nv12 = new byte[StreamFormats.Nv12Length(width, height)];
                // Only the luma plane is filled with a constant. The chroma half keeps the array's
                // zero bytes.
                nv12.AsSpan(0, width * height).Fill(126);
                for (var index = 0; index < frames; index += 1)
                {
                    if (!encoder.TryEncode(nv12, width, height, out var unit, out var error))
                    {
                        line($"encode-probe amf frame {index} failed {error}");
                        break;
                    }

                    if (unit is null)
                    {
                        continue;
                    }

                    picturesOut += 1;
                    bytesOut += unit.AnnexB.Length;
                    if (unit.Keyframe)
                    {
                        keyframesOut += 1;
                    }

                    // Records the value of _fed when the first picture appears. For example, if no
                    // output arrives until after the third submission, latency is 3.
                    latency = latency < 0 ? encoder._fed : latency;
                }

                if (picturesOut == 0)
                {
                    // The encoder may hold frames internally, so draining pulls out whatever it
                    // buffered before the picture check.
                    encoder.Drain(nv12.Length, ref picturesOut, ref bytesOut, ref keyframesOut, ref latency);
                }

                var hasPicture = EncoderProbePlan.IsPicture(bytesOut);
                line($"encoder-setup tier={TierName(tier)} picture={(hasPicture ? "yes" : "no")} latency-frames={(latency < 0 ? "none" : latency.ToString())} bytes={bytesOut}");
                line($"encode-probe result name=AMD AMF H.264 hardware=yes samples={(encoder._hostOnly ? "host" : "dxgi")} setup={TierName(tier)} probe=yes {EncoderProbePlan.Counters(picturesOut, bytesOut, keyframesOut, latency, 0, 0, 0)}");
                if (hasPicture) picture = true;
                else break;
            }
            catch (Exception exception)
            {
                line($"encoder-setup tier={TierName(tier)} picture=no hr={exception.HResult:X8} {exception.Message}");
                break;
            }
            finally
            {
                // Each tier's encoder is disposed whatever the outcome, so no native objects carry
                // over between tiers.
                encoder?.Dispose();
            }
        }

        return picture;
    }

    /// <summary>
    /// Only raises the flag. The next TryEncode consumes it with an atomic exchange, so several
    /// requests between frames yield one IDR.
    /// </summary>
    public void RequestKeyframe() => Interlocked.Exchange(ref _force, 1);

    public void SetBitrate(int bitsPerSecond)
    {
        var bits = StreamPicture.CapBitrate(bitsPerSecond);
        lock (_gate)
        {
            if (_component == IntPtr.Zero)
            {
                return;
            }
            // Ignores changes smaller than max(50,000, 10% of the current rate). At 4,000,000 the
            // threshold is 400,000: 4,300,000 is skipped and 4,500,000 is applied. When _bitrate
            // is zero or negative, any value is applied.
            if (_bitrate > 0 && Math.Abs(bits - _bitrate) < Math.Max(50_000, _bitrate / 10))
            {
                return;
            }

            _bitrate = bits;
            // Target and peak are set to the same value. A failed set is only logged, and _bitrate
            // keeps the new value either way.
            Note("TargetBitrate", SetInt(_component, "TargetBitrate", bits));
            Note("PeakBitrate", SetInt(_component, "PeakBitrate", bits));
        }
    }

    public bool TryEncode(ReadOnlySpan<byte> nv12, int width, int height, out EncodedAccessUnit? unit, out string? error)
    {
        unit = null;
        error = null;
        if (_disposed)
        {
            error = "Studio could not encode the picture.";
            return false;
        }

        // The buffer must hold at least a full NV12 frame. Longer buffers are accepted, and the
        // copy reads only the needed prefix.
        var need = StreamFormats.Nv12Length(width, height);
        if (nv12.Length < need)
        {
            error = "Studio could not encode the picture.";
            StreamLog.Note("encoder-amf frame short");
            return false;
        }

        try
        {
            lock (_gate)
            {
                // A pending keyframe request or the very first frame makes this submission an IDR.
                // The exchange clears the request even if Submit then fails.
                var idr = Interlocked.Exchange(ref _force, 0) == 1 || _fed == 0;
                if (!Submit(nv12, width, height, idr, out var hr))
                {
                    error = "Studio could not encode the picture.";
                    StreamLog.Note($"encoder-amf submit failed hr={hr}");
                    return false;
                }

                _fed += 1;
                // A unit taken during Submit's InputFull retry is delivered here. The component is
                // not queried again on this call.
                if (_pending is not null)
                {
                    unit = _pending;
                    _pending = null;
                    return true;
                }
                // Polls the encoder output. Any outcome Take reports as successful returns at
                // once, so a call can succeed with a null unit, meaning no picture is ready yet.
                for (var attempt = 0; attempt < 8; attempt += 1)
                {
                    if (Take(out unit, out var query))
                    {
                        return true;
                    }
                    if (query == NeedMoreInput || query == Repeat || query == Eof)
                    {
                        return true;
                    }
                    if (query != Ok)
                    {
                        error = "Studio could not encode the picture.";
                        return false;
                    }

                    Thread.Sleep(2);
                }

                return true;
            }
        }
        catch (Exception exception)
        {
            StreamLog.Note($"encoder-amf encode hr={exception.HResult:X8} {exception.Message}");
            error = "Studio could not encode the picture.";
            unit = null;
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Marked first so a second Dispose, or a TryEncode after this, does nothing with native
        // objects.
        _disposed = true;
        try
        {
            if (_component != IntPtr.Zero)
            {
                // The component is terminated before its release, and before the context it was
                // created from is torn down. Exceptions from native teardown are swallowed so the
                // remaining cleanup still runs.
                Fn<TermFn>(_component, SlotTerminate)(_component);
            }
        }
        catch
        {
        }

        Release(ref _component);
        try
        {
            if (_context != IntPtr.Zero)
            {
                Fn<TermFn>(_context, SlotContextTerminate)(_context);
            }
        }
        catch
        {
        }

        Release(ref _context);
        // Held GPU uploads are disposed only after the component and context are gone, so the
        // encoder can no longer be reading them.
        while (_held.Count > 0)
        {
            _held.Dequeue().Dispose();
        }

        // Cached DXGI-backed surfaces are released, and the surface counter is decremented for
        // each one that existed.
        _surfaces.Clear(item =>
        {
            var pointer = item.Value;
            if (pointer != IntPtr.Zero)
            {
                EncoderCounts.ReleaseSurface();
            }
            Release(ref pointer);
        });

        if (_hostSurface is not null)
        {
            var pointer = _hostSurface.Value;
            if (pointer != IntPtr.Zero)
            {
                EncoderCounts.ReleaseSurface();
            }
            Release(ref pointer);
            _hostSurface = null;
        }

        // The device goes last, after every AMF object built on it has been released.
        _dxgi?.Dispose();
        _dxgi = null;
    }

    private void Flush()
    {
        var hr = Fn<TermFn>(_component, SlotFlush)(_component);
        StreamLog.Note($"encoder-amf flush hr={hr}");
    }

    /// <summary>
    /// Asks the component to drain, then takes up to 16 outputs, adding their counts into the
    /// caller's totals. The need argument is not read.
    /// </summary>
    private void Drain(int need, ref int pictures, ref int bytes, ref int keys, ref int latency)
    {
        var hr = Fn<TermFn>(_component, SlotDrain)(_component);
        StreamLog.Note($"encoder-amf drain hr={hr}");
        for (var index = 0; index < 16; index += 1)
        {
            if (!Take(out var unit, out var query))
            {
                break;
            }

            if (unit is null)
            {
                // A null unit with Eof or NeedMoreInput means nothing more is coming. Repeat
                // returns at once, and a plain Ok with no data moves on to the next attempt
                // without waiting.
                if (query is Eof or NeedMoreInput)
                {
                    break;
                }
                if (query == Repeat)
                {
                    return;
                }

                continue;
            }

            pictures += 1;
            bytes += unit.AnnexB.Length;
            if (unit.Keyframe)
            {
                keys += 1;
            }

            // Like Probe, latency is fixed at the submission count when the first drained picture
            // appears.
            latency = latency < 0 ? _fed : latency;
        }
    }

    private bool Submit(ReadOnlySpan<byte> nv12, int width, int height, bool idr, out int hr)
    {
        nint surface = IntPtr.Zero;
        GpuNv12? held = null;
        var swapped = false;
        try
        {
            // DXGI path: upload the frame to a GPU texture and wrap it in a native surface cached
            // per upload slot. Any failure here sets _hostOnly for good, leaves surface zero, and
            // the host path below handles this same frame.
            if (!_hostOnly && _dxgi is not null)
            {
                held = _dxgi.UploadNv12(nv12, width, height, out var detail);
                if (held is not null)
                {
                    var slot = _surfaces.Get(_dxgi.LastSlot, () => new());
                    if (slot.Value == IntPtr.Zero)
                    {
                        hr = CreateDx11(held.Pointer, out surface);
                        if (_fed == 0)
                        {
                            StreamLog.Note($"encoder-amf surface dxgi shared={(held.Shared ? "yes" : "no")} hr={hr}");
                        }

                        if (hr == Ok && surface != IntPtr.Zero)
                        {
                            slot.Value = surface;
                            EncoderCounts.Surface();
                            // swapped marks the surface as owned by the cache, so the finally
                            // block must not release it.
                            swapped = true;
                        }
                        else
                        {
                            Release(ref surface);
                            held.Dispose();
                            held = null;
                            _hostOnly = true;
                        }
                    }
                    else
                    {
                        surface = slot.Value;
                        hr = Ok;
                        swapped = true;
                        EncoderCounts.Reuse();
                    }
                }
                else
                {
                    StreamLog.Note($"encoder-amf surface dxgi failed {detail}");
                    _hostOnly = true;
                }
            }

            if (surface == IntPtr.Zero)
            {
                // Host path: a single host-memory NV12 surface is allocated on first use and
                // reused for every later frame, with the pixels copied in each time.
                _hostSurface ??= new();
                if (_hostSurface.Value == IntPtr.Zero)
                {
                    hr = AllocHost(width, height, out surface);
                    if (_fed == 0)
                    {
                        StreamLog.Note($"encoder-amf surface host hr={hr}");
                    }
                    if (hr != Ok || surface == IntPtr.Zero)
                    {
                        // On failure, swapped is still false, so the finally block releases any
                        // surface the allocation did return.
                        return false;
                    }
                    _hostSurface.Value = surface;
                    EncoderCounts.Surface();
                }
                else
                {
                    surface = _hostSurface.Value;
                    hr = Ok;
                    EncoderCounts.Reuse();
                }
                swapped = true;
                if (!CopyNv12(surface, nv12, width, height))
                {
                    hr = -1;
                    return false;
                }
            }

            // The timestamp comes from the submission count and frame rate, so it restarts at zero
            // whenever _fed is reset.
            var stamp = EncoderSampleTime.At(_fed, _fps);
            Fn<PtsFn>(surface, SlotSetPts)(surface, stamp.Time);
            if (_fed == 0)
            {
                StreamLog.Note($"encoder-amf sample time={stamp.Time} duration={stamp.Duration} fps={_fps}");
            }
            if (idr)
            {
                // Keyframe flags go on the surface itself, so they affect only this frame.
                // Failures are logged and the frame is still submitted.
                Note("ForcePictureType", SetInt(surface, "ForcePictureType", 2));
                Note("InsertSPS", SetBool(surface, "InsertSPS", true));
                Note("InsertPPS", SetBool(surface, "InsertPPS", true));
            }

            hr = SubmitInput(surface);
            if (Trace())
            {
                StreamLog.Note($"encoder-amf submit hr={hr} fed={_fed} idr={(idr ? "yes" : "no")}");
            }
            // When the input queue is full, one output is taken first to make room and parked in
            // _pending for TryEncode. Then the frame is resubmitted exactly once, and the second
            // result decides success.
            if (hr == InputFull)
            {
                if (Take(out var early, out _) && early is not null)
                {
                    _pending = early;
                }
                hr = SubmitInput(surface);
                if (Trace())
                {
                    StreamLog.Note($"encoder-amf submit-retry hr={hr} fed={_fed}");
                }
            }

            // NeedMoreInput counts as accepted, because the encoder took the frame but has no
            // output yet.
            var ok = hr is Ok or NeedMoreInput;
            if (ok && held is not null)
            {
                _held.Enqueue(held);
                held = null;
                // Caps the held uploads at eight, disposing the oldest first.
                while (_held.Count > 8)
                {
                    _held.Dequeue().Dispose();
                }
            }

            return ok;
        }
        finally
        {
            if (!swapped)
            {
                Release(ref surface);
            }

            // Disposes the upload only if it was not queued: on failure, or when no upload was
            // made.
            held?.Dispose();
        }
    }

    private bool Take(out EncodedAccessUnit? unit, out int hr)
    {
        unit = null;
        var data = IntPtr.Zero;
        // One query per call. A missing output, or a status of Ok, NeedMoreInput, Repeat or Eof,
        // returns true with a null unit; any other status returns false.
        hr = Query(out data);
        if (Trace())
        {
            StreamLog.Note($"encoder-amf query hr={hr}");
        }
        if (hr != Ok || data == IntPtr.Zero)
        {
            return hr is Ok or NeedMoreInput or Repeat or Eof;
        }

        try
        {
            // Output in non-host memory is converted to host memory so its bytes can be copied.
            // The conversion result is only logged.
            if (Fn<IntFn>(data, SlotGetMemoryType)(data) != MemoryHost)
            {
                var convert = Fn<ConvertFn>(data, SlotConvert)(data, MemoryHost);
                if (_fed < 2)
                {
                    StreamLog.Note($"encoder-amf convert host hr={convert}");
                }
            }

            var kind = Fn<IntFn>(data, SlotGetDataType)(data);
            var size = (long)Fn<SizeFn>(data, SlotGetSize)(data);
            var native = Fn<PtrFn>(data, SlotGetNative)(data);
            // A data type other than zero, an empty size or a null pointer yields success with no
            // unit, so the caller treats it as no picture ready.
            if (kind != Ok || size <= 0 || native == IntPtr.Zero)
            {
                StreamLog.Note($"encoder-amf output empty kind={kind} bytes={size}");
                return true;
            }

            var bytes = new byte[size];
            Marshal.Copy(native, bytes, 0, (int)size);
            var output = GetInt(data, "OutputDataType");
            // The frame counts as a keyframe when the reported output type is 0 or 1, or failing
            // that, when the bytes contain an IDR slice (see Idr). A failed property read gives
            // -1, which leaves only the byte scan.
            var keyframe = output == 0 || output == 1 || Idr(bytes);
            // Only logged. The bytes are passed on as returned, whether or not they start with a
            // start code.
            var annex = bytes.Length >= 3 && bytes[0] == 0 && bytes[1] == 0 && (bytes[2] == 1 || (bytes.Length >= 4 && bytes[2] == 0 && bytes[3] == 1));
            if (_fed < 2)
            {
                StreamLog.Note($"encoder-amf output bytes={bytes.Length} annexb={(annex ? "yes" : "no")} data-type={output} key={(keyframe ? "yes" : "no")}");
            }
            unit = new EncodedAccessUnit(bytes, keyframe);
            return true;
        }
        finally
        {
            // The output object is released on every path, including the empty-output return.
            Release(ref data);
        }
    }

    private static AmfH264Encoder? OpenTier(EncoderGpu gpu, int width, int height, int fps, int bitrate, int tier)
    {
        nint context = IntPtr.Zero;
        nint component = IntPtr.Zero;
        EncoderDxgi? dxgi = null;
        try
        {
            var createHr = AmfRuntime.CreateContext(out context);
            StreamLog.Note($"encoder-amf context hr={createHr}");
            if (createHr != Ok || context == IntPtr.Zero)
            {
                return null;
            }

            // The DXGI device is created on the adapter identified by the GPU's LUID. The AMF
            // context is then bound to that device, so GPU uploads and the encoder share it.
            dxgi = EncoderDxgi.TryCreate(gpu.Luid, null, width, height, true, out var deviceError, true);
            if (dxgi is null)
            {
                StreamLog.Note($"encoder-amf device failed {deviceError}");
                Release(ref context);
                return null;
            }

            var initHr = Call(context, SlotInitDx11, dxgi.DevicePointer, Dx11);
            StreamLog.Note($"encoder-amf init-dx11 hr={initHr} dx={Dx11} adapter={dxgi.AdapterName}");
            if (initHr != Ok)
            {
                dxgi.Dispose();
                Release(ref context);
                return null;
            }

            createHr = AmfRuntime.CreateComponent(context, ComponentId, out component);
            StreamLog.Note($"encoder-amf component hr={createHr} id={ComponentId}");
            if (createHr != Ok || component == IntPtr.Zero)
            {
                dxgi.Dispose();
                Release(ref context);
                return null;
            }

            // The new instance takes ownership of context, component and device. Zeroing the
            // locals keeps the catch block from releasing them a second time.
            var encoder = new AmfH264Encoder(gpu, StreamPicture.CapBitrate(bitrate), fps, tier, context, component, dxgi);
            context = IntPtr.Zero;
            component = IntPtr.Zero;
            dxgi = null;
            // Properties are applied before Init, since Init fixes the NV12 format and frame size.
            encoder.Apply(width, height);
            initHr = Call(encoder._component, SlotInit, FormatNv12, width, height);
            StreamLog.Note($"encoder-amf init hr={initHr} format=nv12 {width}x{height} tier={TierName(tier)}");
            if (initHr != Ok)
            {
                encoder.Dispose();
                return null;
            }

            return encoder;
        }
        catch
        {
            if (component != IntPtr.Zero)
            {
                Release(ref component);
            }
            if (context != IntPtr.Zero)
            {
                Release(ref context);
            }
            dxgi?.Dispose();
            throw;
        }
    }

    private void Apply(int width, int height)
    {
        var rate = AmfPicture.Rate(3, 18);
        // Base properties for every tier. Each failed set is logged and skipped, not fatal.
        Note("Usage", SetInt(_component, "Usage", 1));
        Note("EngineType", SetInt(_component, "EngineType", MemoryDx11));
        Note("Profile", SetInt(_component, "Profile", 100));
        Note("QualityPreset", SetInt(_component, "QualityPreset", 1));
        Note("ScanType", SetInt(_component, "ScanType", 0));
        Note("LowLatencyInternal", SetBool(_component, "LowLatencyInternal", true));
        Note("BPicturesPattern", SetInt(_component, "BPicturesPattern", 0));
        Note("MaxConsecutiveBPictures", SetInt(_component, "MaxConsecutiveBPictures", 0));
        Note("OutputMode", SetInt(_component, "OutputMode", 0));
        Note("QueryTimeout", SetInt(_component, "QueryTimeout", 0));
        Note("FrameSize", SetSize(_component, "FrameSize", width, height));
        Note("FrameRate", SetRate(_component, "FrameRate", _fps, 1));
        Note("AspectRatio", SetPair(_component, "AspectRatio", 8, 1, 1));
        // Tier 1 adds rate control, and tier 2 adds the IDR period and header spacing on top.
        if (_tier >= 1)
        {
            Note("RateControlMethod", SetInt(_component, "RateControlMethod", rate.Item1));
            if (rate.Item3)
            {
                Note("TargetBitrate", SetInt(_component, "TargetBitrate", _bitrate));
                Note("PeakBitrate", SetInt(_component, "PeakBitrate", _bitrate));
            }
            else
            {
                Note("QPI", SetInt(_component, "QPI", rate.Item2));
                Note("QPP", SetInt(_component, "QPP", rate.Item2));
                Note("MinQP", SetInt(_component, "MinQP", rate.Item2));
                Note("MaxQP", SetInt(_component, "MaxQP", rate.Item2));
            }
        }
        if (_tier >= 2)
        {
            var gop = StreamPicture.GopFrames(_fps);
            Note("IDRPeriod", SetInt(_component, "IDRPeriod", gop));
            Note("HeaderInsertionSpacing", SetInt(_component, "HeaderInsertionSpacing", gop));
        }
    }

    /// <summary>
    /// Returns at the first test frame that yields non-empty bitstream. If none of the frames does,
    /// it drains and checks whether any bytes came out.
    /// </summary>
    private bool Confirm(int frames, int width, int height)
    {
        var nv12 = new byte[StreamFormats.Nv12Length(width, height)];
        nv12.AsSpan(0, width * height).Fill(126);
        for (var index = 0; index < frames; index += 1)
        {
            if (!TryEncode(nv12, width, height, out var unit, out _))
            {
                return false;
            }

            if (unit is not null && unit.AnnexB.Length > 0)
            {
                return true;
            }
        }

        var pictures = 0;
        var bytes = 0;
        var keys = 0;
        var latency = -1;
        Drain(nv12.Length, ref pictures, ref bytes, ref keys, ref latency);
        return bytes > 0;
    }

    private static string TierName(int tier) => tier switch
    {
        0 => "amf-usage",
        1 => "amf-rate",
        _ => "amf-gop",
    };

    /// <summary>
    /// Only the first 40 calls return true. The budget is shared across all submit and query trace
    /// sites of this instance.
    /// </summary>
    private bool Trace() => _traces++ < 40;

    private static void Note(string name, int hr)
    {
        if (hr != Ok)
        {
            StreamLog.Note($"encoder-amf property {name} hr={hr}");
        }
    }

    private static bool Idr(byte[] annexB)
    {
        // Scans for 3- or 4-byte start codes and checks the low five bits of the NAL header byte
        // after each one for type 5, an IDR slice. For example, 00 00 00 01 65 matches at index 0,
        // and 0x65 & 0x1F is 5. The bound keeps index+4 readable.
        for (var index = 0; index + 4 < annexB.Length; index += 1)
        {
            if (annexB[index] == 0 && annexB[index + 1] == 0 && (annexB[index + 2] == 1 || (annexB[index + 2] == 0 && annexB[index + 3] == 1)))
            {
                var value = annexB[index + 2] == 1 ? annexB[index + 3] : annexB[index + 4];
                if ((value & 0x1F) == 5)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool CopyNv12(nint surface, ReadOnlySpan<byte> nv12, int width, int height)
    {
        // Requires the count read at the slot shared with SlotGetPlanes to be at least two, for
        // the luma plane and the interleaved chroma plane.
        if (Fn<SizeFn>(surface, SlotGetSize)(surface) < 2)
        {
            return false;
        }
        var luma = Fn<PlaneFn>(surface, SlotGetPlaneAt)(surface, 0);
        var chroma = Fn<PlaneFn>(surface, SlotGetPlaneAt)(surface, 1);
        CopyPlane(luma, nv12, 0, width, height);
        // Chroma starts right after luma and has half the rows at full width. At 1280x720 it
        // starts at byte 921,600 and copies 360 rows of 1280 bytes.
        CopyPlane(chroma, nv12, width * height, width, height / 2);
        return true;
    }

    private static unsafe void CopyPlane(nint plane, ReadOnlySpan<byte> src, int srcOffset, int width, int height)
    {
        var native = Fn<PtrFn>(plane, SlotPlaneNative)(plane);
        var pitch = Fn<IntFn>(plane, SlotPlanePitch)(plane);
        var avail = Fn<IntFn>(plane, SlotPlaneHeight)(plane);
        // A plane without memory is skipped silently, and CopyNv12 still reports success.
        if (native == IntPtr.Zero || pitch <= 0)
        {
            return;
        }

        // Clamps rows to the plane's height and row bytes to its pitch. The source stride is width
        // and the destination stride is pitch, and copying stops before reading past the source.
        var rows = Math.Min(height, avail);
        var copy = Math.Min(width, pitch);
        for (var row = 0; row < rows; row += 1)
        {
            var from = srcOffset + row * width;
            if (from + copy > src.Length)
            {
                break;
            }
            src.Slice(from, copy).CopyTo(new Span<byte>((void*)(native + row * pitch), copy));
        }
    }

    /// <summary>
    /// A mutable box, so cached entries can be filled in after ReuseSlots creates them.
    /// </summary>
    private sealed class HeldSurface
    {
        public nint Value;
    }

    private int CreateDx11(nint texture, out nint surface)
        => Call(_context, SlotCreateDx11Surface, texture, out surface);

    private int AllocHost(int width, int height, out nint surface)
        => Call(_context, SlotAllocSurface, MemoryHost, FormatNv12, width, height, out surface);

    private int SubmitInput(nint surface)
        => Call(_component, SlotSubmit, surface);

    private int Query(out nint data)
        => Call(_component, SlotQuery, out data);

    private static int SetInt(nint obj, string name, long value)
    {
        using var text = new Wide(name);
        var variant = new AmfVariant { Type = 2, Int64 = value };
        return Call(obj, SlotSetProperty, text.Pointer, variant);
    }

    private static int SetSize(nint obj, string name, int width, int height)
    {
        using var text = new Wide(name);
        var variant = new AmfVariant { Type = 5, Width = width, Height = height };
        return Call(obj, SlotSetProperty, text.Pointer, variant);
    }

    private static int SetBool(nint obj, string name, bool value)
    {
        using var text = new Wide(name);
        var variant = new AmfVariant { Type = 1, Int64 = value ? 1 : 0 };
        return Call(obj, SlotSetProperty, text.Pointer, variant);
    }

    private static int SetRate(nint obj, string name, int num, int den)
        => SetPair(obj, name, 7, num, den);

    private static int SetPair(nint obj, string name, int type, int a, int b)
    {
        using var text = new Wide(name);
        var variant = new AmfVariant { Type = type, Width = a, Height = b };
        return Call(obj, SlotSetProperty, text.Pointer, variant);
    }

    private static int GetInt(nint obj, string name)
    {
        using var text = new Wide(name);
        var variant = default(AmfVariant);
        return Call(obj, SlotGetProperty, text.Pointer, ref variant) == Ok ? (int)variant.Int64 : -1;
    }

    /// <summary>
    /// Holds an unmanaged UTF-16 copy of a property name for the duration of one native call.
    /// </summary>
    private sealed class Wide(string text) : IDisposable
    {
        public readonly nint Pointer = Marshal.StringToHGlobalUni(text);

        public void Dispose() => Marshal.FreeHGlobal(Pointer);
    }

    /// <summary>
    /// Releases through the object's own release slot, swallows any exception, and zeroes the
    /// reference so repeated calls are no-ops.
    /// </summary>
    private static void Release(ref nint obj)
    {
        if (obj == IntPtr.Zero)
        {
            return;
        }
        try
        {
            Fn<RelFn>(obj, SlotRelease)(obj);
        }
        catch
        {
        }
        obj = IntPtr.Zero;
    }

    private static int Call(nint obj, int slot, nint texture, out nint surface)
    {
        surface = IntPtr.Zero;
        return Fn<Dx11SurfaceFn>(obj, slot)(obj, texture, out surface, IntPtr.Zero);
    }

    private static int Call(nint obj, int slot, int memory, int format, int width, int height, out nint surface)
    {
        surface = IntPtr.Zero;
        return Fn<AllocFn>(obj, slot)(obj, memory, format, width, height, out surface);
    }

    private static int Call(nint obj, int slot, nint arg)
        => Fn<OnePtrFn>(obj, slot)(obj, arg);

    private static int Call(nint obj, int slot, out nint arg)
    {
        arg = IntPtr.Zero;
        return Fn<OutPtrFn>(obj, slot)(obj, out arg);
    }

    private static int Call(nint obj, int slot, nint device, int version)
        => Fn<InitDxFn>(obj, slot)(obj, device, version);

    private static int Call(nint obj, int slot, int format, int width, int height)
        => Fn<InitFn>(obj, slot)(obj, format, width, height);

    private static int Call(nint obj, int slot, nint name, AmfVariant value)
        => Fn<SetFn>(obj, slot)(obj, name, value);

    private static int Call(nint obj, int slot, nint name, ref AmfVariant value)
        => Fn<GetFn>(obj, slot)(obj, name, ref value);

    private static void Call(nint obj, int slot, long pts)
        => Fn<PtsFn>(obj, slot)(obj, pts);

    /// <summary>
    /// Reads the function-table pointer stored at the start of the object, then the entry at slot
    /// times pointer size, and wraps it in a delegate. Fns is given the object and slot, and builds
    /// the delegate only through this factory.
    /// </summary>
    private static T Fn<T>(nint obj, int slot)
        where T : Delegate => Fns.Get<T>(obj, slot, _ => Marshal.GetDelegateForFunctionPointer<T>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * nint.Size)));

    /// <summary>
    /// Delegates matching the native entry signatures. Each takes the object pointer first, and
    /// most return a result code.
    /// </summary>
    private delegate int AllocFn(nint self, int memory, int format, int width, int height, out nint surface);
    private delegate int ConvertFn(nint self, int memory);
    private delegate int Dx11SurfaceFn(nint self, nint texture, out nint surface, nint observer);
    private delegate int GetFn(nint self, nint name, ref AmfVariant value);
    private delegate int InitDxFn(nint self, nint device, int version);
    private delegate int InitFn(nint self, int format, int width, int height);
    private delegate int IntFn(nint self);
    private delegate int MemFn(nint self);
    private delegate int OnePtrFn(nint self, nint arg);
    private delegate int OutPtrFn(nint self, out nint arg);
    private delegate nint PlaneFn(nint self, nuint index);
    private delegate nint PtrFn(nint self);
    private delegate void PtsFn(nint self, long pts);
    private delegate int RelFn(nint self);
    private delegate int SetFn(nint self, nint name, AmfVariant value);
    private delegate nuint SizeFn(nint self);
    private delegate int TermFn(nint self);
}
