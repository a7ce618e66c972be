using System;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>The fixed geometry of a streamed panel.</summary>
public static class StreamFormats
{
    public const int Width = 1920;
    public const int Height = 1080;
    public const int FramesPerSecond = 30;
    public const int StartBitrate = 4_000_000;
    public const int MinBitrate = 500_000;
    public const int MaxBitrate = 12_000_000;
    public const string ProfileLevelId = "64001f";
    public const string Fmtp =
        "profile-level-id=64001f;packetization-mode=1;level-asymmetry-allowed=1";
    public const int PayloadType = 96;

    public static int Nv12Length(int width, int height) => width * height * 3 / 2;

    /// <summary>Refuse a panel size whose width or height is odd or below 2.</summary>
    public static void RequireEven(int width, int height)
    {
        if (width < 2 || height < 2 || (width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException($"A streamed panel is {width}x{height}. Width and height must be even and at least 2.");
        }
    }
}
