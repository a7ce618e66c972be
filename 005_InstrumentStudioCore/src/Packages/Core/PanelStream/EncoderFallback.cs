namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// The rules for choosing which H.264 encoder to open, kept apart from
/// Windows Media Foundation so they can be tested without hardware and so the
/// real encoder and its probe apply the SAME rules.
/// </summary>
public static class EncoderFallback
{
    /// <summary>The preferred encoder: any enumerated H.264 MFT (NVENC/AMF/QSV).</summary>
    public const string Hardware = "hardware";

    /// <summary>Media Foundation's own H.264 encoder on the CPU.</summary>
    public const string Software = "software";

    /// <summary>
    /// Whether this error is an encoder stall, the one failure worth retrying
    /// on another encoder.
    ///
    /// Deliberately narrow: any other error keeps the encoder that was chosen.
    /// </summary>
    public static bool IsStall(string? error)
    {
        if (string.IsNullOrEmpty(error)) return false;
        return error.Contains("TransformNeedInput", StringComparison.Ordinal)
            || error.Contains("TransformHaveOutput", StringComparison.Ordinal)
            || error.Contains("no output after", StringComparison.Ordinal);
    }

    /// <summary>
    /// What to do after an error: software is terminal, and a stall on a
    /// hardware encoder is the one worth opening again on the other path.
    /// </summary>
    public static string AfterFailure(string current, string? error)
    {
        if (current != Hardware || !IsStall(error)) return current;
        return Software;
    }

    /// <summary>
    /// The vendor behind an MFT's friendly name.
    /// </summary>
    public static string Vendor(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "unknown";
        string n = name.ToUpperInvariant();
        if (n.Contains("NVIDIA", StringComparison.Ordinal) || n.Contains("NVENC", StringComparison.Ordinal)) return "NVENC";
        if (n.Contains("AMD", StringComparison.Ordinal) || n.Contains("AMF", StringComparison.Ordinal)) return "AMF";
        if (n.Contains("INTEL", StringComparison.Ordinal) || n.Contains("QUICK SYNC", StringComparison.Ordinal)
            || n.Contains("QSV", StringComparison.Ordinal)) return "QSV";
        if (n.Contains("H264 ENCODER", StringComparison.Ordinal) || n.Contains("H.264 ENCODER", StringComparison.Ordinal))
            return "MS-H264";
        return "MFT";
    }
}

/// <summary>
/// What the writer has settled on across its open attempts.
/// </summary>
public sealed class EncoderChoice
{
    /// <summary>"hardware" or "software" — never the encoder's free-text name.</summary>
    public string Kind { get; private set; } = EncoderFallback.Hardware;

    /// <summary>How many times the choice moved to software.</summary>
    public int SoftwareOpens { get; private set; }

    public void UseSoftware() => Kind = EncoderFallback.Software;

    /// <summary>
    /// Records a failure and decides whether another attempt is worthwhile.
    /// Returns true when the encoder actually changed, so the caller retries.
    /// </summary>
    public bool Fail(string? error)
    {
        string next = EncoderFallback.AfterFailure(Kind, error);
        if (next == Kind) return false;
        Kind = next;
        SoftwareOpens++;
        return true;
    }
}

/// <summary>
/// Sample times for the H.264 encoder, in 100 ns units, from one constant
/// frame rate.
/// </summary>
public static class EncoderSampleClock
{
    /// <summary>100 ns units in one second.</summary>
    public const long HundredNsPerSecond = 10_000_000;

    /// <summary>
    /// The duration of one frame, in 100 ns units; a rate below one counts as one.
    /// </summary>
    public static long Duration(int framesPerSecond)
    {
        int fps = framesPerSecond < 1 ? 1 : framesPerSecond;
        return HundredNsPerSecond / fps;
    }

    /// <summary>
    /// When the given zero-based frame is presented. Linear ramp only:
    /// the recorder is a constant-rate recorder.
    /// </summary>
    public static long TimeAt(long frameIndex, int framesPerSecond)
    {
        if (frameIndex < 0) frameIndex = 0;
        return frameIndex * Duration(framesPerSecond);
    }

}

/// <summary>
/// The time and duration stamped on a frame, as one named record.
/// </summary>
public static class EncoderSampleTime
{
    public const long UnitsPerSecond = 10_000_000;

    /// <summary>
    /// The stamp for a frame at a frame rate, so no caller hand-writes
    /// the time and the duration as two arguments.
    /// </summary>
    public static Stamp At(int frame, int framesPerSecond) =>
        new(EncoderSampleClock.TimeAt(frame, framesPerSecond),
            EncoderSampleClock.Duration(framesPerSecond));

    /// <summary>
    /// The two stamps an H.264 sample carries: its time and its duration.
    /// </summary>
    public readonly record struct Stamp(long Time, long Duration);
}
