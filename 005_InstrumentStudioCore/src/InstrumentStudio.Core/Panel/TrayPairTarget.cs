using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Panel;

public static class TrayPairTarget
{
    /// <summary>
    /// The sentence shown when the tray cannot learn the tablet's size.
    /// </summary>
    public static string UnknownSize(string name)
        => PairingCopy.UnknownSize(name);

    /// <summary>
    /// Give the trusted viewer a tablet target before the listener
    /// reopens. Returns null on success; a sentence when the viewer sent
    /// no size and this tray never learned one, so it cannot open its
    /// product view.
    /// </summary>
    public static string? Prepare(PanelDocument document, string viewerId, string name, out TabletTarget? target)
        => Prepare(document, viewerId, name, null, out target);

    /// <summary>
    /// The hosts call this overload: the screen report the viewer sent
    /// with its pairing offer, BEFORE the listener reopens. The first stream of
    /// a fresh install needs the full-screen aperture ahead of time, or
    /// the stream misses the screen by the whole status bar.
    /// </summary>
    public static string? Prepare(PanelDocument document, string viewerId, string name,
        TabletScreenReport? screen, out TabletTarget? target)
    {
        target = null;
        if (document == null || string.IsNullOrWhiteSpace(viewerId))
            return UnknownSize(name);

        document.Tablets ??= new List<TabletTarget>();
        var active = document.Tablets.LastOrDefault(t =>
            string.Equals(t.ViewerId, viewerId, StringComparison.Ordinal));

        if (screen != null && screen.HasSize)
        {
            var sight = screen.ToSight(viewerId, name);
            if (TabletUsableSize.IsFullScreen(sight))
            {
                if (active == null)
                {
                    active = TabletLayout.FromSight(sight);
                    document.Tablets.Add(active);
                }
                else
                {
                    active.Width = sight.UsableWidth;
                    active.Height = sight.UsableHeight;
                    active.ReportedUsableWidth = sight.UsableWidth;
                    active.ReportedUsableHeight = sight.UsableHeight;
                    active.ReportedPhysicalWidth = sight.PhysicalWidth;
                    active.ReportedPhysicalHeight = sight.PhysicalHeight;
                    active.InsetLeft = sight.InsetLeft;
                    active.InsetTop = sight.InsetTop;
                    active.InsetRight = sight.InsetRight;
                    active.InsetBottom = sight.InsetBottom;
                    active.Orientation = sight.UsableWidth >= sight.UsableHeight
                        ? "landscape"
                        : "portrait";
                }
            }
            else if (active == null)
            {
                var seen = TabletUsableSize.Last(viewerId);
                if (seen == null)
                    return UnknownSize(name);
                active = TabletLayout.FromSight(seen.ToSight());
                document.Tablets.Add(active);
            }
            else
            {
                TabletUsableSize.SettleTarget(active);
            }
        }
        else if (active == null)
        {
            var seen = TabletUsableSize.Last(viewerId);
            if (seen == null)
                return UnknownSize(name);
            active = TabletLayout.FromSight(seen.ToSight());
            document.Tablets.Add(active);
        }
        else
        {
            TabletUsableSize.SettleTarget(active);
        }

        if (active.Width < 1 || active.Height < 1)
            return UnknownSize(name);

        var size = InstrumentStudio.Core.PanelStream.TabletStreamSize.ForViewer(
            new[] { active }, viewerId);
        active!.StreamSize = InstrumentStudio.Core.PanelStream.StreamFrame.MaxFpsDiffers(
                active.Width, active.Height)
            ? size
            : "max-resolution";
        InstrumentStudio.Core.PanelStream.TabletStreamSizeMemory.Set(
            viewerId, active.StreamSize);
        document.ActiveTabletId = active.Id;
        document.Display.Placement = "tablet";
        document.Display.Width = active.Width;
        document.Display.Height = active.Height;
        target = active;
        return null;
    }
}
