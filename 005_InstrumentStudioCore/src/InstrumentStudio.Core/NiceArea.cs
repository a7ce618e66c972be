using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core;

/// <summary>One panel-area member, ready for the host to wire.
/// Anchor carries value, label and drag-along; Inner is the dial nested inside an
/// outer dial's area (an altimeter knob's baro twin, null where there is none);
/// Push is the centre push switch sitting in a knob's area (the compass SET).
/// GAP-095.</summary>
public sealed record NiceArea(SceneNode Anchor, SceneNode Outer, SceneNode Inner, SceneNode Push)
{
    private static bool Live(SceneNode n) => n.Visible && !n.Removed;
    private static double Cx(SceneNode n) => n.X + n.W / 2.0;
    private static double Cy(SceneNode n) => n.Y + n.H / 2.0;
    public static double Radius(SceneNode n) => System.Math.Max(n.W, n.H) / 2.0;
    private static double Dist2(SceneNode n, double x, double y) => (Cx(n) - x) * (Cx(n) - x) + (Cy(n) - y) * (Cy(n) - y);
    private static bool Inside(SceneNode dial, double x, double y)
        => Dist2(dial, x, y) <= Radius(dial) * Radius(dial);
    private static bool SameRect(SceneNode a, SceneNode b) => a.X == b.X && a.Y == b.Y && a.W == b.W && a.H == b.H;

    /// <summary>Resolve the user's panel area around a tapped dial, switch or
    /// button: the enclosing dial is the knob, the dial nested inside it is its
    /// baro twin, and a switch sitting in the knob is its push button.
    /// A dial tapped with nothing around it is its own area. Null for anything
    /// without a panel area, so the host keeps its single-member click.</summary>
    public static NiceArea? Resolve(IEnumerable<SceneNode> nodes, SceneNode tapped)
    {
        if (tapped.Kind is not ("dial" or "switch" or "button")) return null;
        var all = nodes.Where(Live).ToList();
        double x = Cx(tapped), y = Cy(tapped);
        int Z(SceneNode n) => all.IndexOf(n) is var i and >= 0 ? i : int.MaxValue;
        var outer = all.Where(n => n.Kind == "dial" && Inside(n, x, y))
            .OrderByDescending(Radius)
            .ThenBy(n => Dist2(n, x, y))
            .ThenBy(Z)
            .FirstOrDefault();
        if (outer is null)
        {
            if (tapped.Kind != "dial") return null;
            outer = tapped;
        }
        double ox = Cx(outer), oy = Cy(outer);
        var inner = all.Where(n => n != outer && n.Kind == "dial"
                && Inside(outer, Cx(n), Cy(n))
                && (Radius(n) < Radius(outer) || (SameRect(n, outer) && Z(n) > Z(outer))))
            .OrderBy(n => Dist2(n, ox, oy))
            .ThenByDescending(Radius)
            .ThenBy(Z)
            .FirstOrDefault();
        var push = all.Where(n => n.Kind is "switch" or "button" && Inside(outer, Cx(n), Cy(n)))
            .OrderBy(n => Dist2(n, ox, oy))
            .FirstOrDefault();
        return new NiceArea(outer, outer, inner, push);
    }

    /// <summary>Wire the area into one grab point, mirroring what the host does
    /// for a single control: Anchor is the target, dir is the wheel sign,
    /// push is the engage (true) or release (false) signal, and Inner gets a
    /// second turn without reassigning the grab (the host wires that hook).</summary>
    public NiceTarget ToTarget(object owner, Func<bool> alive,
        Action<SceneNode, int> turn, Action<SceneNode, bool> push)
        => new(owner, Anchor, () => alive() && !Anchor.Removed,
            dir => turn(Anchor, dir),
            down => { if (Push != null) push(Push, down); },
            Inner == null ? null : dir => turn(Inner, dir));
}
