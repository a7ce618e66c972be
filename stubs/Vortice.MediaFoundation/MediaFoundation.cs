// A stand-in for Vortice.MediaFoundation, which NuGet here does not serve.
//
// It declares only the namespace, types and members that the stream library (008_stream) calls:
// MediaFoundationH264Encoder.cs, EncoderDxgi.cs and MfD3D11Input in PanelEncoders.cs. Every one of
// those calls sits behind a Windows check, so nothing here talks to Media Foundation: the factory
// functions and the members of the COM wrappers, which would need Windows, throw
// PlatformNotSupportedException, and the encoders report that they could not open. Constants,
// attribute keys and GUIDs carry their real documented values (mfapi.h, mftransform.h, mfobjects.h),
// and each wrapper class carries its real interface id, so comparisons and QueryInterface ids stay
// right. Replace this project with the real Vortice.MediaFoundation package to encode on Windows.

using System.Collections;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

internal static class StandIn
{
    internal const string Message =
        "Media Foundation is not available in this build: Vortice.MediaFoundation is a stand-in " +
        "(NuGet here does not serve the real package), so its Windows-only members are not implemented.";

    internal static PlatformNotSupportedException Fail() => new(Message);
}

// ---------------------------------------------------------------------------------------------
// Factory functions (mfapi.h)
// ---------------------------------------------------------------------------------------------

public static class MediaFactory
{
    /// <summary>MF_VERSION: MF_SDK_VERSION (0x0002) &lt;&lt; 16 | MF_API_VERSION (0x0070).</summary>
    public const int Version = 0x00020070;

    public static Result MFStartup(bool useLightVersion = false) => throw StandIn.Fail();

    public static IMFMediaType MFCreateMediaType() => throw StandIn.Fail();

    public static IMFSample MFCreateSample() => throw StandIn.Fail();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw StandIn.Fail();

    public static IMFMediaBuffer MFCreateAlignedMemoryBuffer(int maxLength, int alignment) => throw StandIn.Fail();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw StandIn.Fail();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear) =>
        throw StandIn.Fail();

    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) =>
        throw StandIn.Fail();
}

// ---------------------------------------------------------------------------------------------
// COM wrappers. Each carries its interface id; its members would call Media Foundation.
// ---------------------------------------------------------------------------------------------

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public void Set(Guid guidKey, uint value) => throw StandIn.Fail();
    public void Set(Guid guidKey, ulong value) => throw StandIn.Fail();
    public void Set(Guid guidKey, Guid value) => throw StandIn.Fail();
    public string GetString(Guid guidKey) => throw StandIn.Fail();
    public void DeleteItem(Guid guidKey) => throw StandIn.Fail();
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public class IMFActivate : IMFAttributes
{
    public IMFActivate(IntPtr nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw StandIn.Fail();
    public void ShutdownObject() => throw StandIn.Fail();
}

/// <summary>The activation objects MFTEnumEx returns; disposing it disposes each of them.</summary>
public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly List<IMFActivate> _list;

    internal IMFActivateCollection(IEnumerable<IMFActivate> items) => _list = new List<IMFActivate>(items);

    public IEnumerator<IMFActivate> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

    public void Dispose()
    {
        foreach (var item in _list) item.Dispose();
        _list.Clear();
    }
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public int CurrentLength
    {
        get => throw StandIn.Fail();
        set => throw StandIn.Fail();
    }

    public int MaxLength => throw StandIn.Fail();

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw StandIn.Fail();
    public void Unlock() => throw StandIn.Fail();
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Presentation time in 100-nanosecond units.</summary>
    public long SampleTime
    {
        get => throw StandIn.Fail();
        set => throw StandIn.Fail();
    }

    /// <summary>Duration in 100-nanosecond units.</summary>
    public long SampleDuration
    {
        get => throw StandIn.Fail();
        set => throw StandIn.Fail();
    }

    public int TotalLength => throw StandIn.Fail();

    public void AddBuffer(IMFMediaBuffer buffer) => throw StandIn.Fail();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw StandIn.Fail();
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(IntPtr nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType => throw StandIn.Fail();
    public Result Status => throw StandIn.Fail();
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>flags: 0 waits for an event, 1 (MF_EVENT_FLAG_NO_WAIT) does not.</summary>
    public IMFMediaEvent GetEvent(int flags) => throw StandIn.Fail();
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes => throw StandIn.Fail();

    public void SetInputType(int inputStreamId, IMFMediaType? type, int flags) => throw StandIn.Fail();
    public void SetOutputType(int outputStreamId, IMFMediaType? type, int flags) => throw StandIn.Fail();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw StandIn.Fail();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw StandIn.Fail();
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw StandIn.Fail();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw StandIn.Fail();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) =>
        throw StandIn.Fail();
}

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(IntPtr nativePtr) : base(nativePtr) { }

    public int ResetToken { get; set; }

    public Result ResetDevice(ComObject device) => throw StandIn.Fail();
}

// ---------------------------------------------------------------------------------------------
// Structures (mftransform.h, mfobjects.h)
// ---------------------------------------------------------------------------------------------

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    /// <summary>MFT_OUTPUT_STREAM_* flags; 0x100 is MFT_OUTPUT_STREAM_PROVIDES_SAMPLES.</summary>
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, with only the members the stream library sets and reads.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

// ---------------------------------------------------------------------------------------------
// Enumerations, with their documented values
// ---------------------------------------------------------------------------------------------

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    CommandFlush = 0x0,
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_ENUM_FLAG.</summary>
[Flags]
public enum MftEnumFlags
{
    Synchronous = 0x1,
    Hardware = 0x4,
    Local = 0x10,
    SortAndFilter = 0x40,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>MediaEventType.</summary>
public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

// ---------------------------------------------------------------------------------------------
// GUIDs
// ---------------------------------------------------------------------------------------------

/// <summary>Media type attributes (mfapi.h).</summary>
public static class MediaTypeAttributeKeys
{
    /// <summary>MF_MT_MAJOR_TYPE.</summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    /// <summary>MF_MT_SUBTYPE.</summary>
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    /// <summary>MF_MT_ALL_SAMPLES_INDEPENDENT.</summary>
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    /// <summary>MF_MT_FRAME_SIZE.</summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    /// <summary>MF_MT_FRAME_RATE.</summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    /// <summary>MF_MT_PIXEL_ASPECT_RATIO.</summary>
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    /// <summary>MF_MT_INTERLACE_MODE.</summary>
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    /// <summary>MF_MT_DEFAULT_STRIDE.</summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    /// <summary>MF_MT_VIDEO_NOMINAL_RANGE.</summary>
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    /// <summary>MF_MT_AVG_BITRATE.</summary>
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    /// <summary>MF_MT_MPEG2_PROFILE.</summary>
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

/// <summary>Transform attributes (mftransform.h, mfapi.h).</summary>
public static class TransformAttributeKeys
{
    /// <summary>MF_TRANSFORM_ASYNC_UNLOCK.</summary>
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    /// <summary>MFT_FRIENDLY_NAME_Attribute.</summary>
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    /// <summary>MFT_ENUM_HARDWARE_URL_Attribute.</summary>
    public static readonly Guid MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
}

/// <summary>Major types (mfapi.h).</summary>
public static class MediaTypeGuids
{
    /// <summary>MFMediaType_Video ('vids').</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

/// <summary>MFT categories (mfapi.h).</summary>
public static class TransformCategoryGuids
{
    /// <summary>MFT_CATEGORY_VIDEO_ENCODER.</summary>
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

/// <summary>Video subtypes (mfapi.h).</summary>
public static class VideoFormatGuids
{
    /// <summary>The Media Foundation subtype for a FourCC: {fourcc-0000-0010-8000-00AA00389B71}.</summary>
    public static Guid FromFourCC(FourCC fourCC) =>
        new((uint)fourCC, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
}
