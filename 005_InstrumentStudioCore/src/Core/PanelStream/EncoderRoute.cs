namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Which encoder a picture goes to. The direct AMF path is preferred where it can be reached, then the Media
/// Foundation hardware encoder, then software.
/// </summary>
public static class EncoderRoute
{
    public const string Amf = "direct-amf";
    public const string MediaFoundation = "mf-hardware";
    public const string Software = "software";

    public const string VideoToolbox = "videotoolbox";
    public const string OpenH264 = "openh264";

    public static string Choose(bool amdGpu, bool amfPicture, bool mediaFoundationPicture) =>
        amdGpu && amfPicture ? Amf :
        mediaFoundationPicture ? MediaFoundation : Software;

    /// <summary>macOS uses the platform's own hardware encoder and Linux uses OpenH264. Elsewhere the result is
    /// null and the route is decided by <see cref="Choose"/>.</summary>
    public static string? ForPlatform(bool mac, bool linux) =>
        mac ? VideoToolbox : linux ? OpenH264 : null;
}
