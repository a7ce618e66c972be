namespace InstrumentStudio.Core.Panel;

/// <summary>
/// One user property an instrument declares (user_prop_add_*): its name, type, description, range or
/// choices, default and help link, and, in a snapshot, its current value as text.
/// </summary>
public sealed class UserPropSpec
{
    public string Name { get; set; } = "";
    /// <summary>integer, real, percentage, enum, boolean, string, table, hardware_id, ...</summary>
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }
    /// <summary>The choices of an enum property.</summary>
    public List<string> Options { get; set; } = new();
    public string DefaultText { get; set; } = "";
    public string? HelpUrl { get; set; }
    public string Value { get; set; } = "";
}
