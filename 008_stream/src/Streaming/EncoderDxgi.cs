/*
 * Creates a Direct3D 11 device on a chosen graphics adapter, registers it with a Media Foundation
 * DXGI device manager, and uploads NV12 frames from CPU memory into GPU textures for an encoder.
 * TryCreate picks an adapter (by packed LUID, then by vendor, then the system default), builds the
 * device, probes a bind mode that NV12 textures accept, and hands ownership of the device, context
 * and manager to a new EncoderDxgi. Frames then go through UploadNv12, which writes into one
 * staging texture and copies it into a ring of eight pooled textures, or through CreateSample,
 * which builds fresh textures per call. ListAdapters reports every adapter for selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using SharpGen.Runtime;

namespace Veltevik.Stream;

// One NV12 texture on the GPU.
internal sealed class GpuNv12(Vortice.Direct3D11.ID3D11Texture2D texture, bool shared) : IDisposable
{
    public ID3D11Texture2D Texture { get; } = texture;
    public bool Shared { get; } = shared;
    public IntPtr Pointer => Texture.NativePointer;
    /// <summary>
    /// When set, Dispose leaves the texture alive; pooled textures use this so that a caller
    /// disposing a returned GpuNv12 cannot destroy a texture the pool still owns.
    /// </summary>
    public bool Keep { get; init; }
    public void Dispose()
    {
        if (!Keep) Texture.Dispose();
    }
}

// The shared D3D11 device and the NV12 upload path.
internal sealed class EncoderDxgi : IDisposable
{
    public static readonly Guid AdapterLuid = new("1d39518c-e220-4da8-a07f-ba172552d6b1");

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly BindFlags _bind;
    /// <summary>
    /// Ring of eight shared NV12 textures sized _poolW by _poolH; _poolAt counts uploads and
    /// _lastSlot is the slot the most recent upload wrote.
    /// </summary>
    private readonly List<GpuNv12> _pool = [];
    private ID3D11Texture2D? _staging;
    private int _poolAt, _lastSlot, _poolW, _poolH;
    private bool _disposed;
    /// <summary>
    /// Makes the mapped pitch line in CreateSample appear once per instance rather than once per
    /// frame.
    /// </summary>
    private bool _loggedMap;

    private EncoderDxgi(ID3D11Device device, ID3D11DeviceContext context, IMFDXGIDeviceManager manager, BindFlags bind, string adapterName)
    {
        _device = device;
        _context = context;
        Manager = manager;
        _bind = bind;
        AdapterName = adapterName;
    }

    public IMFDXGIDeviceManager Manager { get; }
    public string AdapterName { get; }
    public uint InputBindFlags => (uint)_bind;

    public static InstrumentStudio.Core.PanelStream.EncoderGpu[] ListAdapters(Action<string>? note = null)
    {
        // Sends each line to the caller's callback when one is given, otherwise to the stream log.
        void say(string line)
        {
            if (note is null) StreamLog.Note(line);
            else note(line);
        }

        var list = new List<InstrumentStudio.Core.PanelStream.EncoderGpu>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Enumeration stops at the first index the factory rejects, so the list holds the
            // adapters found before that, at most 32; an exception on one adapter is logged and
            // the next index is still tried.
            for (int i = 0; i < 32; i++)
            {
                IDXGIAdapter1? adapter = null;
                try
                {
                    if (factory.EnumAdapters1((uint)i, out adapter).Failure) break;
                    list.Add(ReadAdapter(adapter, i, say));
                }
                catch (Exception x) { say($"encoder-adapter index={i} hr={x.HResult:X8} {x.GetType().Name} {x.Message}"); }
                finally { adapter?.Dispose(); }
            }
        }
        catch (Exception x) { say($"encode-probe adapters hr={x.HResult:X8} {x.GetType().Name} {x.Message}"); }
        return list.ToArray();
    }

    private static InstrumentStudio.Core.PanelStream.EncoderGpu ReadAdapter(IDXGIAdapter1 adapter, int index, Action<string> say)
    {
        // Defaults stand in for any part that fails to read, so an adapter whose name or
        // description throws still appears in the list with an empty name or zero ids.
        string name = "";
        uint vendor = 0, device = 0;
        ulong luid = 0;
        long memory = 0;
        try { name = AdapterTitle(adapter); }
        catch (Exception x) { say($"encoder-adapter index={index} name hr={x.HResult:X8} {x.Message}"); }
        try
        {
            var desc = adapter.Description1;
            vendor = desc.VendorId;
            device = desc.DeviceId;
            luid = InstrumentStudio.Core.PanelStream.EncoderGpuChoice.PackLuid(desc.Luid.HighPart, desc.Luid.LowPart);
            memory = EncoderGpuReadMemory((nuint)desc.DedicatedVideoMemory);
        }
        catch (Exception x) { say($"encoder-adapter index={index} desc hr={x.HResult:X8} {x.Message}"); }
        var gpu = new InstrumentStudio.Core.PanelStream.EncoderGpu(index, name, vendor, device, luid, memory);
        say($"encoder-adapter index={gpu.Index} vendor={gpu.VendorId:X4} device={gpu.DeviceId:X4} memory={gpu.MemoryBytes} luid={LuidText(gpu.Luid)} name={gpu.Name}");
        return gpu;
    }

    private static long EncoderGpuReadMemory(nuint bytes) => InstrumentStudio.Core.PanelStream.EncoderGpuChoice.VideoMemory((ulong)bytes);

    public static EncoderDxgi? TryCreate(ulong? luid, uint? vendorId, int width, int height, bool needTexture, out string error,
        bool requireLuid = false)
    {
        error = "";
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        IMFDXGIDeviceManager? manager = null;
        try
        {
            string name = "default";
            IDXGIAdapter1? adapter = null;
            try
            {
                // Selection order: a given LUID wins, then a vendor id, then the default adapter.
                // With requireLuid a missing LUID fails outright instead of falling back.
                if (luid is { } want)
                {
                    adapter = FindAdapter(want);
                    if (adapter is null && requireLuid)
                    {
                        error = $"adapter luid {LuidText(want)} not found";
                        StreamLog.Note($"encoder-d3d {error}");
                        return null;
                    }
                    if (adapter is null) StreamLog.Note($"encoder-d3d luid {LuidText(want)} not found, using the default adapter");
                    else name = AdapterTitle(adapter);
                }
                else if (vendorId is { } vendorWant)
                {
                    adapter = FindByVendor(vendorWant);
                    if (adapter is null) StreamLog.Note($"encoder-d3d no adapter luid and vendor {vendorWant:X4} was not found, using the default adapter");
                    else { name = AdapterTitle(adapter); StreamLog.Note($"encoder-d3d no adapter luid, using vendor {vendorWant:X4} {name}"); }
                }
                else StreamLog.Note("encoder-d3d no adapter luid, using the default adapter");
                Vortice.Direct3D.FeatureLevel[] levels = [Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0];
                // Video support is requested first; if the driver refuses it, the device is
                // created again with only BGRA support.
                var made = CreateDevice(adapter, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, levels,
                    out device, out context);
                if (made.Failure)
                {
                    StreamLog.Note($"encoder-d3d video-support hr={Hex(made.Code)}, retrying without it");
                    made = CreateDevice(adapter, DeviceCreationFlags.BgraSupport, levels, out device, out context);
                }
                if (made.Failure || device is null || context is null)
                {
                    error = $"D3D11CreateDevice hr={Hex(made.Code)}";
                    device?.Dispose();
                    context?.Dispose();
                    return null;
                }
            }
            finally { adapter?.Dispose(); }
            // Multithread protection is attempted so the device context can be used from more than
            // one thread; a failure here is logged and setup continues.
            try
            {
                using var multithread = device.QueryInterface<ID3D11Multithread>();
                multithread.SetMultithreadProtected(true);
            }
            catch (Exception x) { StreamLog.Note($"encoder-d3d multithread hr={Hex(x.HResult)} {x.Message}"); }
            manager = MediaFactory.MFCreateDXGIDeviceManager();
            var reset = manager.ResetDevice(device);
            if (reset.Failure) { error = $"DXGI ResetDevice hr={Hex(reset.Code)}"; return null; }
            var bind = (BindFlags)0;
            // The bind probe runs only when textures will be uploaded; otherwise bind stays zero
            // and InputBindFlags reports 0.
            if (needTexture && !TryChooseBind(device, width, height, out bind, out error)) return null;
            StreamLog.Note($"encoder-d3d adapter={name} bind={bind}");
            var made2 = new EncoderDxgi(device, context, manager, bind, name);
            // Clearing the locals transfers ownership to the new instance, so the finally block
            // below disposes only objects left over from a failed path.
            device = null;
            context = null;
            manager = null;
            return made2;
        }
        catch (Exception x) { error = $"D3D11 setup hr={Hex(x.HResult)} {x.Message}"; return null; }
        finally { manager?.Dispose(); context?.Dispose(); device?.Dispose(); }
    }

    /// <summary>
    /// Builds a new staging texture and a new GPU texture on every call, without the pool; the
    /// staging copy is flushed before the GPU texture is wrapped in a DXGI surface buffer and
    /// placed in a fresh sample.
    /// </summary>
    public IMFSample CreateSample(ReadOnlySpan<byte> nv12, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var desc = Texture(width, height, _bind, ResourceUsage.Default, 0);
        var staging = Texture(width, height, 0, ResourceUsage.Staging, CpuAccessFlags.Write);
        using var upload = _device.CreateTexture2D(staging);
        var mapped = _context.Map(upload, 0, MapMode.Write, Vortice.Direct3D11.MapFlags.None);
        try
        {
            if (!_loggedMap)
            {
                _loggedMap = true;
                StreamLog.Note($"encoder-nv12 {width}x{height} pitch={mapped.RowPitch} depth={mapped.DepthPitch}");
            }
            CopyNv12(nv12, width, height, mapped);
        }
        finally { _context.Unmap(upload, 0); }
        using var gpu = _device.CreateTexture2D(desc);
        _context.CopyResource(gpu, upload);
        _context.Flush();
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, gpu, 0, false);
        // The surface buffer is marked as fully filled so the sample reports the whole texture as
        // valid data.
        buffer.CurrentLength = buffer.MaxLength;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        return sample;
    }

    public IntPtr DevicePointer => _device.NativePointer;
    public int LastSlot => _lastSlot;

    /// <summary>
    /// A returned texture belongs to the pool and is overwritten when its slot comes round again:
    /// with eight slots, the 1st and 9th uploads both land in slot 0.
    /// </summary>
    public GpuNv12? UploadNv12(ReadOnlySpan<byte> nv12, int width, int height, out string error)
    {
        error = "";
        if (!EnsurePool(width, height, out error)) return null;
        _lastSlot = _poolAt % _pool.Count;
        _poolAt++;
        var output = _pool[_lastSlot];
        try
        {
            var mapped = _context.Map(_staging!, 0, MapMode.Write, Vortice.Direct3D11.MapFlags.None);
            try { CopyNv12(nv12, width, height, mapped); }
            finally { _context.Unmap(_staging!, 0); }
            _context.CopyResource(output.Texture, _staging!);
            return output;
        }
        catch (Exception x)
        {
            error = $"NV12 copy hr={Hex(x.HResult)}";
            StreamLog.Note($"encoder-d3d {error} {x.Message}");
            return null;
        }
    }

    /// <summary>
    /// The pool is reused only when all eight textures exist at the same size and the staging
    /// texture is present; any other state, including a partly built pool after a failure, is torn
    /// down and rebuilt.
    /// </summary>
    private bool EnsurePool(int width, int height, out string error)
    {
        error = "";
        if (_pool.Count == 8 && _poolW == width && _poolH == height && _staging is not null) return true;
        // Pool textures are disposed through their Texture directly because GpuNv12.Dispose skips
        // them while Keep is set; each release is paired with the count taken when it was created.
        foreach (var make in _pool) { make.Texture.Dispose(); EncoderCounts.ReleaseTexture(); }
        _pool.Clear();
        if (_staging is not null) { _staging.Dispose(); EncoderCounts.ReleaseTexture(); }
        _staging = null;
        _poolW = width;
        _poolH = height;
        try
        {
            var staging = Texture(width, height, 0, ResourceUsage.Staging, CpuAccessFlags.Write);
            _staging = _device.CreateTexture2D(staging);
            EncoderCounts.Texture();
            var shared = Texture(width, height, _bind, ResourceUsage.Default, 0);
            // Pool textures are created with the shared flag, unlike the staging texture, which
            // the CPU writes and which is only copied from.
            shared.MiscFlags = ResourceOptionFlags.Shared;
            for (int i = 0; i < 8; i++)
            {
                _pool.Add(new GpuNv12(_device.CreateTexture2D(shared), true) { Keep = true });
                EncoderCounts.Texture();
            }
            return true;
        }
        catch (Exception x)
        {
            error = $"NV12 pool hr={Hex(x.HResult)}";
            StreamLog.Note($"encoder-d3d {error} {x.Message}");
            return false;
        }
    }

    /// <summary>
    /// Calling it again does nothing. Pooled and staging textures are released before the manager,
    /// context and device that created them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var make in _pool) { make.Texture.Dispose(); EncoderCounts.ReleaseTexture(); }
        _pool.Clear();
        if (_staging is not null) { _staging.Dispose(); EncoderCounts.ReleaseTexture(); }
        Manager.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Probes by creating a throwaway NV12 texture with each candidate, video-encoder binding first
    /// and then render target plus shader resource; the first that succeeds is kept. If both fail,
    /// error holds the second failure.
    /// </summary>
    private static bool TryChooseBind(ID3D11Device device, int width, int height, out BindFlags bind, out string error)
    {
        error = "";
        BindFlags[] candidates = [BindFlags.VideoEncoder, BindFlags.RenderTarget | BindFlags.ShaderResource];
        foreach (var option in candidates)
        {
            try
            {
                using var texture = device.CreateTexture2D(Texture(width, height, option, ResourceUsage.Default, 0));
                bind = option;
                return true;
            }
            catch (Exception x)
            {
                StreamLog.Note($"encoder-texture bind={option} hr={Hex(x.HResult)} {x.Message}");
                error = $"NV12 texture bind={option} hr={Hex(x.HResult)}";
            }
        }
        bind = 0;
        return false;
    }

    /// <summary>
    /// Single-mip, single-slice, unsampled NV12 description shared by the staging, pooled and probe
    /// textures.
    /// </summary>
    private static Texture2DDescription Texture(int width, int height, BindFlags bind, ResourceUsage usage, CpuAccessFlags cpu) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = Format.NV12,
        SampleDescription = new SampleDescription(1, 0),
        Usage = usage,
        BindFlags = bind,
        CPUAccessFlags = cpu,
        MiscFlags = ResourceOptionFlags.None,
    };

    internal static unsafe void CopyNv12(ReadOnlySpan<byte> src, int width, int height, MappedSubresource mapped)
    {
        int rowPitch = (int)mapped.RowPitch;
        int depthPitch = (int)mapped.DepthPitch;
        var layout = Nv12Map.Plan(width, height, rowPitch, depthPitch);
        // Bytes the mapped region must cover: the chroma offset from the plan plus one pitch-wide
        // row for each chroma row. For a 1920x1080 frame that is the offset plus rowPitch times
        // 540; checked arithmetic throws rather than wrapping on very large sizes.
        int need = checked(layout.ChromaOffset + rowPitch * (height / 2));
        if (mapped.DataPointer == IntPtr.Zero) throw new InvalidOperationException("NV12 map has no pointer.");
        // The driver hands back a buffer whose length is implied by its pitch, not by the arguments;
        // the span is therefore measured from it, not taken as width*height*3/2.
        var dest = new Span<byte>((void*)mapped.DataPointer, need);
        Nv12Map.Copy(src, width, height, dest, rowPitch, depthPitch);
    }

    /// <summary>
    /// A null description becomes empty; surrounding whitespace is trimmed, then trailing NUL
    /// characters are removed.
    /// </summary>
    private static string AdapterTitle(IDXGIAdapter1 adapter) => (adapter.Description1.Description ?? "").Trim().TrimEnd('\0');

    /// <summary>
    /// Returns the first adapter with a matching vendor id, which the caller then owns; every
    /// non-matching adapter is disposed before moving on, and null is returned once enumeration
    /// fails.
    /// </summary>
    private static IDXGIAdapter1? FindByVendor(uint vendorId)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        uint adapterIndex = 0;
        while (true)
        {
            var result = factory.EnumAdapters1(adapterIndex, out var candidate);
            if (result.Failure) return null;
            if (candidate.Description1.VendorId == vendorId) return candidate;
            candidate.Dispose();
            adapterIndex++;
        }
    }

    private static IDXGIAdapter1? FindAdapter(ulong packed)
    {
        // The packed value keeps the LUID's low part in its low 32 bits and the signed high part
        // in its upper 32 bits; 0x00000001_0000ABCD splits into low 0x0000ABCD and high 1.
        uint lowPart = (uint)packed;
        int highPart = unchecked((int)(uint)(packed >> 32));
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        uint index = 0;
        while (true)
        {
            var result = factory.EnumAdapters1(index, out var candidate);
            if (result.Failure) return null;
            var luid = candidate.Description1.Luid;
            if (luid.LowPart == lowPart && luid.HighPart == highPart) return candidate;
            candidate.Dispose();
            index++;
        }
    }

    private static Result CreateDevice(IDXGIAdapter1? adapter, DeviceCreationFlags flags, Vortice.Direct3D.FeatureLevel[] levels,
        out ID3D11Device? device, out ID3D11DeviceContext? context)
    {
        ID3D11Device? madeDevice;
        ID3D11DeviceContext? madeContext;
        // Without an adapter the hardware driver type picks the default device; with an explicit
        // adapter D3D11 requires the Unknown driver type.
        var result = adapter is null
            ? D3D11.D3D11CreateDevice(IntPtr.Zero, Vortice.Direct3D.DriverType.Hardware, flags, levels, out madeDevice, out madeContext)
            : D3D11.D3D11CreateDevice(adapter, Vortice.Direct3D.DriverType.Unknown, flags, levels, out madeDevice, out madeContext);
        device = result.Failure ? null : madeDevice;
        context = result.Failure ? null : madeContext;
        // On failure any partly created objects are released and both outputs are null, so callers
        // only need to check the result.
        if (result.Failure) { madeDevice?.Dispose(); madeContext?.Dispose(); }
        return result;
    }

    /// <summary>
    /// Prints the low part, then the high part, each as eight hex digits, matching the split used
    /// in FindAdapter.
    /// </summary>
    internal static string LuidText(ulong packed) => $"{(uint)packed:X8}:{(int)(packed >> 32):X8}";
    private static string Hex(int hr) => hr.ToString("X8");
}
