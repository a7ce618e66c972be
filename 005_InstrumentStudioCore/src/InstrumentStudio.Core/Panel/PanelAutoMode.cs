namespace InstrumentStudio.Core.Panel;

/// <summary>What a panel does when the simulator loads an aircraft it is set up for (its saved auto-select choice).</summary>
public enum PanelAutoMode
{
    /// <summary>Offer the panel in a bar; the user decides. The default for a blank choice.</summary>
    Suggest,
    /// <summary>Open the panel straight away when there are no unsaved edits.</summary>
    Switch,
    /// <summary>Never offer the panel.</summary>
    Off,
    /// <summary>The same as <see cref="Switch"/>.</summary>
    Auto = Switch,
}
