using System;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// One device in a panel. <see cref="Width"/> and <see cref="Height"/> are the <i>design</i> size,
/// the surface instruments are laid out and stored on, and they never follow whatever device
/// happens to connect.
///
/// What the viewer reported lives beside it in its own fields: the design is authored, the
/// report is information about a device.
/// </summary>
public sealed class TabletTarget
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Tablet";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public string Orientation { get; set; } = "landscape";
    public string? Address { get; set; }

    /// <summary>
    /// The name the device arrived under. Kept so a panel the user renamed is still recognisable
    /// as made for that device.
    /// </summary>
    public string? DeviceName { get; set; }

    /// <summary>
    /// The viewer's id at the far end, the key the controller arms the panel under. Saved so a
    /// restarted controller picks the device back up.
    /// </summary>
    public string? ViewerId { get; set; }

    /// <summary>
    /// The geometry the viewer reported the last time it connected with this tablet. Kept apart
    /// from the design size, which a report never overwrites.
    /// </summary>
    public int ReportedUsableWidth { get; set; }
    public int ReportedUsableHeight { get; set; }
    public int ReportedPhysicalWidth { get; set; }
    public int ReportedPhysicalHeight { get; set; }
    public int InsetLeft { get; set; }
    public int InsetTop { get; set; }
    public int InsetRight { get; set; }
    public int InsetBottom { get; set; }
    public float Density { get; set; }
    public int Rotation { get; set; }

    /// <summary>
    /// The stream size mode chosen for this tablet.
    /// </summary>
    public string? StreamSize { get; set; }

    /// <summary>
    /// The largest H.264 session the device's decoders admit, as the viewer measured it. Zero
    /// where nothing is known, so an older client changes nothing. Persisted so the picture can
    /// be sized to it as soon as the connection is made.
    /// </summary>
    public int DecoderLong { get; set; }
    public int DecoderShort { get; set; }
    public int DecoderFps { get; set; }
}
