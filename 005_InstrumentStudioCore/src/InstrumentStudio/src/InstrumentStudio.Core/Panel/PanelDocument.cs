using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// A panel file: its header, display and hardware settings, sim binding,
/// instruments, tray, aircraft rules, window captures and tablets.
/// </summary>
public sealed class PanelDocument
{
    public string? CopiedFrom { get; set; }

    /// <summary>Aircraft rules routing a loaded aircraft to this panel. Aircraft is file patterns (case-insensitive, * and ?); Label is the friendly wording.</summary>
    [JsonPropertyName("MATCH")]
    public List<PanelMatch>? Match { get; set; }

    /// <summary>
    /// What the panel's own '* Auto - pick a panel' branch resolves to:
    /// "start" - this panel always opens when Auto is picked; absent or "none" -
    /// no effect (the panel's match rules still apply);
    /// "aircraft" - only while the active sim reports an aircraft this panel's
    /// match rules name.
    /// </summary>
    [JsonPropertyName("AUTO_SELECT")]
    public string? AutoSelect { get; set; }

    /// <summary>The library's auto-launch checkbox, written by the Start menu; true/false
    /// is the user's explicit choice, absent leaves the watched panel-library list in charge.</summary>
    [JsonPropertyName("AUTO_LAUNCH")]
    public bool? AutoLaunch { get; set; }

    /// <summary>Window layer captures: windows grabbed by title and moved, resized or masked to the panel's rectangle. Coordinates share the panel outer space.</summary>
    [JsonPropertyName("CAPTURES")]
    public List<WindowCaptureLayer>? Captures { get; set; }

    /// <summary>Optional multi-tablet collaboration. Each target names one tablet that opens this panel.</summary>
    [JsonPropertyName("TABLETS")]
    public List<TabletTarget>? Tablets { get; set; }

    /// <summary>Which tablet the client serves.</summary>
    [JsonPropertyName("ACTIVE_TABLET")]
    public string? ActiveTabletId { get; set; }

    public string Format { get; set; } = "veltevik-panel/1";

    public string Uuid { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = "Untitled panel";

    public string Author { get; set; } = "";

    public int Version { get; set; } = 100;

    public string Description { get; set; } = "";

    public PanelDisplay Display { get; set; } = new PanelDisplay();

    public PanelHardware Hardware { get; set; } = new PanelHardware();

    public SimBinding Sim { get; set; } = new SimBinding();

    public List<PanelInstrument> Instruments { get; set; } = new List<PanelInstrument>();

    public List<PanelTrayItem> Tray { get; set; } = new List<PanelTrayItem>();
}
