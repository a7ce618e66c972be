using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// The ordered flow for getting aviation data — <b>easiest on a new machine</b>: <b>1 buy</b>,
/// <b>2 use on this computer</b>, <b>3 download</b>, <b>4 ready</b>. A returning user on a configured
/// machine can start anywhere: if steps 1–2 are done, they land on download. Pure logic behind the
/// wizard; here "set up" means every kind its instrument declares Ready.
/// </summary>
public static partial class DataWizard
{
    /// <summary>Menu label (Settings only).</summary>
    public const string MenuText = "Set up aviation data…";
    /// <summary>Menu tooltip.</summary>
    public const string MenuTip = "Step-by-step: buy aviation data, use your aviation data on this computer, then download. Opens on the next step to do.";

    /// <summary>Row text before opening the data wizard.</summary>
    public const string UnsubscribeComputer = "Unsubscribe on this computer";

    /// <summary>Free computer action under the purchase list.</summary>
    public const string FreeText = "Unsubscribe on this computer…";
    public const string FreeTip = "Stop using the selected data on this computer, or stop using the whole data plan here so another computer can use it (up to 2 computers per email).";

    /// <summary>Bottom-right wizard button — only when a download is still needed.</summary>
    public const string DownloadText = "Download data";
    public const string CancelText = "Cancel download";
    public const string Title = "Set up aviation data";
    public const string SimOnlyDisclaimer = "For flight simulation use only. Not for real airplane navigation.";
    public const string ShownPanelsWording = "Data for panels shown in the panels list";

    /// <summary>Primary buy path when no seat is active.</summary>
    public const string ContinueProductsText = "Continue with selected products";

    /// <summary>Button on the activate sub-page.</summary>
    public const string ActivateProductsText = "Activate selected products on this computer";
    public const string FreeSelectedProductsText = "Stop using the selected data on this computer";
    public const string FreeEntireComputerText = "Unsubscribe entire subscription on this computer";
    public const string UseOnNetworkText = "Use a data subscription from another computer on this network…";

    /// <summary>Pill on the Buy-data page that opens the LAN lookup sub-page.</summary>
    public const string UseOnNetworkTip = "The other computer must already be using your data subscription and be on this network. This computer does not use one of the 2 computers. If that computer unsubscribes, this computer stops using the data.";

    /// <summary>User-facing "seat" explainer (not relay jargon in body copy).</summary>
    public const string SeatExplain = "Each purchase works on 2 computers. This computer is one of them. Check the data this computer should use. You can use the same purchase on one other computer. A computer on the same network can use it too, without taking one of those 2.";

    public static string ScopeLabel(Scope s) => s switch
    {
        Scope.LaunchingPanel => "Instruments on the panel that launched this wizard",
        Scope.All => "All panels and instruments",
        Scope.ShownInPanelsList => "Panels shown in the panels list",
        Scope.HighlightedPanel => "Highlighted panel in the panels list",
        Scope.HighlightedInstrument => "Highlighted / marked instrument",
        _ => s.ToString(),
    };

    /// <summary>Which instruments the wizard looks at.</summary>
    public enum Scope
    {
        LaunchingPanel,
        All,
        ShownInPanelsList,
        HighlightedPanel,
        HighlightedInstrument,
    }

    /// <summary>A data package a widget might need — what this machine is missing is the needed-data
    /// shortfall the platform tells the user about. Nav data and map ship; the rest are coming, and
    /// saying so is part of showing them.</summary>
    public enum PackKind
    { NavData, Map, Obstacles, Terrain }

    public static string PackLabel(PackKind k) => k switch
    {
        PackKind.NavData => "Nav data (aviation database)",
        PackKind.Map => "Map data (free)",
        PackKind.Obstacles => "Obstacles",
        PackKind.Terrain => "Terrain",
        _ => k.ToString(),
    };

    public static bool IsFree(PackKind k) => k == PackKind.Map;

    public static bool InStore(PackKind k) =>
        k is PackKind.NavData or PackKind.Map; // obstacles/terrain not on sale yet

    /// <summary>Paid in-app pack that goes through the product seat.</summary>
    public static bool NeedsSeat(PackKind k) => InStore(k) && !IsFree(k);

    /// <summary>
    /// Aviation store bundles. A bundle card may look like a separate purchase for readability,
    /// but paying still sets up <b>this machine</b>.
    /// </summary>
    public sealed record StoreBundle(string SkuId, string Title, IReadOnlyList<PackKind> DataPacks, bool IncludesInstrument)
    {
        /// <summary>Store SKU id.</summary>
        public string SkuId { get; init; } = SkuId;

        /// <summary>User-facing title (copy for marketplace / settings).</summary>
        public string Title { get; init; } = Title;

        public IReadOnlyList<PackKind> DataPacks { get; init; } = DataPacks;

        /// <summary>Hardware bundles include an instrument approval as well as nav data.</summary>
        public bool IncludesInstrument { get; init; } = IncludesInstrument;
    }

    /// <summary>
    /// Known store aviation-data bundles. Data-nav-year is the main nav data offer; hardware
    /// bundles also include nav data.
    /// </summary>
    public static readonly IReadOnlyList<StoreBundle> KnownBundles =
    [
        new("data-nav-year", "Aviation nav data (yearly)",
            [PackKind.NavData], false),
        new("ex5000c-with-nav", "EX5000C + nav data",
            [PackKind.NavData], true),
        new("sandel3308-with-nav", "Sandel SN3308 + nav data",
            [PackKind.NavData], true),
    ];

    public static IReadOnlyList<StoreBundle> BundlesFor(PackKind k) =>
        KnownBundles.Where(b => b.DataPacks.Contains(k)).ToList();

    public static string BundleHint(PackKind k)
    {
        var hardware = BundlesFor(k).Where(b => b.IncludesInstrument).Select(b => b.Title).ToList();
        if (hardware.Count == 0) return "";
        return " Store tip: some cards include the instrument and this data together (one purchase) — "
               + string.Join("; ", hardware) + ".";
    }

    /// <summary>Reality XP overlays bring their own data and need no pack.</summary>
    public static bool IsRxpOverlay(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        return name.Contains("RXP", StringComparison.OrdinalIgnoreCase)
               || name.Contains("RealityXP", StringComparison.OrdinalIgnoreCase)
               || name.Contains("Reality XP", StringComparison.OrdinalIgnoreCase);
    }

    public static bool Is430Style(string name) =>
        !string.IsNullOrWhiteSpace(name) && !IsRxpOverlay(name)
        && (name.Contains("430", StringComparison.Ordinal) || name.Contains("530", StringComparison.Ordinal));

    /// <summary>The packs an instrument needs: what it declares, else a 430/530-style guess by name.</summary>
    public static IReadOnlyList<PackKind> PacksFor(string uuid, string name = null)
    {
        if (IsRxpOverlay(name)) return [];
        var packs = new List<PackKind>();
        var needs = DataPack.Declared(uuid);
        if (needs != null)
        {
            if (needs.Nav) packs.Add(PackKind.NavData);
            if (needs.Map) packs.Add(PackKind.Map);
            if (needs.Obstacles) packs.Add(PackKind.Obstacles);
            if (needs.Terrain) packs.Add(PackKind.Terrain);
            return packs;
        }
        if (Is430Style(name))
        {
            packs.Add(PackKind.NavData);
            packs.Add(PackKind.Obstacles);
            packs.Add(PackKind.Terrain);
        }
        return packs;
    }

    public static bool PackInstalled(string uuid, PackKind k, string root = null)
    {
        var status = DataPack.Status(uuid, root);
        if (status == null) return false;
        return k switch
        {
            PackKind.NavData => status.CycleReady,
            PackKind.Map => status.MapReady,
            _ => false,
        };
    }

    /// <summary>One line per needed pack kind for the given instruments.</summary>
    public static IReadOnlyList<PackLine> Screen(IEnumerable<Instrument> instruments, string root = null)
    {
        var byKind = new SortedDictionary<PackKind, (List<string> Names, bool Installed)>();
        var uuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var inst in instruments)
        {
            if (IsRxpOverlay(inst.Name)) continue;
            uuids.Add(inst.Uuid);
            foreach (var kind in PacksFor(inst.Uuid, inst.Name))
            {
                if (!byKind.TryGetValue(kind, out var entry))
                    entry = (new List<string>(), false);
                var name = string.IsNullOrWhiteSpace(inst.Name) ? NameOf(inst.Uuid) : inst.Name;
                if (!entry.Names.Contains(name))
                    entry.Names.Add(name);
                entry.Installed |= DataPack.Declared(inst.Uuid) != null && PackInstalled(inst.Uuid, kind, root);
                byKind[kind] = entry;
            }
        }
        var seats = ProductSeats.Load(root);
        var lines = new List<PackLine>();
        foreach (var (kind, entry) in byKind)
        {
            bool elsewhere = !entry.Installed && KnownInstruments.Keys.Any(u =>
                !uuids.Contains(u) && PacksFor(u).Contains(kind) && PackInstalled(u, kind, root));
            bool seatActive = !NeedsSeat(kind) || seats.Contains(kind);
            lines.Add(new PackLine(kind, PackLabel(kind), entry.Names, entry.Installed, elsewhere, seatActive));
        }
        return lines;
    }

    public static string NameOf(string uuid) =>
        KnownInstruments.TryGetValue(uuid, out var name) ? name : "Instrument";

    /// <summary>Known instruments plus the ones noted by the data store, without duplicates.</summary>
    public static IReadOnlyList<Instrument> LibraryContext()
    {
        var list = new List<Instrument>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (uuid, name) in KnownInstruments)
            if (seen.Add(uuid))
                list.Add(new Instrument(uuid, name));
        foreach (var (uuid, name) in DataPack.NotedInstruments())
            if (seen.Add(uuid))
                list.Add(new Instrument(uuid, string.IsNullOrWhiteSpace(name) ? NameOf(uuid) : name));
        return list;
    }

    /// <summary>Instrument uuids whose data may be downloaded now (needs an active seat).</summary>
    public static IReadOnlyList<string> DownloadTargets(IEnumerable<Instrument> context, string root = null)
    {
        if (!SeatActive(root)) return [];
        var seats = ProductSeats.Load(root);
        var uuids = (context ?? Array.Empty<Instrument>())
            .Select(i => i.Uuid)
            .Where(u => DataPack.Declared(u) != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uuids.Count == 0)
            uuids = LibraryContext().Select(i => i.Uuid).ToList();
        return uuids.Where(u =>
        {
            var packs = PacksFor(u);
            return packs.Count > 0 && packs.Any(k => !NeedsSeat(k) || seats.Contains(k));
        }).ToList();
    }

    public static IReadOnlyList<string> DownloadTargetsForPacks(IEnumerable<Instrument> context,
        IEnumerable<PackKind> selected, string root = null)
    {
        var want = selected.ToHashSet();
        if (want.Count == 0) return [];
        return DownloadTargets(context, root).Where(u => PacksFor(u).Any(want.Contains)).ToList();
    }

    public static bool SeatActive(string root = null) =>
        ParentSeat.Load(root) != null || ChildSeat.IsLive(root, null);

    public static bool DownloadUnlocked(string root = null) => SeatActive(root);

    public sealed record Instrument(string Uuid, string Name);

    /// <summary>
    /// Built-in instrument ids (mirrors the app catalog — this project has no reference to it). A live
    /// LaunchingPanel context takes precedence; library/session rows add to this.
    /// </summary>
    public static readonly Dictionary<string, string> KnownInstruments =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["fa42cea3-b9c1-41ee-8be7-69bc76a339e2"] = "EX5000C",
            ["99465b16-3b3c-4a0e-9826-924494a418d9"] = "Sandel SN3308",
            ["171d800a-e811-40b9-ac8c-770bffefa7f2"] = "Sandel SN3308 1024",
            ["76e7801a-5f2d-4a13-9e65-f552229b05ac"] = "GNS 430",
        };

    /// <summary>The instruments each scope covers.</summary>
    public sealed class ScopeBags
    {
        public IReadOnlyList<Instrument> LaunchingPanel { get; init; }
        public IReadOnlyList<Instrument> All { get; init; }
        public IReadOnlyList<Instrument> ShownInPanelsList { get; init; }
        public IReadOnlyList<Instrument> HighlightedPanel { get; init; }
        public IReadOnlyList<Instrument> HighlightedInstrument { get; init; }
        public bool Scope0Available { get; init; }

        public IReadOnlyList<Instrument> Resolve(Scope scope) => scope switch
        {
            Scope.LaunchingPanel => LaunchingPanel ?? [],
            // Library-wide: falls back to the known and noted instruments.
            Scope.All => All is { Count: > 0 } ? All : LibraryContext(),
            Scope.ShownInPanelsList => ShownInPanelsList ?? [],
            Scope.HighlightedPanel => HighlightedPanel ?? [],
            Scope.HighlightedInstrument => HighlightedInstrument ?? [],
            _ => [],
        };
    }

    /// <summary>One needed <em>kind</em> and who needs it.</summary>
    public sealed record PackLine(PackKind Kind, string Label, IReadOnlyList<string> NeededBy,
        bool Installed, bool CoveredElsewhere, bool SeatActive)
    {
        public PackKind Kind { get; init; } = Kind;
        public string Label { get; init; } = Label;            // this pack's user-facing name
        public IReadOnlyList<string> NeededBy { get; init; } = NeededBy; // the distinct instruments named
        public bool Installed { get; init; } = Installed;           // a DECLARING instrument on this machine has it
        public bool CoveredElsewhere { get; init; } = CoveredElsewhere;    // no declaring instrument HERE, but one somewhere on this machine does
        public bool SeatActive { get; init; } = SeatActive;
        public bool Done => Installed || CoveredElsewhere;
        public bool Free => IsFree(Kind);
        public bool InStore => DataWizard.InStore(Kind);
        public bool NeedsSeat => DataWizard.NeedsSeat(Kind);
    }

    /// <summary>The wizard's steps, in order.</summary>
    public enum Step
    {
        Buy,
        UseHere,
        Download,
        Ready,
    }

    /// <summary>How much of the needed paid data is in use on this computer.</summary>
    public enum UseFill
    {
        Empty,
        Partial,
        Full,
    }

    /// <summary>How many of the paid lines have their seat in use on this computer.</summary>
    public static UseFill UseCoverage(IReadOnlyList<PackLine> lines, string root = null)
    {
        var paid = lines.Where(l => l.NeedsSeat).ToList();
        var seats = ProductSeats.Load(root);
        var used = paid.Count(l => seats.Contains(l.Kind));
        return used == 0 ? UseFill.Empty : used < paid.Count ? UseFill.Partial : UseFill.Full;
    }

    public static readonly string[] StepNames = ["Buy subscription", "Use on this computer", "Download data", "Ready"];

    /// <summary>Pages shown under the use-on-this-computer step.</summary>
    public static readonly string[] UseSubStepNames =
        ["Select data products", "Get code from email for products", "Activate on this computer"];

    /// <summary>
    /// First sub-page: Select when the seat is active or no code was requested yet; Activate once a
    /// code was requested (the email-only middle is reached by clicking Next from Select).
    /// </summary>
    public static UseSubStep FirstUseSubStep(bool seatActive, bool codeRequested)
    {
        if (seatActive) return UseSubStep.SelectProducts;
        return codeRequested ? UseSubStep.Activate : UseSubStep.SelectProducts;
    }

    /// <summary>Pages under use step — default landing is Select; Activate only after Email sends a code.</summary>
    public enum UseSubStep
    {
        SelectProducts,
        EmailCode,
        Activate,
    }

    /// <summary>
    /// Which step opens first. Fresh machine / unbought: buy (Get your data first — they probably
    /// haven't bought yet). Bought but seat inactive: use on this computer. Seat active but data
    /// missing: download. Partially synced: download (resume). Fully synced: ready.
    /// Pure function for testing; ordering is enforced by the UI.
    /// </summary>
    public static Step FirstIncomplete(bool seatActive, DataPack.DataStatus status, bool boughtConfirmed = false)
    {
        if (!seatActive)
            return boughtConfirmed ? Step.UseHere : Step.Buy;
        if (status == null)
            return Step.Download;
        return status.Complete ? Step.Ready : Step.Download;
    }

    /// <summary>
    /// Which step opens first when more than one data package is in play. If every pack sold in the
    /// store is done (installed here or covered elsewhere), the user is Ready. When nothing is in use
    /// on this computer yet and a paid pack is needed, it opens on "Use on this computer"; otherwise
    /// on Download.
    /// </summary>
    public static Step FirstIncompleteFor(bool seatActive, IReadOnlyList<PackLine> lines,
        bool boughtConfirmed = false, string root = null)
    {
        if (!seatActive)
            return boughtConfirmed ? Step.UseHere : Step.Buy;
        var paid = lines.Where(l => l.InStore).ToList();
        if (paid.Count > 0 && paid.All(l => l.Done))
            return Step.Ready;
        if (UseCoverage(lines, root) == UseFill.Empty
            && lines.Any(l => l.NeedsSeat))
            return Step.UseHere;
        return Step.Download;
    }

    public static Step FirstIncomplete(string uuid, string root = null)
        => FirstIncomplete(SeatActive(root), DataPack.Status(uuid, root), false);

    /// <summary>Status text for the selected packs; free map / missing data still steer the non-paid lines.</summary>
    public static string StatusBlurb(IReadOnlyList<PackLine> lines, bool seatActive, string scopePhrase)
    {
        var paid = lines.Where(l => l.NeedsSeat).ToList();
        var free = lines.Where(l => l.Free).ToList();
        var soon = lines.Where(l => !l.InStore).ToList();
        var bits = new List<string> { scopePhrase.TrimEnd('.') + "." };
        if (!seatActive)
            bits.Add(paid.Count > 0
                ? "Buy any packs you still need, then use your aviation data on this computer before downloading."
                : "No paid aviation data is required for this selection.");
        else
        {
            int seatDone = paid.Count(l => l.SeatActive);
            if (paid.Count > 0)
                bits.Add(seatDone == 0
                    ? "Use your aviation data on this computer before downloading paid packs."
                    : seatDone < paid.Count
                        ? $"{seatDone} of {paid.Count} paid data products are in use on this computer — go back to Use on this computer to add more."
                        : "All needed paid data products are in use on this computer.");
            int installedN = lines.Count(l => l.Done);
            if (installedN > 0)
                bits.Add($"{installedN} pack(s) already installed (green check).");
        }
        if (free.Count > 0)
            bits.Add("Map data is free and downloads with Download data.");
        if (soon.Count > 0)
            bits.Add(string.Join(", ", soon.Select(l => l.Label)) + ": coming soon.");
        foreach (var l in paid.Where(l => !l.Done))
        {
            var hint = BundleHint(l.Kind);
            if (!string.IsNullOrEmpty(hint) && !bits.Any(x => x.Contains(hint.Trim(), StringComparison.Ordinal)))
                bits.Add(hint.Trim());
        }
        return string.Join(" ", bits);
    }
}
