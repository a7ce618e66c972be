namespace InstrumentStudio.Core.PanelStream;

/// <summary>An opened H.264 encoder: takes NV12 frames and hands back access units.</summary>
public interface IPanelEncoder : IDisposable
{
    EncoderIdentity Identity { get; }

    /// <summary>Below 0 when the encoder refused keyframe control.</summary>
    int KeyframeControlStatus { get; }

    /// <summary>Makes the next encoded frame a keyframe.</summary>
    void RequestKeyframe();

    void SetBitrate(int bitsPerSecond);

    /// <summary>Encodes one NV12 frame. False with an error when the frame could not be
    /// encoded; true with a null unit when the encoder produced nothing for it yet.</summary>
    bool TryEncode(ReadOnlySpan<byte> nv12, int width, int height, out EncodedAccessUnit? unit, out string? error);
}
