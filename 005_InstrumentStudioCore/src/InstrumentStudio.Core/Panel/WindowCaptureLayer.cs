using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// A window picture on a panel: the window it mirrors, remembered by process, class, size,
/// monitor and place so it can bond to that window again, the part of the window kept, and
/// where the picture sits in the panel's outer space.
/// </summary>
public sealed class WindowCaptureLayer
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>The capture's own name, shown in the capture list and while it waits.</summary>
    public string Name { get; set; } = "";

    /// <summary>The source window as it was when the capture attached to it.</summary>
    public string Title { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public string SourceMonitor { get; set; } = "";
    public int SourceX { get; set; }
    public int SourceY { get; set; }

    /// <summary>The window's position among the windows that match it, or -1 when unknown.</summary>
    public int SourceOrdinal { get; set; } = -1;

    /// <summary>Pixels cut from each edge of the source window.</summary>
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }

    /// <summary>Top-left of the picture's rectangle on the panel.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int Z { get; set; }

    /// <summary>Kept in the capture list but not on the panel.</summary>
    public bool Parked { get; set; }

    /// <summary>Drawn under every instrument, whatever its Z.</summary>
    public bool BehindInstruments { get; set; }

    /// <summary>Not moved, sized or pressed in the editor.</summary>
    public bool Locked { get; set; }

    /// <summary>The window the capture is bound to in this run; 0 while it waits.</summary>
    [JsonIgnore]
    public nint LiveHandle { get; set; }

    /// <summary>Whether the choice between several matching windows was already put to the user.</summary>
    [JsonIgnore]
    public bool ChoiceAsked { get; set; }

    /// <summary>Whether the windows that predate the panel have been sorted out.</summary>
    [JsonIgnore]
    public bool StartupSeeded { get; set; }

    /// <summary>Matching windows known to belong to someone else.</summary>
    [JsonIgnore]
    public HashSet<nint> SeenOthers { get; } = new();
}
