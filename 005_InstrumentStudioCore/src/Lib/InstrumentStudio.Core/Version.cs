using System.Reflection;

namespace InstrumentStudio.Core;

/// <summary>
/// Exposes the build info baked in at compile time (version, git commit, build timestamp).
/// All about / version strings in VELTEVIK should read from here so the running build is identifiable.
/// </summary>
public static class BuildInfo
{
    static Assembly App => Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;

    static string Meta(string key) =>
        App.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>Semver-ish version, without the git commit suffix.</summary>
    public static string Version
    {
        get
        {
            var v = App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? App.GetName().Version?.ToString() ?? "0.0.0";
            var plus = v.IndexOf('+');
            return plus < 0 ? v : v[..plus];
        }
    }

    /// <summary>Short git commit hash, or "unknown" if built outside a git checkout.</summary>
    public static string Commit => Meta("GitCommit") ?? "unknown";

    /// <summary>UTC build timestamp, ISO 8601.</summary>
    public static string BuildTime => Meta("BuildTime") ?? "unknown";

    /// <summary>One-line version string, e.g. "v0.1.43 (215dbeb)".</summary>
    public static string Short => $"v{Version} ({Commit})";

    /// <summary>Multi-line block for About / status output.</summary>
    public static string Full(string appName) =>
        $"{appName}\nVersion {Version}\nCommit {Commit}\nBuilt {BuildTime}\n.NET {Environment.Version}, {System.Runtime.InteropServices.RuntimeInformation.OSDescription}";
}
