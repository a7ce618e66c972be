namespace InstrumentStudio.Core.App;

/// <summary>
/// What the File/Edit/Tools menus act on. Several behaviours depend on the answer (the
/// Panels toolbar file ops must work without, or before, an instrument; Run needs the
/// My Instruments page; Save means different things per tab), so both pieces are pure
/// and test-covered while the window only wires them up.
/// </summary>
public static class MenuScope
{
    // Menu action keys, shared by the menu handler and the keyboard accelerators so the
    // two can never drift apart.
    public const string Run = "run";
    public const string Stop = "stop";
    public const string Restart = "restart";
    public const string Debug = "debug";
    public const string Seal = "seal";
    public const string BulkSeal = "bulkseal";
    public const string FinishPublish = "finishpublish";
    public const string PanelMenu = "panelmenu";
    public const string Datarefs = "datarefs";
    public const string HardwareMenu = "hardwaremenu";
    public const string New = "new";
    public const string Open = "open";
    public const string OpenPackage = "openpackage";
    public const string Close = "close";
    public const string Save = "save";
    public const string SaveAs = "saveas";
    public const string DesktopShortcut = "desktopshortcut";
    public const string StartShortcut = "startshortcut";
    public const string Undo = "undo";
    public const string Redo = "redo";
    public const string Cut = "cut";
    public const string Copy = "copy";
    public const string Paste = "paste";
    public const string Delete = "delete";
    public const string SelectAll = "selectall";

    /// <summary>The target for actions with nothing toolbar-sized to act on (instrument lifecycle).</summary>
    public const string None = "";
    public const string TargetPanels = "panels";
    public const string TargetInstrument = "instrument";
    public const string TargetHardware = "hardware";
    public const string TargetText = "text";

    /// <summary>
    /// Where a File/Edit command goes, or <see cref="None"/> when it cannot go anywhere.
    /// Text fields win for the editing commands because copying a dropdown selection
    /// while typing in a filter box is never what anyone wants. Paste/Cut/Copy/SelectAll
    /// reach them only as text commands: a tree or list has no such honest meaning.
    /// </summary>
    public static string Target(string action, string tab, bool textFocused, bool hasInstrument = false)
        => action switch
        {
            Close => tab == "Instrument" && hasInstrument ? TargetInstrument : None,
            New => tab switch { "Panels" => TargetPanels, "Instrument" => TargetInstrument, _ => None },
            Open => tab switch { "Panels" => TargetPanels, "Instrument" => TargetInstrument, _ => None },
            OpenPackage => tab == "Instrument" ? TargetInstrument : None,
            Save => tab switch { "Panels" => TargetPanels, "Hardware" => TargetHardware, _ => None },
            SaveAs => tab switch { "Panels" => TargetPanels, "Hardware" => TargetHardware, "Instrument" when hasInstrument => TargetInstrument, _ => None },
            // Shortcut creation belongs to the one thing a desktop icon can mean:
            // the selected panel collection.
            DesktopShortcut or StartShortcut => tab == "Panels" ? TargetPanels : None,
            Undo or Redo or Delete => textFocused ? TargetText : (tab == "Panels" ? TargetPanels : None),
            Paste or Cut or Copy or SelectAll => textFocused ? TargetText : None, // no other honest meaning
            _ => None,
        };

    /// <summary>Which tab an action needs, or always for the generic ones.</summary>
    public static bool IsEnabled(string action, string tab, bool hasInstrument) => action switch
    {
        Run or Stop or Restart or Debug => tab == "Instrument" && hasInstrument,
        // Sealing and publishing live on the Publish tab.
        Seal or BulkSeal or FinishPublish => tab == "Publish",
        PanelMenu => tab == "Panels",
        Datarefs => tab == "Instrument" && hasInstrument,
        HardwareMenu => tab == "Hardware",
        _ => true,
    };
}
