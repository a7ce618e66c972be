namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// The argument mapping between AMF's <c>AMFVariantStruct</c> property bag and Media Foundation's MFSample
/// attributes. Kept apart from the native calls so the mapping can be tested on a machine without an AMD GPU.
/// </summary>
public static class AmfPicture
{
    // AMF_VIDEO_ENCODER_USAGE_TYPE
    public const int UsageUltraLowLatency = 1;
    // AMF_VIDEO_ENCODER_PROFILE_ENUM
    public const int ProfileHigh = 100;
    // AMF_VIDEO_ENCODER_RATE_CONTROL
    public const int RateConstantQp = 0;
    public const int RateCbr = 1;
    // AMF_VIDEO_ENCODER_PICTURE_TYPE_IDR, the value that makes an output a keyframe. The named value is distinct
    // from `true`, so the picture type is what is set, not a boolean.
    public const int PictureTypeIdr = 2;

    /// <summary>
    /// Maps the Media Foundation rate control mode onto AMF's: any non-zero mode is constant QP at
    /// <paramref name="qp"/>, zero is CBR with the VBV buffer enabled.
    /// </summary>
    public static (int Rate, int Quality, bool Vbv) Rate(int mediaFoundationRate, int qp) =>
        mediaFoundationRate != 0
            ? (RateConstantQp, qp, false)
            : (RateCbr, 0, true);

    /// <summary>
    /// B-frames cost the hardware encoders an entire frame of latency, so none are allowed.
    /// </summary>
    public const int BFrames = 0;
}
