namespace InstrumentStudio.Core;

/// <summary>
/// Delivers MsfsRoute plans to every live simulator bus, and replays the latest plan onto every bus that connects later, so a
/// panel started afterwards does not wait for a plan that never changes again.
/// </summary>
public static class MsfsRouteFeed
{
    private static readonly object Gate = new();
    private static readonly List<WeakReference<SimBus>> Buses = new();
    private static MsfsRoute.Plan? Latest;
    private static string LoggedKey = "";

    /// <summary>Connect hook: adds a bus once and replays the latest plan onto it. Dead buses fall off the list; the feed never
    /// keeps a bus alive.</summary>
    public static void Watch(SimBus? bus)
    {
        if (bus is null) return;
        lock (Gate)
        {
            Buses.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (WeakReference<SimBus> watched in Buses)
                if (watched.TryGetTarget(out SimBus? known) && ReferenceEquals(known, bus))
                {
                    if (Latest is not null) MsfsRoute.Publish(bus, Latest);   // already watched: replay the latest plan
                    return;
                }
            Buses.Add(new WeakReference<SimBus>(bus));
            if (Latest is not null) MsfsRoute.Publish(bus, Latest);
        }
    }

    /// <summary>Forgets the last logged plan, so the next one is logged again.</summary>
    public static void ResetSession() { lock (Gate) LoggedKey = ""; }

    /// <summary>Key of a plan for change detection: count, dest, the first eight idents, the watch text and the choice.</summary>
    public static string ChangeKey(MsfsRoute.Plan plan, string? choice, string? watch = null)
    {
        string idents = string.Join(" ", plan.Fixes.Take(8).Select(f => f.Ident));
        string tail = string.IsNullOrWhiteSpace(watch) ? "" : " " + watch.Trim();
        return $"{plan.Count} {plan.Dest} {idents}{tail}|{choice}";
    }

    /// <summary>Ident of the latest plan's active fix (or its dest), empty when there is none.</summary>
    public static string ActiveIdent()
    {
        lock (Gate)
        {
            MsfsRoute.Plan? plan = Latest;
            if (plan is null || plan.Count <= 0) return "";
            int index = plan.Active >= 0 ? plan.Active : plan.Dest;
            if (index < 0 || index >= plan.Fixes.Count) return "";
            return plan.Fixes[index].Ident ?? "";
        }
    }

    /// <summary>Publishes a plan onto every live bus and logs it when it changed.</summary>
    public static void Receive(MsfsRoute.Plan plan, string? detail = null, string? choice = null, string? watch = null)
    {
        lock (Gate)
        {
            Latest = plan;
            foreach (WeakReference<SimBus> watched in Buses.ToArray())
                if (watched.TryGetTarget(out SimBus? bus)) MsfsRoute.Publish(bus, plan);
            string key = ChangeKey(plan, choice, watch);
            if (key == LoggedKey) return;
            LoggedKey = key;
            string idents = string.Join(" ", plan.Fixes.Take(8).Select(f => f.Ident));
            InstrumentStudio.Core.Panel.LaunchTimer.Log($"MSFS route: {plan.Count} fixes, dest {plan.Dest}"
                + (idents.Length > 0 ? ", " + idents : "") + (string.IsNullOrWhiteSpace(detail) ? "" : ". " + detail) + ".");
        }
    }
}
