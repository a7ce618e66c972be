namespace InstrumentStudio.Core.FlightPlans;

/// <summary>
/// The Apple store destinations for Flight Plan Bridge. They stay empty until Apple gives the
/// official product pages, so the app shows the coming-soon text where the buttons will be.
/// </summary>
public static class FlightPlanBridgeLinks
{
    /// <summary>The App Store page for the iOS app. Empty until it is published.</summary>
    public const string AppStoreUrl = null;

    /// <summary>Shown where the button will be once the Apple destinations are set.</summary>
    public const string ComingSoonText = "Flight Plan Bridge for iPhone and iPad: coming soon to the App Store";

    /// <summary>True when a product destination has been added.</summary>
    public static bool HasLink => Valid(AppStoreUrl);

    /// <summary>The button text: the store name once a destination is set.</summary>
    public static string LinkText => HasLink ? "Get Flight Plan Bridge on the App Store" : ComingSoonText;

    /// <summary>The destination for the button, or null when there is none yet.</summary>
    public static string Url => HasLink ? AppStoreUrl : null;

    /// <summary>True for a real secure destination rather than a placeholder.</summary>
    public static bool Valid(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && !uri.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase)
           && !uri.Host.Contains("example", StringComparison.OrdinalIgnoreCase);
}
