/*
 * Holds the tip mode and the ordered simulators chosen by PopoutTips.Choose. Matches compares the
 * mode and then the list element by element, so the same simulators in a different order count as
 * a different plan, and a null plan never matches.
 */
using System.Linq;
using System.Collections.Generic;

namespace InstrumentStudio.Core.Panel;

public sealed class PopoutTipPlan
{
    public PopoutTipMode Mode { get; }

    public IReadOnlyList<PopoutSim> Shown { get; }

    public bool Prominent => Mode == PopoutTipMode.Prominent;

    public PopoutTipPlan(PopoutTipMode mode, IReadOnlyList<PopoutSim> shown)
    {
        Mode = mode;
        Shown = shown;
    }

    public bool Matches(PopoutTipPlan? other)
    {
        if (other == null || other.Mode != Mode || other.Shown.Count != Shown.Count) return false;
        for (var a = 0; a < Shown.Count; a++)
        {
            if (other.Shown[a] != Shown[a]) return false;
        }
        return true;
    }
}
