using System;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Applies the screen report of a viewer to the tablet target it connects for. Shared by the
/// designer and the controller so the two do not drift apart.
/// </summary>
public static class TabletScreen
{
    /// <summary>
    /// A tablet keeps the size it was designed at; a device connecting afterwards does not
    /// change it.
    /// </summary>
    public static bool HasSavedSize(TabletTarget? target) =>
        target != null && target.Width > 0 && target.Height > 0;

    /// <summary>
    /// The tablet this connection is for: the one already armed to it, or one freshly made from
    /// the report. Returns the same record so the caller decides where it lives.
    /// </summary>
    public static TabletTarget Apply(TabletTarget? existing, TabletScreenReport report,
        string viewerId, string name)
    {
        var sight = report.ToSight(viewerId, name);

        if (HasSavedSize(existing))
        {
            var decLong = existing!.DecoderLong;
            var decShort = existing.DecoderShort;
            var decFps = existing.DecoderFps;
            TabletLayout.RememberReport(existing, sight);
            existing.DecoderLong = decLong;
            existing.DecoderShort = decShort;
            existing.DecoderFps = decFps;
            return existing;
        }

        var target = existing ?? TabletLayout.FromSight(sight);
        target.Name = string.IsNullOrWhiteSpace(name) ? target.Name : name.Trim();
        target.ViewerId = viewerId;
        target.Width = Math.Max(1, report.UsableWidth);
        target.Height = Math.Max(1, report.UsableHeight);
        target.Orientation = report.Orientation;
        TabletLayout.RememberReport(target, sight);
        if (string.IsNullOrWhiteSpace(target.StreamSize))
            target.StreamSize = "max-resolution";
        return target;
    }
}
