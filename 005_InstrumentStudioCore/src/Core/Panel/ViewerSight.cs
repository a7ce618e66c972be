namespace InstrumentStudio.Core.Panel;

/// <summary>
/// What a viewer reports when it connects: the screen it is using.
///
/// One shape for every producer and consumer of the report.
/// </summary>
public sealed class ViewerSight
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>What every sizing reads: status bar and navigation bar excluded.</summary>
    public int UsableWidth { get; set; }
    public int UsableHeight { get; set; }
    /// <summary>The whole display size; orientation only.</summary>
    public int PhysicalWidth { get; set; }
    public int PhysicalHeight { get; set; }
    public int Rotation { get; set; }
    public int InsetLeft { get; set; }
    public int InsetTop { get; set; }
    public int InsetRight { get; set; }
    public int InsetBottom { get; set; }
    /// <summary>
    /// The viewer's best H.264 decode capability. Zero where the viewer knows nothing, so an
    /// absent value changes nothing rather than meaning 0x0.
    /// </summary>
    public int DecoderLong { get; set; }
    public int DecoderShort { get; set; }
    public int DecoderFps { get; set; }
    public float Density { get; set; } = 1f;
    /// <summary>The endpoint the viewer attached from, independent of its changeable screen name.</summary>
    public string Address { get; set; } = "";
}
