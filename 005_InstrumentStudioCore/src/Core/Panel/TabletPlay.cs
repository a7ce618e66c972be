using InstrumentStudio.Core.PanelStream;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The sizes a tablet's picture is played at: the usable size the viewer reported, and the
/// frame the stream fits to it in the "max-fps" mode within the viewer's decoder limits.
/// </summary>
public readonly record struct TabletPictureSizes(int DesignWidth, int DesignHeight, int FpsWidth, int FpsHeight, bool FpsScaled)
{

    public static TabletPictureSizes From(TabletScreenReport report)
    {
        var fit = StreamFrame.Of(report.UsableWidth, report.UsableHeight, "max-fps", report.DecoderLong, report.DecoderShort);
        return new TabletPictureSizes(report.UsableWidth, report.UsableHeight, fit.Width, fit.Height, fit.Scaled);
    }

}
