namespace InstrumentStudio.Core;

/// <summary>
/// Presents the GNS430 vertical deflection and flag locals (one set per unit)
/// as the standard GPS GSI NEEDLE and HSI GSI NEEDLE VALID variables.
///
///   Needle: the unit's VDEF divided by 0.01968503937007874
///   Valid:  true while the unit's VFLAG reads 0
///
/// Unit 1 takes precedence over unit 2. When neither unit has reported, the
/// simulator's own value is passed through unchanged.
/// </summary>
public static class MsfsGnsGlide
{
    public const string Needle = "GPS GSI NEEDLE";
    public const string Valid = "HSI GSI NEEDLE VALID";

    public readonly record struct Unit(
        bool VdefSeen, double VdefDots,
        bool VflagSeen, double Vflag
    );

    private readonly record struct Listener(string Name, Action<object> Push);

    private static readonly object Gate = new();
    private static readonly List<Listener> Listeners = [ ];
    private static bool _watching;

    // One slot per GNS unit (1 and 2)
    private static Unit _one;
    private static Unit _two;

    // Whether unit 1's own (_1) names have reported
    private static bool _oneOwnVdef;
    private static bool _oneOwnVflag;

    public static bool IsNeedle(string name) => Same(name, Needle);

    public static bool IsValid(string name) => Same(name, Valid);

    public static bool Matches(string name) => IsNeedle(name) || IsValid(name);

    // Comparison ignores surrounding whitespace, case and any ':index' suffix.
    private static bool Same(string name, string published)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var trimmed = name.Trim();
        var colon = trimmed.IndexOf(':');
        if (colon >= 0)
            trimmed = trimmed[ .. colon];

        return trimmed.Equals(published, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryOverlay(string simVar, object? simValue, Unit unit1, Unit unit2, out object? value)
    {
        value = simValue;
        if (IsNeedle(simVar))
        {
            if (unit1.VdefSeen)
            {
                value = unit1.VdefDots / 0.01968503937007874d;
                return true;
            }

            if (unit2.VdefSeen)
            {
                value = unit2.VdefDots / 0.01968503937007874d;
                return true;
            }

            return false;
        }

        if (IsValid(simVar))
        {
            if (unit1.VflagSeen)
            {
                value = unit1.Vflag == 0 ? true : false;
                return true;
            }

            if (unit2.VflagSeen)
            {
                value = unit2.Vflag == 0 ? true : false;
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>Returns the overlaid value when one is known, otherwise the
    /// simulator's own value.</summary>
    public static object? Present(string simVar, object? simValue)
    {
        Ensure();
        Unit unit1;
        Unit unit2;
        lock (Gate)
        {
            unit1 = _one;
            unit2 = _two;
        }

        return TryOverlay(simVar, simValue, unit1, unit2, out var value) ? value : simValue;
    }

    /// <summary>Registers a callback that receives each new overlaid value
    /// for the given variable.</summary>
    public static void Listen(string simVar, Action<object> push)
    {
        if (!Matches(simVar) || push is null)
            return;

        Ensure();
        Unit unit1;
        Unit unit2;
        lock (Gate)
        {
            Listeners.Add(new Listener(simVar, push));
            unit1 = _one;
            unit2 = _two;
        }

        // Announce what is already known.
        if (TryOverlay(simVar, null, unit1, unit2, out var value))
            push(value!);
    }

    public static void ResetPublished()
    {
        lock (Gate)
        {
            _one = default;
            _two = default;
            _oneOwnVdef = false;
            _oneOwnVflag = false;
        }
    }

    /// <summary>Stores a new VDEF and/or VFLAG reading for unit 1 or 2 and
    /// notifies the listeners.</summary>
    public static void Remember(int slot, double? vdefDots, double? vflag)
    {
        if (slot is not (1 or 2))
            return;

        lock (Gate)
        {
            var unit = slot == 1 ? _one : _two;
            if (vdefDots is { } d)
                unit = unit with { VdefSeen = true, VdefDots = d };
            if (vflag is { } f)
                unit = unit with { VflagSeen = true, Vflag = f };

            if (slot == 1)
                _one = unit;
            else
                _two = unit;
        }

        Notify();
    }

    private static void Ensure()
    {
        void watch(string name, int slot, bool junction, bool forVdef)
        {
            Live.Sim.WatchLocal(name, (double n) =>
            {
                if (junction)
                {
                    // The shared name only fills slot 1 while unit 1's own
                    // name has not reported yet.
                    bool seen;
                    lock (Gate)
                        seen = forVdef ? _oneOwnVdef : _oneOwnVflag;
                    if (seen)
                        return;
                }
                else if (slot == 1)
                {
                    lock (Gate)
                    {
                        if (forVdef)
                            _oneOwnVdef = true;
                        else
                            _oneOwnVflag = true;
                    }
                }

                if (forVdef)
                    Remember(slot, n, null);
                else
                    Remember(slot, null, n);
            });
        }

        lock (Gate)
        {
            if (_watching)
                return;
            _watching = true;
        }

        // The _1/_2 names belong to each unit; the names without a suffix
        // are shared and feed slot 1
        watch("L:GNS430_CDI_VDEF_1", 1, false, true);
        watch("L:GNS430_CDI_VDEF_2", 2, false, true);
        watch("L:GNS430_CDI_VDEF", 1, true, true);
        watch("L:GNS430_CDI_VFLAG_1", 1, false, false);
        watch("L:GNS430_CDI_VFLAG_2", 2, false, false);
        watch("L:GNS430_CDI_VFLAG", 1, true, false);
    }

    private static void Notify()
    {
        Listener[] listeners;
        Unit unit1, unit2;
        lock (Gate)
        {
            listeners = [.. Listeners];
            unit1 = _one;
            unit2 = _two;
        }

        foreach (var listener in listeners)
            if (TryOverlay(listener.Name, null,unit1, unit2, out var value))
                listener.Push(value!);
    }
}
