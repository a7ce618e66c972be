namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Decides, from measurements, whether any encoder produced an access unit.
///
/// Named in one place so the probe's modes cannot disagree about what a
/// success or a failure means.
/// </summary>
public static class EncoderProbePlan
{
    /// <summary>
    /// How many inputs the probe submits before draining.
    /// </summary>
    public const int InputsBeforeDrain = 8;

    /// <summary>
    /// A byte count is a picture when it is above zero.
    /// </summary>
    public static bool IsPicture(int byteCount) => byteCount > 0;

    /// <summary>
    /// The process exit code: 0 when a picture was produced, 1 otherwise.
    /// </summary>
    public static int ExitCode(bool amdGpu, bool amfPicture, bool otherPicture)
    {
        // On an AMD GPU only the AMF encoder's picture counts.
        if (amdGpu) return amfPicture ? 0 : 1;
        return (amfPicture || otherPicture) ? 0 : 1;
    }

    /// <summary>
    /// The breakdown a verdict is reached from, in a form a capture can quote
    /// verbatim.
    ///
    /// <paramref name="latencyFrames"/> is negative when the encoder never
    /// reported a delay; that reads as "none", not as zero frames of delay.
    /// </summary>
    public static string Counters(int pictures, int bytes, int keys,
        int latencyFrames, int livePictures, int liveBytes, int liveKeys)
    {
        string latency = latencyFrames < 0 ? "none" : latencyFrames.ToString();
        return "pictures=" + pictures + " bytes=" + bytes + " keys=" + keys
            + " latency-frames=" + latency
            + " live=" + livePictures + "/" + liveBytes + "/" + liveKeys;
    }
}
