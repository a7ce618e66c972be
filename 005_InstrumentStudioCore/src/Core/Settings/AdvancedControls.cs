namespace InstrumentStudio.Core.App;

public sealed record AdvancedFeature(string Key, string Name, string Tip, bool DefaultOn = true);

public static class AdvancedControls
{
    public const string LegacyKey = "advancedControls";

    public const string MockFlightName = "Mock Flight";

    public static bool IsChecked(AdvancedFeature f)
    {
        var v = VeltevikSettings.GetString(f.Key);
        return string.IsNullOrEmpty(v) ? f.DefaultOn : string.Equals(v, "true", System.StringComparison.OrdinalIgnoreCase);
    }

    public static void SetChecked(AdvancedFeature f, bool on) => VeltevikSettings.SetString(f.Key, on ? "true" : "false");

    public static bool IsOn(AdvancedFeature f) => IsChecked(f);

    /// <summary>Tooltip while a feature's menu item is disabled; null when it's on.
    /// One place for the wording so every caller says the same thing and the enable
    /// hint lives in a single spot (Settings &gt; Advanced).</summary>
    public static string? GatedTip(AdvancedFeature f, bool featureOn)
        => featureOn ? null : "Enable in Settings -> Advanced -> " + f.Name;

    /// <summary>Status-line message while a feature is off; null when it's on.</summary>
    public static string? GatedMessage(AdvancedFeature f, bool featureOn)
        => featureOn ? null : f.Name + " is turned off: turn on Settings > Advanced > " + f.Name + ".";

    public static readonly AdvancedFeature MockFlight = new(
        "advanced.mockFlight",
        MockFlightName,
        "Mock Flight on, at the top right: drive the instrument from made-up flight data instead of the simulator. When on, those values override the sim bus on the Instrument tab and every running panel.");

    public static readonly IReadOnlyList<AdvancedFeature> Features = new[] { MockFlight };
}
