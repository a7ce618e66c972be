namespace InstrumentStudio.Core.PanelStream;

/// <summary>What to do when a viewer goes quiet: keep streaming while this viewer is live, stop only this
/// stream while another viewer still watches, and stop the host when nobody does.</summary>
public static class StreamQuiet
{
    public static string Action(bool thisViewerLive, bool otherViewerLive)
    {
        if (thisViewerLive) return "keep";
        return otherViewerLive ? "stop-this" : "stop-host";
    }
}
