using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// What the controller does with a device that connects: the panels it may be offered, a blank
/// panel sized to its report, and arming a panel's tablet for it.
/// </summary>
public static class TabletPanelChoice
{
    /// <summary>The key of the blank panel offer.</summary>
    public const string NewBlankKey = "new-blank";

    public sealed record Offer(string Key, string Title, bool Blank);

    /// <summary>
    /// What a device is offered: every panel with a key, in the order given, then a blank panel
    /// when <paramref name="includeBlank"/> asks for one.
    /// </summary>
    public static IReadOnlyList<Offer> Offers(IEnumerable<(string Key, string Title)>? panels, bool includeBlank)
    {
        var offers = new List<Offer>();
        if (panels != null)
            foreach (var (key, title) in panels)
                if (!string.IsNullOrWhiteSpace(key))
                    offers.Add(new Offer(key, string.IsNullOrWhiteSpace(title) ? "Panel" : title.Trim(), false));
        if (includeBlank) offers.Add(new Offer(NewBlankKey, "New blank panel", true));
        return offers;
    }

    /// <summary>
    /// A new blank panel for a device, with one tablet made from its report, so the tablet is
    /// the size the device measured.
    /// </summary>
    public static PanelDocument Blank(string? deviceName, string viewerId, TabletScreenReport report)
    {
        var name = string.IsNullOrWhiteSpace(deviceName) ? "Device" : deviceName.Trim();
        var target = TabletScreen.Apply(null, report, viewerId, name);
        return new PanelDocument
        {
            Name = name + " panel",
            Author = "Simulation Instruments",
            Instruments = new List<PanelInstrument>(),
            Tablets = new List<TabletTarget> { target },
            ActiveTabletId = target.Id,
            Display = new PanelDisplay { Placement = "tablet", Width = target.Width, Height = target.Height }
        };
    }

    /// <summary>
    /// Arms a tablet panel for the device that just connected. A panel with no tablet for that
    /// viewer gets one when a report with a size came along; otherwise the existing tablet is
    /// made active. Returns null when nothing could be armed.
    /// </summary>
    public static TabletTarget? Assign(PanelDocument? document, string? viewerId, string? name,
        TabletScreenReport? report)
    {
        if (document == null || string.IsNullOrWhiteSpace(viewerId)) return null;
        document.Tablets ??= new List<TabletTarget>();

        var existing = document.Tablets.LastOrDefault(t =>
            string.Equals(t.ViewerId, viewerId, StringComparison.Ordinal));

        TabletTarget target;
        if (report != null && report.HasSize)
            target = TabletScreen.Apply(existing, report, viewerId, name ?? "");
        else if (existing != null)
            target = existing;
        else
            return null;

        if (existing == null) document.Tablets.Add(target);
        document.ActiveTabletId = target.Id;
        document.Display.Placement = "tablet";
        document.Display.Width = target.Width;
        document.Display.Height = target.Height;
        return target;
    }

    /// <summary>
    /// Writes the document into the panels folder and returns the path, or null when saving is
    /// not allowed or there is no document or folder.
    /// </summary>
    public static string? Save(PanelDocument? document, bool canSave, string? folder)
    {
        if (!canSave || document == null || string.IsNullOrWhiteSpace(folder)) return null;
        Directory.CreateDirectory(folder);
        var path = PanelsFolder.PathFor(folder, document.Name, null);
        PanelDocumentIO.Save(path, document);
        return path;
    }
}
