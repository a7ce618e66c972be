/*
 * Chooses an H.264 encoder for the running platform and, for the Windows Media Foundation encoder,
 * turns CPU-owned NV12 frames into Direct3D 11 surface samples. Open returns the VideoToolbox
 * result on macOS and the OpenH264 result on Linux. Elsewhere it tries direct AMF, then the
 * hardware MFT, then the software MFT, and logs each choice or skip through StreamLog.
 * MfD3D11Input is built by TryAttach, which gives its DXGI device manager to a transform. After
 * that, each CreateSample copies a frame into a new GPU texture, using a reusable staging texture
 * or a direct subresource update. The instance owns its device, context, manager and staging
 * texture until Dispose.
 */
using System.Runtime.InteropServices;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

/// <summary>Picks the platform H.264 encoder.</summary>
public static class PanelEncoders
{
    /// <summary>Skips direct AMF and the Windows hardware H.264 MFT.</summary>
    public static bool ForceSoftware { get; set; }
    /// <summary>Opens only the Windows hardware H.264 MFT.</summary>
    public static EncoderOpenResult OpenHardware(int width, int height, int framesPerSecond, int bitrate) =>
        MediaFoundationH264Encoder.OpenHardware(width, height, framesPerSecond, bitrate);
    /// <summary>Opens only the Windows software H.264 MFT.</summary>
    public static EncoderOpenResult OpenSoftware(int width, int height, int framesPerSecond, int bitrate) =>
        MediaFoundationH264Encoder.OpenSoftware(width, height, framesPerSecond, bitrate);
    /// <summary>
    /// macOS and Linux return their single encoder's result as is, with no fallback, and log only
    /// on success. On other systems ForceSoftware decides whether AMF and the hardware MFT are
    /// tried before the software MFT.
    /// </summary>
    public static EncoderOpenResult Open(int width, int height, int framesPerSecond, int bitrate)
    {
        if (OperatingSystem.IsMacOS())
        {
            var result = VideoToolboxH264Encoder.Open(width, height, framesPerSecond, bitrate);
            if (result.Encoder is not null)
                StreamLog.Note("encoder-choice videotoolbox name=" + result.Encoder.Identity.Name);
            return result;
        }
        if (OperatingSystem.IsLinux())
        {
            var result = OpenH264Encoder.Open(width, height, framesPerSecond, bitrate);
            if (result.Encoder is not null)
                StreamLog.Note("encoder-choice openh264 name=" + result.Encoder.Identity.Name);
            return result;
        }
        if (!ForceSoftware)
        {
            // A failed AMF result is dropped without a further note here, because TryAmf has
            // already logged its own skip reason.
            var amf = TryAmf(width, height, framesPerSecond, bitrate);
            if (amf.Encoder is not null)
                return amf;
            var hardware = OpenHardware(width, height, framesPerSecond, bitrate);
            if (hardware.Encoder is not null)
            {
                StreamLog.Note("encoder-choice mf-hardware name=" + hardware.Encoder.Identity.Name + " reason=AMF was not used");
                return hardware;
            }
            StreamLog.Note("encoder-skip mf-hardware reason=" + (hardware.Error ?? "no picture"));
            // On a system that is neither macOS, Linux nor Windows, the hardware failure is
            // returned and the software MFT is never tried.
            if (!OperatingSystem.IsWindows())
                return hardware;
        }
        else
        {
            // With ForceSoftware set, both AMF and the hardware MFT are skipped, but only the AMF
            // skip is logged.
            StreamLog.Note("encoder-skip amf reason=software forced");
        }
        var software = OpenSoftware(width, height, framesPerSecond, bitrate);
        if (software.Encoder is not null)
        {
            StreamLog.Note("encoder-choice software name=" + software.Encoder.Identity.Name + " reason=hardware produced no picture");
            return software;
        }
        StreamLog.Note("encoder-skip software reason=" + (software.Error ?? "unavailable"));
        // When software.Error is null, the message ends with "unavailable." as the final text.
        return EncoderOpenResult.Fail("Software encoder fallback failed: " + (software.Error ?? "unavailable."));
    }
    /// <summary>
    /// Returns a Fail result instead of throwing on every path: non-Windows systems, no adapter
    /// picked, TryOpen failing, or any exception from adapter listing or opening.
    /// </summary>
    private static EncoderOpenResult TryAmf(int width, int height, int framesPerSecond, int bitrate)
    {
        if (!OperatingSystem.IsWindows())
        {
            StreamLog.Note("encoder-skip amf reason=not Windows");
            return EncoderOpenResult.Fail("not Windows");
        }
        try
        {
            var gpu = EncoderGpuChoice.Pick(EncoderDxgi.ListAdapters(null));
            // Anything other than an EncoderGpu from Pick, including null, ends the AMF attempt
            // before an encoder is opened.
            if (gpu is not EncoderGpu adapter)
            {
                StreamLog.Note("encoder-skip amf reason=no AMD adapter");
                return EncoderOpenResult.Fail("no AMD adapter");
            }
            StreamLog.Note("encoder-try amf name=" + adapter.Name + " luid=" + EncoderDxgi.LuidText(adapter.Luid));
            var opened = AmfH264Encoder.TryOpen(adapter, width, height, framesPerSecond, bitrate);
            if (opened.Encoder is not null)
            {
                StreamLog.Note("encoder-choice direct-amf vendor=AMF name=" + adapter.Name + " reason=driver runtime produced a picture");
                return opened;
            }
            StreamLog.Note("encoder-skip amf reason=" + (opened.Error ?? "no picture"));
            return opened;
        }
        catch (Exception ex)
        {
            StreamLog.Note("encoder-skip amf reason=" + ex.GetType().Name + " " + ex.Message);
            return EncoderOpenResult.Fail(ex.Message);
        }
    }
}

/// <summary>
/// A tiny Direct3D device that converts CPU-owned NV12 frames into a surface that the Windows
/// H.264 encoder MFT will accept.
/// </summary>
internal sealed class MfD3D11Input : IDisposable
{
    /// <summary>
    /// Passed as the riid argument of MFCreateDXGISurfaceBuffer when a texture is wrapped in a
    /// media buffer.
    /// </summary>
    private static readonly Guid Texture2DId = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private readonly Vortice.Direct3D11.ID3D11Device _device;
    private readonly Vortice.Direct3D11.ID3D11DeviceContext _context;
    private readonly Vortice.MediaFoundation.IMFDXGIDeviceManager _manager;
    /// <summary>
    /// Bind flags that the probe in TryAttach succeeded with; every encoder texture created later
    /// reuses them.
    /// </summary>
    private readonly Vortice.Direct3D11.BindFlags _bind;
    /// <summary>
    /// CPU-writable staging texture reused while the frame size stays the same. It is null when
    /// creation failed, and Upload then falls back to UpdatePacked.
    /// </summary>
    private Vortice.Direct3D11.ID3D11Texture2D? _staging;
    private int _width;
    private int _height;
    private bool _disposed;
    private MfD3D11Input(Vortice.Direct3D11.ID3D11Device device,
        Vortice.Direct3D11.ID3D11DeviceContext context,
        Vortice.MediaFoundation.IMFDXGIDeviceManager manager,
        Vortice.Direct3D11.BindFlags bind)
    {
        _device = device;
        _context = context;
        _manager = manager;
        _bind = bind;
    }
    /// <summary>
    /// Returns null with a reason in note instead of throwing. Only after a device, a
    /// multithread-protected context, a DXGI manager and a working NV12 texture all exist is the
    /// manager handed to the transform.
    /// </summary>
    public static MfD3D11Input? TryAttach(Vortice.MediaFoundation.IMFTransform transform,
        int width, int height, out string note)
    {
        note = "not-attached";
        if (!OperatingSystem.IsWindows()) { note = "not-windows"; return null; }
        Vortice.Direct3D11.ID3D11Device? device = null;
        Vortice.Direct3D11.ID3D11DeviceContext? context = null;
        Vortice.MediaFoundation.IMFDXGIDeviceManager? manager = null;
        try
        {
            var flags = Vortice.Direct3D11.DeviceCreationFlags.BgraSupport
                | Vortice.Direct3D11.DeviceCreationFlags.VideoSupport;
            Vortice.Direct3D11.D3D11.D3D11CreateDevice(null,
                Vortice.Direct3D.DriverType.Hardware, flags,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 },
                out device, out _, out context);
            if (device is null || context is null) { note = "device-failed"; return null; }
            // The transform can use the device on its own threads while this class drives the
            // immediate context, so the context is made multithread protected first.
            using (var multithread = device.QueryInterface<Vortice.Direct3D11.ID3D11Multithread>())
                multithread.SetMultithreadProtected(true);
            manager = Vortice.MediaFoundation.MediaFactory.MFCreateDXGIDeviceManager();
            manager.ResetDevice(device);
            // The probe texture only proves that NV12 textures can be created and selects the bind
            // flags. It is released at once.
            var probe = TryTexture(device, width, height, out var bind, out var probeError);
            if (probe is null) { note = "texture-failed " + probeError; return null; }
            probe.Dispose();
            transform.ProcessMessage(Vortice.MediaFoundation.TMessageType.SetD3DManager, (nuint)manager.NativePointer);
            note = "attached bind=" + bind + " surfaces=gpu";
            var input = new MfD3D11Input(device, context, manager, bind);
            // Clearing the locals moves ownership to the new instance, so the finally block
            // disposes objects only on an early return or an exception.
            device = null; context = null; manager = null;
            return input;
        }
        catch (Exception ex)
        {
            note = "failed hr=" + ex.HResult.ToString("X8") + " " + ex.Message;
            return null;
        }
        finally
        {
            manager?.Dispose();
            context?.Dispose();
            device?.Dispose();
        }
    }
    /// <summary>
    /// Each call creates a fresh default-usage texture. The local texture and buffer references are
    /// released here, and the returned sample belongs to the caller.
    /// </summary>
    public Vortice.MediaFoundation.IMFSample CreateSample(ReadOnlySpan<byte> nv12, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var texture = CreateEncoderTexture(width, height);
        try
        {
            if (!Upload(texture, nv12, width, height))
                throw new InvalidOperationException("The NV12 frame could not be copied onto a Direct3D surface.");
            var buffer = Vortice.MediaFoundation.MediaFactory.MFCreateDXGISurfaceBuffer(
                Texture2DId, texture, 0, false);
            var sample = Vortice.MediaFoundation.MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            // A failure to set the length is ignored, so the sample is still returned.
            try { buffer.CurrentLength = StreamFormats.Nv12Length(width, height); }
            catch { }
            buffer.Dispose();
            return sample;
        }
        finally { texture.Dispose(); }
    }
    /// <summary>
    /// The staging texture is recreated whenever width or height differs from the last frame. If
    /// mapping it works, the GPU copies it into the target; otherwise the frame goes through
    /// UpdatePacked.
    /// </summary>
    private bool Upload(Vortice.Direct3D11.ID3D11Texture2D target, ReadOnlySpan<byte> nv12, int width, int height)
    {
        if (_staging is null || _width != width || _height != height)
        {
            _staging?.Dispose();
            _staging = TryStaging(width, height);
            _width = width;
            _height = height;
        }
        if (_staging is not null && MapCopy(_staging, nv12, width, height))
        {
            _context.CopyResource(target, _staging);
            return true;
        }
        return UpdatePacked(target, nv12, width, height);
    }
    /// <summary>
    /// Returns false when Map throws, when the row pitch is narrower than the width, or when the
    /// mapped pointer is null. Unmap is attempted in every case and its errors are swallowed.
    /// </summary>
    private unsafe bool MapCopy(Vortice.Direct3D11.ID3D11Texture2D staging, ReadOnlySpan<byte> nv12, int width, int height)
    {
        Vortice.Direct3D11.MappedSubresource mapped = default;
        try
        {
            mapped = _context.Map(staging, 0, Vortice.Direct3D11.MapMode.Write);
            int pitch = (int)mapped.RowPitch;
            // A pitch below the width cannot hold one row of luma bytes, so the copy is refused
            // and the caller falls back.
            if (pitch < width || mapped.DataPointer == nint.Zero) return false;
            EncoderDxgi.CopyNv12(nv12, width, height, mapped);
            return true;
        }
        catch { return false; }
        finally
        {
            try { _context.Unmap(staging, 0); } catch { }
        }
    }
    /// <summary>
    /// Treats the span as tightly packed, with a row pitch equal to the width and a depth pitch of
    /// width*height. For example, 1280x720 gives a row pitch of 1280 and a depth pitch of 921600.
    /// </summary>
    private unsafe bool UpdatePacked(Vortice.Direct3D11.ID3D11Texture2D target, ReadOnlySpan<byte> nv12, int width, int height)
    {
        try
        {
            // Pins the span so its address stays fixed while it is passed to the native update
            // call.
            fixed (byte* p = &nv12.GetPinnableReference())
            {
                _context.UpdateSubresource(target, 0, null, (nint)p, (uint)width, (uint)(width * height));
            }
            return true;
        }
        catch { return false; }
    }
    private Vortice.Direct3D11.ID3D11Texture2D CreateEncoderTexture(int width, int height)
    {
        var desc = Describe(width, height, _bind, Vortice.Direct3D11.ResourceUsage.Default,
            Vortice.Direct3D11.CpuAccessFlags.None);
        return _device.CreateTexture2D(desc);
    }
    private Vortice.Direct3D11.ID3D11Texture2D? TryStaging(int width, int height)
    {
        try
        {
            var desc = Describe(width, height, Vortice.Direct3D11.BindFlags.None, Vortice.Direct3D11.ResourceUsage.Staging,
                Vortice.Direct3D11.CpuAccessFlags.Write);
            return _device.CreateTexture2D(desc);
        }
        catch { return null; }
    }
    /// <summary>
    /// Tries the bind combinations in order and returns the first texture that creates. On total
    /// failure, error names the last combination that failed and its HRESULT, and bind is None.
    /// </summary>
    private static Vortice.Direct3D11.ID3D11Texture2D? TryTexture(Vortice.Direct3D11.ID3D11Device device,
        int width, int height, out Vortice.Direct3D11.BindFlags bind, out string error)
    {
        var binds = new[]
        {
            Vortice.Direct3D11.BindFlags.RenderTarget | Vortice.Direct3D11.BindFlags.ShaderResource,
            Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.VideoEncoder,
            Vortice.Direct3D11.BindFlags.ShaderResource,
            Vortice.Direct3D11.BindFlags.RenderTarget
        };
        string? last = null;
        foreach (var candidate in binds)
        {
            try
            {
                var texture = device.CreateTexture2D(Describe(width, height, candidate,
                    Vortice.Direct3D11.ResourceUsage.Default, Vortice.Direct3D11.CpuAccessFlags.None));
                bind = candidate;
                error = "";
                return texture;
            }
            catch (Exception ex) { last = candidate + " hr=" + ex.HResult.ToString("X8"); }
        }
        bind = Vortice.Direct3D11.BindFlags.None; error = last ?? "no NV12 texture"; return null;
    }
    /// <summary>
    /// Describes a single-mip, single-slice NV12 texture with one sample and quality 0, so there is
    /// no multisampling.
    /// </summary>
    private static Vortice.Direct3D11.Texture2DDescription Describe(int width, int height,
        Vortice.Direct3D11.BindFlags bind, Vortice.Direct3D11.ResourceUsage usage,
        Vortice.Direct3D11.CpuAccessFlags cpu)
    {
        return new Vortice.Direct3D11.Texture2DDescription(Vortice.DXGI.Format.NV12, (uint)width, (uint)height,
            1, 1, bind, usage, cpu, 1, 0, Vortice.Direct3D11.ResourceOptionFlags.None);
    }
    /// <summary>
    /// Safe to call more than once. It releases the staging texture, then the manager, context and
    /// device, and swallows each exception so one failure does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _staging?.Dispose(); } catch { }
        try { _manager.Dispose(); } catch { }
        try { _context.Dispose(); } catch { }
        try { _device.Dispose(); } catch { }
    }
}
