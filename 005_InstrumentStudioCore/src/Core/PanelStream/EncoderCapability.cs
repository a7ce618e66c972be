namespace InstrumentStudio.Core.PanelStream;

/// <summary>What an encoder is built on, kept apart from the encoder itself so the policy that trusts it can be
/// tested without a Media Foundation transform being present.</summary>
public sealed class EncoderIdentity
{
    public EncoderIdentity(string name, bool hardware, string backend, string? deviceUrl)
    {
        Name = name;
        Hardware = hardware;
        Backend = backend;
        DeviceUrl = deviceUrl ?? "";
    }

    public string Name { get; }

    /// <summary>
    /// Whether the encoder was reported as running on the adapter's own GPU.
    /// </summary>
    public bool Hardware { get; }

    public string Backend { get; }

    /// <summary>Empty when the found encoder runs from the process rather than from a GPU.</summary>
    public string DeviceUrl { get; }
}

/// <summary>One frame's encoded NALs, already split and already labelled as a keyframe.</summary>
public sealed class EncodedAccessUnit
{
    public EncodedAccessUnit(byte[] annexB, bool keyframe)
    {
        AnnexB = annexB;
        Keyframe = keyframe;
    }

    public byte[] AnnexB { get; }
    public bool Keyframe { get; }
}

/// <summary>An opened encoder, or the reason none was opened.</summary>
public readonly record struct EncoderOpenResult(IPanelEncoder? Encoder, string Error)
{
    public static EncoderOpenResult Fail(string error) => new(null, error);
}

/// <summary>
/// The rule that decides whether an encoder the platform reported is one the stream can report as hardware.
///
/// <para>
/// Media Foundation may hand back a software encoder where a hardware one was asked for, so only an encoder with
/// a hardware device URL, or one of the platform backends named here, passes.
/// </para>
/// </summary>
public static class HardwareEncoderPolicy
{
    public const string VideoToolboxBackend = "VideoToolbox";
    public const string OpenH264Backend = "OpenH264";

    /// <summary>Why an encoder must not be used to label a session hardware, or null when it may be.</summary>
    public static string? Reject(EncoderIdentity identity)
    {
        if (string.Equals(identity.Backend, VideoToolboxBackend, StringComparison.Ordinal))
        {
            return null;
        }
        if (string.Equals(identity.Backend, OpenH264Backend, StringComparison.Ordinal))
        {
            return null;
        }
        if (identity.Hardware && !string.IsNullOrWhiteSpace(identity.DeviceUrl))
        {
            return null;
        }
        string name = string.IsNullOrWhiteSpace(identity.Name) ? "unnamed encoder" : identity.Name;
        return $"Refusing '{name}' ({identity.Backend}). It has no Media Foundation hardware device URL, so it is not a hardware H.264 encoder.";
    }
}

/// <summary>
/// Counts the NV12 buffers allocated across every panel, so a worker that keeps allocating shows in one figure.
/// </summary>
public static class StreamAlloc
{
    private static int _nv12;

    public static int Nv12 => Volatile.Read(ref _nv12);

    public static void NoteNv12() => Interlocked.Increment(ref _nv12);

    /// <summary>The allocation report, which answers one question: whether the working set grows because
    /// something allocates per frame.</summary>
    public static string Line() => "nv12Buffers=" + Nv12;
}
