using System.Linq;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The size a tablet panel is designed at, with a line describing it.
/// </summary>
public readonly record struct DesignArea(double Width, double Height, string Label)
{
}

/// <summary>
/// What decides that a panel belongs on a tablet.
///
/// The screen being driven is a property of the panel: a panel the designer made for a tablet
/// drives one, and one it did not never does. The viewer arms the tablet the panel's design
/// declares.
/// </summary>
public static class TabletLayout
{
    public static bool IsTablet(PanelDisplay display) =>
        string.Equals(display.Placement, "tablet", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The device a panel should be served on: the one its design is for. <c>null</c> for a
    /// panel that drives no tablet, and for one whose design names a device which is no longer
    /// in the list.
    ///
    /// Never a guess: if nothing lines up, the panel names no tablet.
    /// </summary>
    public static TabletTarget? Active(PanelDocument document)
    {
        if (!IsTablet(document.Display) || document.Tablets == null || string.IsNullOrEmpty(document.ActiveTabletId))
            return null;
        return document.Tablets.FirstOrDefault(t => t.Id == document.ActiveTabletId);
    }

    /// <summary>
    /// What a panel that is already open does when viewers are connected: it stays with the
    /// viewer the picker chose, as long as that viewer is among the connected ones, and
    /// otherwise with none.
    /// </summary>
    public static string? RestageViewer(string? pickerViewerId, System.Collections.Generic.IEnumerable<string>? connected)
    {
        if (!Connected(connected ?? System.Array.Empty<string>(), pickerViewerId)) return null;
        return pickerViewerId;
    }

    /// <summary>
    /// The first viewer id in <paramref name="now"/> that <paramref name="before"/> does not
    /// carry, or null if there is none.
    ///
    /// Tells a device that just connected from one that was already there.
    /// </summary>
    public static string? NewlyConnected(System.Collections.Generic.IEnumerable<string>? before, System.Collections.Generic.IEnumerable<string>? now)
    {
        var old = before ?? System.Array.Empty<string>();
        foreach (var id in now ?? System.Array.Empty<string>())
        {
            if (string.IsNullOrEmpty(id)) continue;
            if (!old.Any(o => string.Equals(o, id, System.StringComparison.Ordinal))) return id;
        }
        return null;
    }

    private static bool Connected(System.Collections.Generic.IEnumerable<string> ids, string? viewerId) =>
        !string.IsNullOrEmpty(viewerId) && ids.Any(id => string.Equals(id, viewerId, System.StringComparison.Ordinal));

    /// <summary>
    /// The target a viewer renders for. The viewer's own tablet wins when the document has it;
    /// otherwise the active one.
    /// </summary>
    public static TabletTarget? ForViewer(PanelDocument? document, string? viewerId)
    {
        if (document == null) return null;
        if (document.Tablets != null && !string.IsNullOrEmpty(viewerId))
        {
            var match = document.Tablets.LastOrDefault(t =>
                string.Equals(t.ViewerId, viewerId, System.StringComparison.Ordinal));
            if (match != null) return match;
        }
        return Active(document);
    }

    /// <summary>
    /// The active tablet's design area. Null for a panel with no active tablet or no size.
    /// </summary>
    public static DesignArea? TabletArea(PanelDocument document)
    {
        var target = Active(document);
        if (target == null || target.Width < 1 || target.Height < 1) return null;

        // The report is what the viewer says it has, not the size the panel is laid out at,
        // so a device that reports otherwise is mentioned rather than adopted.
        var diverges = target.ReportedUsableWidth > 0
            && (target.ReportedUsableWidth != target.Width || target.ReportedUsableHeight != target.Height);
        var note = diverges
            ? $" Viewer now reports {target.ReportedUsableWidth} x {target.ReportedUsableHeight}. The design size is unchanged."
            : "";
        return new DesignArea(target.Width, target.Height,
            $"Tablet {target.Name}, design {target.Width} x {target.Height}.{note}");
    }

    /// <summary>
    /// Stores what a viewer reported about the screen it is on, keyed to the target it is
    /// attached to. The width, height, orientation and stream size of the target are left as
    /// they are; decoder limits are taken only when reported.
    /// </summary>
    public static void RememberReport(TabletTarget target, ViewerSight sight)
    {
        target.ReportedUsableWidth = sight.UsableWidth;
        target.ReportedUsableHeight = sight.UsableHeight;
        target.ReportedPhysicalWidth = sight.PhysicalWidth;
        target.ReportedPhysicalHeight = sight.PhysicalHeight;
        target.InsetLeft = sight.InsetLeft;
        target.InsetTop = sight.InsetTop;
        target.InsetRight = sight.InsetRight;
        target.InsetBottom = sight.InsetBottom;
        target.Density = sight.Density;
        target.Rotation = sight.Rotation;
        if (sight.DecoderLong > 0 && sight.DecoderShort > 0)
        {
            target.DecoderLong = sight.DecoderLong;
            target.DecoderShort = sight.DecoderShort;
            target.DecoderFps = sight.DecoderFps;
        }
        target.DeviceName = sight.Name;
        target.ViewerId = sight.Id;
        if (!string.IsNullOrWhiteSpace(sight.Address))
            target.Address = sight.Address;
    }

    /// <summary>
    /// Takes the device's reported usable size as the design size, when one was reported.
    /// </summary>
    public static void AdoptUsableSize(TabletTarget target)
    {
        if (target.ReportedUsableWidth < 1 || target.ReportedUsableHeight < 1) return;
        target.Width = target.ReportedUsableWidth;
        target.Height = target.ReportedUsableHeight;
        target.Orientation = target.Width >= target.Height ? "landscape" : "portrait";
    }

    public static TabletTarget FromSight(ViewerSight sight)
    {
        var target = new TabletTarget
        {
            Name = string.IsNullOrWhiteSpace(sight.Name) ? "Tablet" : sight.Name,
            Width = System.Math.Max(1, sight.UsableWidth),
            Height = System.Math.Max(1, sight.UsableHeight),
            Orientation = sight.UsableWidth >= sight.UsableHeight ? "landscape" : "portrait",
            Address = sight.Address
        };
        RememberReport(target, sight);
        return target;
    }
}
