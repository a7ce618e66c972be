namespace InstrumentStudio.Core.PanelStream;

/// <summary>A NV12 picture. Carries sequence so the encoder can tell a new rendered frame from its own
/// repeat of the last one, which is not a new frame to encode.</summary>
public sealed class Nv12Picture
{
    public Nv12Picture(byte[] nv12, int width, int height, long sequence, bool keyframe)
    {
        Nv12 = nv12;
        Width = width;
        Height = height;
        Sequence = sequence;
        Keyframe = keyframe;
    }

    public byte[] Nv12 { get; }
    public int Width { get; }
    public int Height { get; }
    public long Sequence { get; }
    public bool Keyframe { get; }
}
