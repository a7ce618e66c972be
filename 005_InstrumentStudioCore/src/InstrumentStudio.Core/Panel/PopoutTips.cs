/*
 * Chooses which simulator pop-out tips to show from the open windows and running process names.
 * Choose treats a simulator as seen when a process name or window belongs to it. If any seen
 * simulator has no pop-out window, it returns a prominent plan for just those simulators.
 * Otherwise it returns a compact plan listing both simulators, seen ones first. Window ownership
 * goes by process name, and title or class are consulted only when the process name is empty.
 */
using System;

using System.Collections.Generic;

using System.Linq;






namespace InstrumentStudio.Core.Panel;


public static class PopoutTips
{
    public const string MsfsName = "MSFS 2020/2024";
    public const string XPlaneName = "X-Plane 11/12";

    public const string MsfsTip =
        "Hold Right Alt and click a cockpit screen (for example the G1000 PFD or MFD) to pop it out into its own window, then pick it here.";

    public const string XPlaneTip =
        "Click a cockpit screen (for example the G1000 PFD or MFD) to open its popup, " +
        "then click the upper-right Window mode button so it becomes its own window, and pick it here.";

    public const string KeyboardNote =
        "Pop-out keystrokes need a real keyboard. A remote-desktop app on a phone may not send Right Alt.";

    public const string HelpTip =
        "How to pop a cockpit screen out into its own window";

    /// <summary>
    /// Without a popout class, a window narrower or shorter than this is never counted as an MSFS
    /// pop-out.
    /// </summary>
    const int MsfsPopoutMinEdge = 240;

    /// <summary>
    /// Any value other than Msfs maps to X-Plane here and in Tip.
    /// </summary>
    public static string Name(PopoutSim sim) => sim == PopoutSim.Msfs ? MsfsName : XPlaneName;

    public static string Tip(PopoutSim sim) => sim == PopoutSim.Msfs ? MsfsTip : XPlaneTip;

    public static string Line(PopoutSim sim) => Name(sim) + ": " + Tip(sim);

    /// <summary>
    /// Examples: MSFS running with only its main window gives Prominent [Msfs]. Nothing seen gives
    /// Compact [Msfs, XPlane]. X-Plane seen with a pop-out gives Compact [XPlane, Msfs].
    /// </summary>
    public static PopoutTipPlan Choose(IEnumerable<WindowSight>? windows, IEnumerable<string>? processNames = null)
    {
        var all = windows != null ? windows.ToList() : new List<WindowSight>();

        var msfsSeen = Seen(PopoutSim.Msfs, all, processNames);
        var xSeen = Seen(PopoutSim.XPlane, all, processNames);

        var lost = new List<PopoutSim>();
        if (msfsSeen && !HasPopout(PopoutSim.Msfs, all)) lost.Add(PopoutSim.Msfs);
        if (xSeen && !HasPopout(PopoutSim.XPlane, all)) lost.Add(PopoutSim.XPlane);

        if (lost.Count > 0)
        {
            return new PopoutTipPlan(PopoutTipMode.Prominent, lost);
        }

        var pair = new List<PopoutSim>();
        if (msfsSeen) pair.Add(PopoutSim.Msfs);
        if (xSeen) pair.Add(PopoutSim.XPlane);
        if (!pair.Contains(PopoutSim.Msfs)) pair.Add(PopoutSim.Msfs);
        if (!pair.Contains(PopoutSim.XPlane)) pair.Add(PopoutSim.XPlane);
        return new PopoutTipPlan(PopoutTipMode.Compact, pair);
    }

    /// <summary>
    /// A null list counts as empty. For X-Plane, the largest non-popout window with a main title is
    /// taken as the main window, and any other window of the simulator counts as a pop-out. So main
    /// plus one more window gives true, while the main window alone gives false.
    /// </summary>
    public static bool HasPopout(PopoutSim sim, IEnumerable<WindowSight> windows)
    {
        var mine = (windows ?? Array.Empty<WindowSight>()).Where(w => Belongs(sim, w)).ToList();
        if (mine.Count == 0) return false;

        if (sim == PopoutSim.Msfs) return mine.Any(IsMsfsPopout);

        WindowSight? main = null;
        long best = -1;
        foreach (var w in mine)
        {
            if (!IsMainTitle(sim, w.Title) || IsPopoutClass(w.ClassName)) continue;
            var area = (long)Math.Max(0, w.Width) * Math.Max(0, w.Height);
            if (main == null || area > best)
            {
                main = w;
                best = area;
            }
        }

        foreach (var w in mine)
        {
            if (ReferenceEquals(w, main)) continue;
            if (IsPopoutClass(w.ClassName)) return true;
            if (!ReferenceEquals(w, main)) return true;
        }
        return false;
    }

    /// <summary>
    /// A popout class always counts. Otherwise the window needs both edges of at least 240 and a
    /// non-empty title that is not the main title. For example, a 300x200 window titled "PFD" gives
    /// false.
    /// </summary>
    static bool IsMsfsPopout(WindowSight w)
    {
        if (IsPopoutClass(w.ClassName)) return true;
        if (w.Width < MsfsPopoutMinEdge || w.Height < MsfsPopoutMinEdge) return false;
        var title = (w.Title ?? "").Trim();
        if (title.Length == 0) return false;
        return !IsMainTitle(PopoutSim.Msfs, title);
    }

    static bool Seen(PopoutSim sim, IReadOnlyList<WindowSight> windows, IEnumerable<string>? processNames)
    {
        if (processNames != null)
        {
            foreach (var n in processNames)
            {
                if (IsProcess(sim, n)) return true;
            }
        }
        foreach (var w in windows)
        {
            if (Belongs(sim, w)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reduces the name with Bare first. MSFS matches by the "FlightSimulator" prefix. X-Plane
    /// matches by the installer's check or the exact name X-System.
    /// </summary>
    public static bool IsProcess(PopoutSim sim, string? name)
    {
        var bare = Bare(name);
        if (bare.Length == 0) return false;
        if (sim == PopoutSim.Msfs) return bare.StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase);
        return XPlanePluginInstaller.IsXPlaneProcessName(bare)
            || bare.Equals("X-System", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A known process name belonging to another program returns false even when the title matches.
    /// Title and class are used only when the process name is empty.
    /// </summary>
    static bool Belongs(PopoutSim sim, WindowSight w)
    {
        if (IsProcess(sim, w.ProcessName)) return true;
        if (!ProcessUnknown(w.ProcessName)) return false;

        if (IsMainTitle(sim, w.Title)) return true;
        if (sim == PopoutSim.XPlane && IsXPlaneClass(w)) return true;
        return false;
    }

    static bool ProcessUnknown(string? name) => Bare(name).Length == 0;

    /// <summary>
    /// Exact class X-System or X-Plane matches. Otherwise the class must contain "popout", and then
    /// an X-Plane process or a class containing Rxp, X-Plane or XPlane matches.
    /// </summary>
    static bool IsXPlaneClass(WindowSight w)
    {
        var cls = w.ClassName ?? "";
        if (cls.Equals("X-System", StringComparison.OrdinalIgnoreCase)
            || cls.Equals("X-Plane", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!IsPopoutClass(cls)) return false;

        if (IsProcess(PopoutSim.XPlane, w.ProcessName)) return true;
        return cls.Contains("Rxp", StringComparison.OrdinalIgnoreCase)
            || cls.Contains("X-Plane", StringComparison.OrdinalIgnoreCase)
            || cls.Contains("XPlane", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsPopoutClass(string? cls) =>
        !string.IsNullOrWhiteSpace(cls)
        && cls.Contains("popout", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// X-Plane examples: "X-Plane", "X-Plane 12" and "X-Plane12" give true, while "X-PlaneMap"
    /// gives false. For MSFS, the title only needs to contain the full simulator name.
    /// </summary>
    public static bool IsMainTitle(PopoutSim sim, string? title)
    {
        var bare = (title ?? "").Trim();
        if (bare.Length == 0) return false;

        if (sim == PopoutSim.Msfs)
        {
            return bare.Contains("Microsoft Flight Simulator", StringComparison.OrdinalIgnoreCase);
        }

        if (bare.Equals("X-System", StringComparison.OrdinalIgnoreCase)
            || bare.StartsWith("X-System ", StringComparison.OrdinalIgnoreCase)) return true;

        if (!bare.StartsWith("X-Plane", StringComparison.OrdinalIgnoreCase)) return false;
        if (bare.Length == "X-Plane".Length) return true;
        var next = bare["X-Plane".Length];
        return next == '\t' || next == ' ' || char.IsDigit(next);
    }

    /// <summary>
    /// Trims spaces and quotes, keeps the text after the last slash or backslash, and drops ".exe".
    /// For example, "\"C:\\Sims\\X-Plane.exe\"" becomes "X-Plane". A trailing slash is not cut, so
    /// the name is kept whole.
    /// </summary>
    static string Bare(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var n = name.Trim().Trim('"');
        var slash = Math.Max(n.LastIndexOf('\\'), n.LastIndexOf('/'));
        if (slash >= 0 && slash < n.Length - 1) n = n[(slash + 1)..];
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n;
    }
}
