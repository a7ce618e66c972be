using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>The tray's About text: the build and what it is running now.</summary>
public static class TrayAbout
{
    public static string DescribeRunning()
    {
        var lines = new List<string> { $"Simulation Instruments Studio {BuildInfo.Version} ({BuildInfo.Commit})" };
        var panels = PanelLauncher.RunningLabels();
        lines.Add(panels.Count == 0 ? "No panels running." : "Running panels: " + string.Join(", ", panels));
        if (TabletStreams.Current?.Running == true) lines.Add("A tablet stream is running.");
        return string.Join(Environment.NewLine, lines);
    }
}
