namespace InstrumentStudio.Core;

/// <summary>
/// The manual route for putting the Simulation Instruments plugin into X-Plane.
/// Shown to the operator when the plugin is not answering, alongside the automatic
/// install button, and doubling as the fallback if that install cannot be completed.
/// </summary>
public static class XPlaneInstall
{
    /// <summary>The indicator's two faces. Its colour comes off whether the plugin is
    /// answering, so these words and that colour must never be written anywhere along
    /// a path that leaves the lamp reading the wrong way.</summary>
    public const string Connected = "X-Plane connected";
    public const string Disconnected = "X-Plane not connected";

    public static string Instructions()
    {
        var file = System.OperatingSystem.IsWindows() ? "win.xpl"
            : System.OperatingSystem.IsMacOS() ? "mac.xpl"
            : "lin.xpl";

        return $"""
X-Plane is not connected.

Studio and Panel talk to the Simulation Instruments plugin inside X-Plane. They do not use X-Plane's own dataref port or any third-party plugin. Settings > Simulator plugins can install it automatically.

Quit X-Plane. In the X-Plane folder, create this folder if it is not already there:

X-Plane 12/Resources/plugins/veltevik/64/

Copy this file into that folder. The name has to stay exactly {file}:

{LocateBuiltPlugin(file)}

Start X-Plane again. This light turns green when the plugin answers on port 4730.

X-Plane on another computer: install the plugin there, turn on "Allow other computers to connect", then choose that computer under Simulator computer.
""";
    }

    /// <summary>
    /// Where the plugin build usually sits, so the instructions can point at a real
    /// path rather than "the installer folder". Falls back to a readable placeholder
    /// when the app has been moved away from its build layout.
    /// </summary>
    public static string LocateBuiltPlugin(string file)
    {
        var dir = AppContext.BaseDirectory;
        var here = Path.Combine(dir, file);
        if (File.Exists(here)) return here;

        // Walk up towards a repository checkout, where the plugin is built under plugin/.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
        {
            var candidate = Path.Combine(dir, "plugin", "veltevik-xplane", file);
            if (File.Exists(candidate)) return candidate;
        }
        return "plugin/veltevik-xplane/" + file;
    }
}
