/*
 * Encodes raw NV12 frames into H.264 Annex B access units through a VideoToolbox compression
 * session reached by hand-declared P/Invoke calls, one frame at a time and synchronously. Open
 * builds the session, asking for a hardware encoder first and falling back to any encoder, then
 * applies the stream properties. TryEncode copies each frame into a new pixel buffer, submits it
 * under the lock and waits on an event. The output callback finds the encoder through a GCHandle
 * refcon, converts the sample to Annex B and leaves the result in pending fields for TryEncode to
 * collect. Dispose invalidates the session and frees the handle, and Probe runs the same path as a
 * self-check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

public sealed class VideoToolboxH264Encoder : IPanelEncoder
{
    /// <summary>
    /// Passed as a CF string to the ProfileLevel session property in Apply.
    /// </summary>
    public const string ProfileLevel = "H264_High_AutoLevel";
    public const double Quality = 0.9;

    // The session and the callback it invokes are owned together. The callback is
    // a delegate, and handing it to the C side without rooting it is the classic
    // way to get a crash that only appears after the garbage collector has run,
    // which is much later and much less traceable than here.
    private readonly IntPtr _session;
    private readonly OutputCallback _callback;
    /// <summary>
    /// Handle to the CallbackBox whose IntPtr is the refcon given to the session. It is freed by
    /// Dispose, or by OpenOnMac when no session could be created.
    /// </summary>
    private readonly GCHandle _self;
    /// <summary>
    /// Written under _gate by SetBitrate, which stores the capped value even after disposal.
    /// </summary>
    private int _bitrate;
    private int _framesPerSecond;
    /// <summary>
    /// Presentation time value, incremented once per submitted frame under _gate. With the frame
    /// rate as timescale, frame 60 at 30 fps falls at 2 seconds.
    /// </summary>
    private long _frame;
    /// <summary>
    /// Flag of 0 or 1, set by RequestKeyframe from any thread and cleared by TryEncode with an
    /// atomic exchange. Several requests between two frames therefore collapse into one forced
    /// keyframe.
    /// </summary>
    private int _force;
    /// <summary>
    /// Guards _disposed, every session call after open, and the pending result fields shared with
    /// the callback.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Reset before each submission and set by the callback once a result or an error is stored.
    /// </summary>
    private readonly ManualResetEventSlim _done = new(false);
    /// <summary>
    /// Written by OnOutput and taken and cleared by TryEncode. The two fields form a single slot,
    /// so only one frame can be in flight.
    /// </summary>
    private EncodedAccessUnit? _pending;
    private string? _pendingError;
    private bool _disposed;

    private VideoToolboxH264Encoder(IntPtr session, OutputCallback callback, GCHandle self, EncoderIdentity identity, int bitrate, int framesPerSecond)
    {
        _session = session;
        _callback = callback;
        _self = self;
        Identity = identity;
        _bitrate = bitrate;
        _framesPerSecond = framesPerSecond;
    }

    public EncoderIdentity Identity { get; }

    public int KeyframeControlStatus => 0;

    /// <summary>
    /// Returns 0 when the encoded output counts as a picture and 1 otherwise, writing one verdict
    /// line. It encodes the same frame repeatedly at 30 fps and 12 Mbps and passes the total
    /// encoded byte count to EncoderProbePlan.IsPicture.
    /// </summary>
    public static int Probe(int width, int height, int frames, Action<string> write)
    {
        if (!OperatingSystem.IsMacOS())
        {
            write("encode-probe needs macOS for VideoToolbox.");
            return 1;
        }

        var opened = Open(width, height, 30, 12_000_000);
        if (opened.Encoder is null)
        {
            write($"encode-probe videotoolbox {opened.Error ?? "no picture"}");
            return 1;
        }

        using (opened.Encoder)
        {
            int count = 0, bytes = 0, keyframes = 0;
            var source = new byte[StreamFormats.Nv12Length(width, height)];
            // Only the luma plane is filled. For 64x64 that is the first 4096 bytes, and the
            // chroma bytes keep the array's zero initialisation.
            source.AsSpan(0, width * height).Fill(126);
            for (int i = 0; i < frames; i++)
            {
                if (!opened.Encoder.TryEncode(source, width, height, out var unit, out string? encodeError))
                {
                    write($"encode-probe videotoolbox frame {i} failed {encodeError}");
                    // Stopping early keeps the counts gathered so far, and the verdict is still
                    // computed from them.
                    break;
                }
                if (unit is not null)
                {
                    count++;
                    bytes += unit.AnnexB.Length;
                    if (unit.Keyframe) keyframes++;
                }
            }
            bool accepted = EncoderProbePlan.IsPicture(bytes);
            write(accepted ? "encode-probe picture=yes" : "encode-probe picture=no");
            return accepted ? 0 : 1;
        }
    }

    /// <summary>
    /// Reports every failure as EncoderOpenResult.Fail instead of throwing. That includes the
    /// non-macOS case and exceptions from RequireEven or from native setup. The bitrate is capped
    /// before the session sees it.
    /// </summary>
    public static EncoderOpenResult Open(int width, int height, int framesPerSecond, int bitrate)
    {
        if (!OperatingSystem.IsMacOS())
            return EncoderOpenResult.Fail("VideoToolbox H.264 encoding runs on macOS. This process is not macOS.");
        try
        {
            StreamFormats.RequireEven(width, height);
            return OpenOnMac(width, height, framesPerSecond, StreamPicture.CapBitrate(bitrate));
        }
        catch (Exception exception)
        {
            StreamLog.Note($"videotoolbox open {exception.GetType().Name} {exception.Message}");
            return EncoderOpenResult.Fail($"VideoToolbox H.264 encoder failed to open: {exception.Message}");
        }
    }

    private static EncoderOpenResult OpenOnMac(int width, int height, int framesPerSecond, int bitrate)
    {
        Native.EnsureLoaded();

        // The output callback is bound at session creation and VideoToolbox gives
        // us back nothing but the refcon, so it has to route to the right
        // object.
        var holder = new CallbackBox();
        // The handle must exist before session creation because its IntPtr is the refcon. The
        // box's Encoder stays null until the end of this method, so a callback that arrives
        // earlier returns without doing anything.
        var self = GCHandle.Alloc(holder);
        OutputCallback callback = OnOutput;
        IntPtr pointer = Marshal.GetFunctionPointerForDelegate(callback);

        // Ask for hardware first, then fall back to whatever encoder VideoToolbox
        // picks without a specification.
        IntPtr spec = Native.HardwareSpec();
        int status = Native.VTCompressionSessionCreate(IntPtr.Zero, width, height, Native.Avc1,
            spec, IntPtr.Zero, IntPtr.Zero, pointer, GCHandle.ToIntPtr(self), out IntPtr session);
        // Release ignores a zero pointer, so this is also correct when no hardware specification
        // could be built.
        Native.Release(spec);

        // If HardwareSpec returned zero, the first attempt was already an unspecified request, and
        // this retry repeats it.
        if (status != 0 || session == IntPtr.Zero)
        {
            status = Native.VTCompressionSessionCreate(IntPtr.Zero, width, height, Native.Avc1,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, pointer, GCHandle.ToIntPtr(self), out session);
            if (status != 0 || session == IntPtr.Zero)
            {
                // No encoder will own the handle on this path, so it is freed here.
                self.Free();
                return EncoderOpenResult.Fail($"VideoToolbox could not open an H.264 encoder (status {status}).");
            }
        }

        Apply(session, bitrate, framesPerSecond, forceKeyframe: false);

        // The identity follows what the session reports, not which creation attempt succeeded. A
        // missing key or a failed property read is reported as software.
        bool hardware = Native.UsingHardware(session);
        var identity = new EncoderIdentity(
            hardware ? "VideoToolbox H.264" : "VideoToolbox H.264 (software)",
            hardware, "VideoToolbox", hardware ? "videotoolbox:hardware" : "videotoolbox:software");
        var encoder = new VideoToolboxH264Encoder(session, callback, self, identity, bitrate, framesPerSecond);
        // From this point on, callbacks reach the encoder.
        holder.Encoder = encoder;
        StreamLog.Note($"encoder {identity.Name} {StreamPicture.Describe(framesPerSecond, bitrate, "videotoolbox")}");
        return new EncoderOpenResult(encoder, null);
    }

    /// <summary>
    /// Lock-free, so it can be called from any thread. It takes effect on the next TryEncode.
    /// </summary>
    public void RequestKeyframe()
    {
        Interlocked.Exchange(ref _force, 1);
    }

    /// <summary>
    /// Runs under _gate so it cannot race Dispose releasing the session. A disposed encoder still
    /// records the capped value but makes no native call.
    /// </summary>
    public void SetBitrate(int bitsPerSecond)
    {
        int capped = StreamPicture.CapBitrate(bitsPerSecond);
        lock (_gate)
        {
            _bitrate = capped;
            if (_disposed) return;
            Native.SetInt(_session, "kVTCompressionPropertyKey_AverageBitRate", capped);
        }
    }

    /// <summary>
    /// Blocks until the output callback answers or two seconds pass. It returns true only when the
    /// callback stored no error, and on success unit carries the Annex B bytes and the keyframe
    /// flag.
    /// </summary>
    public bool TryEncode(ReadOnlySpan<byte> nv12, int width, int height, out EncodedAccessUnit? unit, out string? error)
    {
        unit = null;
        error = null;
        // The length comes from StreamFormats.Nv12Length. A short span is rejected before any
        // native work, and bytes beyond that length are ignored.
        if (nv12.Length < StreamFormats.Nv12Length(width, height))
        {
            error = "The NV12 frame is short.";
            return false;
        }

        IntPtr pixels;
        int status;
        // Submission runs under the lock so that Dispose cannot invalidate the session mid-call,
        // and so the frame counter and the force flag are consumed together for a single frame.
        lock (_gate)
        {
            if (_disposed) { error = "The encoder is closed."; return false; }

            // The pixel buffer is created fresh each frame rather than drawn from
            // the session's own pool.
            int result = Native.CVPixelBufferCreate(IntPtr.Zero, width, height, Native.Nv12Full,
                IntPtr.Zero, out pixels);
            if (result != 0 || pixels == IntPtr.Zero)
            {
                error = $"CVPixelBufferCreate failed ({result}).";
                return false;
            }

            try
            {
                Native.CopyNv12(pixels, nv12, width, height);
            }
            catch (Exception exception)
            {
                Native.Release(pixels);
                error = exception.Message;
                return false;
            }

            // The atomic exchange reads and clears the flag in one step, so a request arriving
            // during this frame is kept for the next one.
            bool force = Interlocked.Exchange(ref _force, 0) == 1;
            // A monotonic presentation clock counted in frames.
            var time = new Native.CMTime { Value = _frame, Timescale = _framesPerSecond, Flags = 1, Epoch = 0 };
            _frame++;

            // The event is reset before submission so a callback for this frame cannot be lost. A
            // Set left over from an earlier frame is also cleared here.
            _done.Reset();
            IntPtr properties = force ? Native.ForceKeyFrame() : IntPtr.Zero;
            status = Native.VTCompressionSessionEncodeFrame(_session, pixels, time,
                new Native.CMTime { Flags = 0 }, properties, IntPtr.Zero, IntPtr.Zero);
            // Drops this method's own references whether or not the submission succeeded. Release
            // skips the zero properties pointer of an unforced frame.
            Native.Release(properties);
            Native.Release(pixels);
        }

        if (status != 0)
        {
            error = $"VideoToolbox encode failed (status {status}).";
            return false;
        }

        // The wait happens outside _gate because OnOutput takes _gate before it sets the event.
        // Holding the lock here would block the callback until the timeout expired.
        if (!_done.Wait(TimeSpan.FromSeconds(2)))
        {
            error = "VideoToolbox did not return a frame in time.";
            return false;
        }

        // Taking and clearing the slot keeps one frame's result or error from being seen by the
        // next call.
        lock (_gate)
        {
            unit = _pending;
            error = _pendingError;
            _pending = null;
            _pendingError = null;
        }
        return error is null;
    }

    /// <summary>
    /// A second call does nothing because _disposed is checked under the lock. Later TryEncode and
    /// SetBitrate calls see the flag and skip the session.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Invalidation is what breaks the callback's own reference on the
            // session. Without it the instance is unreachable but alive,
            // because the native side still holds the refcon.
            Native.VTCompressionSessionInvalidate(_session);
            Native.Release(_session);
            // IsAllocated guards against freeing the handle twice.
            if (_self.IsAllocated) _self.Free();
        }
    }

    /// <summary>
    /// Invoked by VideoToolbox with the refcon from session creation. The refcon leads through the
    /// GCHandle to the box and then to the encoder, and it returns early if the box is not filled
    /// yet.
    /// </summary>
    private static void OnOutput(IntPtr refCon, IntPtr sourceFrameRefCon, int status, uint infoFlags, IntPtr sampleBuffer)
    {
        var holder = refCon == IntPtr.Zero ? null : GCHandle.FromIntPtr(refCon).Target as CallbackBox;
        var owner = holder?.Encoder;
        if (owner is null) return;

        lock (owner._gate)
        {
            if (status != 0 || sampleBuffer == IntPtr.Zero)
            {
                owner._pendingError = $"VideoToolbox returned status {status}.";
            }
            else
            {
                // Conversion happens inside the callback while the sample buffer is still
                // available to read.
                owner._pending = new EncodedAccessUnit(Native.AnnexB(sampleBuffer), Native.IsSync(sampleBuffer));
            }
        }
        // The event is set after the lock is released, so the woken TryEncode can take _gate at
        // once.
        owner._done.Set();
    }

    /// <summary>
    /// Every setter skips a key whose symbol cannot be resolved, so a property missing on the
    /// system is silently left unset. The keyframe interval comes from StreamPicture.GopFrames.
    /// </summary>
    private static void Apply(IntPtr session, int bitrate, int framesPerSecond, bool forceKeyframe)
    {
        Native.SetInt(session, "kVTCompressionPropertyKey_AverageBitRate", bitrate);
        Native.SetInt(session, "kVTCompressionPropertyKey_ExpectedFrameRate", framesPerSecond);
        Native.SetInt(session, "kVTCompressionPropertyKey_MaxKeyFrameInterval",
            StreamPicture.GopFrames(framesPerSecond));

        // Without reordering, outputs come back in submission order, and the single pending slot
        // relies on that.
        Native.SetBool(session, "kVTCompressionPropertyKey_AllowFrameReordering", false);
        Native.SetBool(session, "kVTCompressionPropertyKey_RealTime", true);
        Native.SetString(session, "kVTCompressionPropertyKey_ProfileLevel", ProfileLevel);
    }

    // Rewrites length-prefixed NAL units with Annex B start codes, optionally
    // preceded by the parameter sets. Kept out of the platform code so it can be
    // checked without a session.
    public static byte[] ToAnnexB(ReadOnlySpan<byte> lengthPrefixed, int lengthSize, IReadOnlyList<byte[]> parameterSets, bool includeParameterSets)
    {
        var body = new List<byte>();
        if (includeParameterSets)
        {
            foreach (var set in parameterSets)
            {
                if (set.Length == 0) continue;
                body.AddRange(new byte[] { 0, 0, 0, 1 });
                body.AddRange(set);
            }
        }

        int offset = 0;
        // The loop ends when fewer bytes remain than one more length prefix needs.
        while (offset + lengthSize <= lengthPrefixed.Length
            && ((lengthSize >= 1 && lengthSize <= 2) || lengthSize == 4))
        {
            int length = 0;
            // Bytes are accumulated big-endian: 00 00 01 2C gives 300.
            for (int i = 0; i < lengthSize; i++) length = (length << 8) | lengthPrefixed[offset + i];
            offset += lengthSize;
            // A zero length or a unit that would run past the end stops conversion, and units
            // already written are kept.
            if (length < 1 || offset + length > lengthPrefixed.Length) break;

            body.AddRange(new byte[] { 0, 0, 0, 1 });
            for (int i = 0; i < length; i++) body.Add(lengthPrefixed[offset + i]);
            offset += length;
        }
        return body.ToArray();
    }

    // Held on the heap through a GCHandle so the callback can route back to the
    // encoder while the native session still refers to it.
    private sealed class CallbackBox
    {
        /// <summary>
        /// Null until OpenOnMac finishes building the encoder.
        /// </summary>
        public VideoToolboxH264Encoder? Encoder;
    }

    // The boundary is a handful of calls, declared by hand.
    private static class Native
    {
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string VideoToolbox = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
        private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
        private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";

        private static readonly IntPtr RtldDefault = new(-2);
        private const uint Utf8 = 0x08000100;

        public const uint Avc1 = 0x61766331;       // 'avc1'
        public const uint Nv12Full = 0x34323066;   // '420f'

        // --- CoreFoundation -------------------------------------------------

        [DllImport(CoreFoundation)] private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string text, uint encoding);
        [DllImport(CoreFoundation)] private static extern IntPtr CFNumberCreate(IntPtr allocator, IntPtr type, ref int value);
        [DllImport(CoreFoundation)] private static extern void CFRelease(IntPtr cf);
        [DllImport(CoreFoundation)] private static extern nint CFArrayGetCount(IntPtr array);
        [DllImport(CoreFoundation)] private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);
        [DllImport(CoreFoundation)] private static extern byte CFDictionaryContainsKey(IntPtr dictionary, IntPtr key);
        [DllImport(CoreFoundation)] private static extern byte CFBooleanGetValue(IntPtr boolean);
        [DllImport(CoreFoundation)] private static extern IntPtr CFDictionaryCreate(
            IntPtr allocator, IntPtr[] keys, IntPtr[] values, nint count, IntPtr keyCallbacks, IntPtr valueCallbacks);

        [DllImport("/usr/lib/libSystem.B.dylib")] private static extern IntPtr dlsym(IntPtr handle, string symbol);
        [DllImport("/usr/lib/libSystem.B.dylib")] private static extern IntPtr dlopen(string path, int mode);

        /// <summary>
        /// Tolerating zero lets callers release the results of failed lookups without checking
        /// them.
        /// </summary>
        public static void Release(IntPtr cf) { if (cf != IntPtr.Zero) CFRelease(cf); }

        // dlopen by path so the constant symbols below resolve through dlsym.
        public static void EnsureLoaded()
        {
            dlopen(VideoToolbox, 1);
            dlopen(CoreMedia, 1);
            dlopen(CoreVideo, 1);
            dlopen(CoreFoundation, 1);
        }

        // --- constant keys that are CF values, not functions ----------------

        public static IntPtr HardwareSpec()
        {
            IntPtr require = Symbol("kVTVideoEncoderSpecification_RequireHardwareAcceleratedVideoEncoder");
            IntPtr yes = Symbol("kCFBooleanTrue");
            if (require == IntPtr.Zero || yes == IntPtr.Zero) return IntPtr.Zero;

            IntPtr keys = dlsym(RtldDefault, "kCFTypeDictionaryKeyCallBacks");
            IntPtr values = dlsym(RtldDefault, "kCFTypeDictionaryValueCallBacks");
            if (keys == IntPtr.Zero || values == IntPtr.Zero) return IntPtr.Zero;
            return CFDictionaryCreate(IntPtr.Zero, new[] { require }, new[] { yes }, 1, keys, values);
        }

        /// <summary>
        /// Same construction as HardwareSpec. TryEncode releases the dictionary after submission,
        /// and zero means the frame is encoded without options.
        /// </summary>
        public static IntPtr ForceKeyFrame()
        {
            IntPtr key = Symbol("kVTEncodeFrameOptionKey_ForceKeyFrame");
            IntPtr yes = Symbol("kCFBooleanTrue");
            if (key == IntPtr.Zero || yes == IntPtr.Zero) return IntPtr.Zero;
            IntPtr keys = dlsym(RtldDefault, "kCFTypeDictionaryKeyCallBacks");
            IntPtr values = dlsym(RtldDefault, "kCFTypeDictionaryValueCallBacks");
            if (keys == IntPtr.Zero || values == IntPtr.Zero) return IntPtr.Zero;
            return CFDictionaryCreate(IntPtr.Zero, new[] { key }, new[] { yes }, 1, keys, values);
        }

        // --- session properties ---------------------------------------------

        public static void SetInt(IntPtr session, string symbol, int value)
        {
            IntPtr key = Symbol(symbol);
            if (key == IntPtr.Zero) return;
            IntPtr number = CFNumberCreate(IntPtr.Zero, 3, ref value);
            VTSessionSetProperty(session, key, number);
            Release(number);
        }

        /// <summary>
        /// The CF boolean constants are not created here, so they are not released.
        /// </summary>
        public static void SetBool(IntPtr session, string symbol, bool value)
        {
            IntPtr key = Symbol(symbol);
            IntPtr boolean = Symbol(value ? "kCFBooleanTrue" : "kCFBooleanFalse");
            if (key == IntPtr.Zero || boolean == IntPtr.Zero) return;
            VTSessionSetProperty(session, key, boolean);
        }

        public static void SetString(IntPtr session, string symbol, string text)
        {
            IntPtr key = Symbol(symbol);
            if (key == IntPtr.Zero) return;
            IntPtr cf = CFStringCreateWithCString(IntPtr.Zero, text, Utf8);
            VTSessionSetProperty(session, key, cf);
            Release(cf);
        }

        /// <summary>
        /// The copied value is an owned reference, so it is released after it is read.
        /// </summary>
        public static bool UsingHardware(IntPtr session)
        {
            IntPtr key = Symbol("kVTCompressionPropertyKey_UsingHardwareAcceleratedVideoEncoder");
            if (key == IntPtr.Zero) return false;
            if (VTSessionCopyProperty(session, key, IntPtr.Zero, out IntPtr value) != 0 || value == IntPtr.Zero)
                return false;
            bool yes = CFBooleanGetValue(value) != 0;
            Release(value);
            return yes;
        }

        // --- pixel buffer ----------------------------------------------------

        public static void CopyNv12(IntPtr buffer, ReadOnlySpan<byte> nv12, int width, int height)
        {
            if (CVPixelBufferLockBaseAddress(buffer, 0) != 0)
                throw new InvalidOperationException("The NV12 buffer could not be locked.");
            try
            {
                int stride = (int)CVPixelBufferGetBytesPerRowOfPlane(buffer, 0);
                int uvStride = (int)CVPixelBufferGetBytesPerRowOfPlane(buffer, 1);
                CopyPlane(CVPixelBufferGetBaseAddressOfPlane(buffer, 0), stride, nv12, 0, width, height);
                CopyPlane(CVPixelBufferGetBaseAddressOfPlane(buffer, 1), uvStride, nv12, width * height, width, height / 2);
            }
            finally
            {
                CVPixelBufferUnlockBaseAddress(buffer, 0);
            }
        }

        private static void CopyPlane(IntPtr dest, int stride, ReadOnlySpan<byte> source, int offset, int width, int rows)
        {
            if (dest == IntPtr.Zero) throw new InvalidOperationException("A VideoToolbox plane was missing.");
            for (int row = 0; row < rows; row++)
            {
                // Source rows are packed at exactly width bytes, while destination rows advance by
                // the buffer's own stride.
                int start = offset + row * width;
                // Row by row, because the pixel buffer rows may be padded.
                var row_span = source.Slice(start, width);
                Marshal.Copy(row_span.ToArray(), 0, dest + row * stride, width);
            }
        }

        // --- output sample ---------------------------------------------------

        public static byte[] AnnexB(IntPtr sample)
        {
            IntPtr format = CMSampleBufferGetFormatDescription(sample);
            var sets = new List<byte[]>();
            int lengthSize = 4;
            if (format != IntPtr.Zero
                && CMVideoFormatDescriptionGetH264ParameterSetAtIndex(format, 0, out _, out _, out nint count, out lengthSize) == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (CMVideoFormatDescriptionGetH264ParameterSetAtIndex(format, i, out IntPtr pointer, out nint size, out _, out lengthSize) != 0) continue;
                    var bytes = new byte[(int)size];
                    Marshal.Copy(pointer, bytes, 0, bytes.Length);
                    sets.Add(bytes);
                }
            }

            IntPtr block = CMSampleBufferGetDataBuffer(sample);
            int length = block == IntPtr.Zero ? 0 : (int)CMBlockBufferGetDataLength(block);
            byte[] data = length > 0 ? new byte[length] : System.Array.Empty<byte>();
            if (length > 0) CMBlockBufferCopyDataBytes(block, 0, length, data);

            return ToAnnexB(data, lengthSize, sets, includeParameterSets: IsSync(sample));
        }

        /// <summary>
        /// A sample counts as a sync sample unless its first attachment dictionary contains the
        /// NotSync key. Missing attachments or an unresolvable key therefore read as sync.
        /// </summary>
        public static bool IsSync(IntPtr sample)
        {
            IntPtr attachments = CMSampleBufferGetSampleAttachmentsArray(sample, 0);
            if (attachments == IntPtr.Zero || CFArrayGetCount(attachments) < 1) return true;
            IntPtr first = CFArrayGetValueAtIndex(attachments, 0);
            IntPtr notSync = Symbol("kCMSampleAttachmentKey_NotSync");
            return first == IntPtr.Zero || notSync == IntPtr.Zero || CFDictionaryContainsKey(first, notSync) == 0;
        }

        // dlsym returns the address of the exported *variable* for a CF
        // constant, so the value is read out of that address.
        private static IntPtr Symbol(string name)
        {
            IntPtr address = dlsym(RtldDefault, name);
            return address == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(address);
        }

        [DllImport(VideoToolbox)] private static extern int VTSessionSetProperty(IntPtr session, IntPtr key, IntPtr value);
        [DllImport(VideoToolbox)] private static extern int VTSessionCopyProperty(IntPtr session, IntPtr key, IntPtr allocator, out IntPtr value);

        /// <summary>
        /// The fields are laid out in order and passed by value, so this order has to match the
        /// native struct.
        /// </summary>
        public struct CMTime
        {
            public long Value;
            public int Timescale;
            public uint Flags;
            public long Epoch;
        }

        // --- provided by VideoToolbox, CoreVideo and CoreMedia ---------------

        [DllImport(VideoToolbox)] public static extern int VTCompressionSessionCreate(
            IntPtr allocator, int width, int height, uint codecType, IntPtr encoderSpecification,
            IntPtr sourceImageBufferAttributes, IntPtr compressedDataAllocator, IntPtr outputCallback,
            IntPtr refcon, out IntPtr session);

        [DllImport(VideoToolbox)] public static extern int VTCompressionSessionEncodeFrame(
            IntPtr session, IntPtr imageBuffer, CMTime presentationTimeStamp, CMTime duration,
            IntPtr frameProperties, IntPtr sourceFrameRefCon, IntPtr infoFlagsOut);

        [DllImport(VideoToolbox)] public static extern void VTCompressionSessionInvalidate(IntPtr session);

        [DllImport(CoreVideo)] public static extern int CVPixelBufferCreate(
            IntPtr allocator, nint width, nint height, uint pixelFormatType, IntPtr attributes, out IntPtr pixelBufferOut);

        [DllImport(CoreVideo)] private static extern int CVPixelBufferLockBaseAddress(IntPtr pixelBuffer, nuint lockFlags);
        [DllImport(CoreVideo)] private static extern int CVPixelBufferUnlockBaseAddress(IntPtr pixelBuffer, nuint lockFlags);
        [DllImport(CoreVideo)] private static extern IntPtr CVPixelBufferGetBaseAddressOfPlane(IntPtr pixelBuffer, nint planeIndex);
        [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBytesPerRowOfPlane(IntPtr pixelBuffer, nint planeIndex);

        [DllImport(CoreMedia)] private static extern IntPtr CMSampleBufferGetDataBuffer(IntPtr sample);
        [DllImport(CoreMedia)] private static extern nint CMBlockBufferGetDataLength(IntPtr block);
        [DllImport(CoreMedia)] private static extern int CMBlockBufferCopyDataBytes(IntPtr block, IntPtr offset, IntPtr length, byte[] destination);
        [DllImport(CoreMedia)] private static extern IntPtr CMSampleBufferGetFormatDescription(IntPtr sample);
        [DllImport(CoreMedia)] private static extern IntPtr CMSampleBufferGetSampleAttachmentsArray(IntPtr sample, byte createIfNecessary);
        [DllImport(CoreMedia)] private static extern int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(
            IntPtr format, IntPtr index, out IntPtr pointer, out nint size, out nint count, out int nalHeaderLength);
    }

    /// <summary>
    /// The calling convention and parameter list must match the native output callback that the
    /// session calls through the function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OutputCallback(
        IntPtr outputCallbackRefCon, IntPtr sourceFrameRefCon, int status, uint infoFlags, IntPtr sampleBuffer);
}
