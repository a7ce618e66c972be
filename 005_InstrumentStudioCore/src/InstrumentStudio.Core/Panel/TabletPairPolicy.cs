using System;
using System.Collections.Generic;
using System.Linq;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Whether a tablet is shown a code or streams without one. Only a device the tier remembers as trusted,
/// coming back, streams silently; everything else is asked for the code.
/// </summary>
public static class TabletPairPolicy
{
    /// <summary>Where the pairing started.</summary>
    public enum Entry
    {
        /// <summary>The device asked the tray on its own.</summary>
        TrayAutomatic,

        /// <summary>The panel builder's Connect Device.</summary>
        PanelBuilder,
    }

    /// <summary>What to do with one pairing: stream silently, show the code window, pick a panel
    /// after the code, show the note that this tier does not remember devices, and the reply word.</summary>
    public readonly record struct Decision(bool Silent, bool ShowWindow, bool PickPanel, bool BasicNote, string Reply);

    /// <summary>Trusted devices are kept only by a tier that saves.</summary>
    public static bool Remembers(StudioTier tier) => tier >= StudioTier.Builder;

    public static Decision Decide(Entry entry, StudioTier tier, bool trusted, bool resume, bool ask = false,
        bool havePanel = false, bool panelIsPlaceholder = false, bool rememberedPanel = false,
        bool codeWasShown = false, bool inThisSession = false)
    {
        bool remembers = Remembers(tier);
        // No code only for a device the tier remembers as trusted that is coming back, and never when asking.
        bool silent = remembers && trusted && (resume || inThisSession) && !ask;
        bool panel = (havePanel || rememberedPanel) && !panelIsPlaceholder;
        return new Decision(
            Silent: silent,
            ShowWindow: !silent,
            PickPanel: silent && !panel,
            BasicNote: !remembers,
            Reply: silent ? TrayPairing.Studio : TrayPairing.EnterCode);
    }

    /// <summary>A code is offered only while codes are on and the viewer is not already streaming.</summary>
    public static bool OfferCode(bool codesOff, bool live) => !codesOff && !live;

    /// <summary>The picture reaches this viewer: one of its feeds is connected.</summary>
    public static bool PictureIsThisViewer(string? viewerId, IEnumerable<(string ViewerId, bool Connected)>? feeds)
        => !string.IsNullOrEmpty(viewerId) && feeds is not null
           && feeds.Any(f => f.Connected && string.Equals(f.ViewerId, viewerId, StringComparison.Ordinal));

    /// <summary>A session counts as live while connected, admitted and not closed.</summary>
    public static bool LiveSession(bool connected, bool admitted, bool closed) => connected && admitted && !closed;

    /// <summary>The state of the stream at a pairing, for the log.</summary>
    public static string SessionLine(bool live, bool pictureFlowing, bool helloAccepted, bool sessionOpen, int feeds)
        => $"live={(live ? "yes" : "no")} picture={(pictureFlowing ? "yes" : "no")} hello={(helloAccepted ? "yes" : "no")} session={(sessionOpen ? "open" : "closed")} feeds={feeds}";
}
