using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Hardware;
using static InstrumentStudio.Core.Live;

namespace InstrumentStudio.Desktop.Views;

/// <summary>
/// Smart port list for the simulator connect bar: show suggested ports, fold
/// in controller ports the moment they are seen, suggest a just-plugged or
/// just-flashed port, and watch in the background so a new controller appears
/// without touching anything.
///
/// Design rules:
///  - Connecting to our controller IS the match; it does not need a verdict.
///  - Chip class comes from a LIVE probe of reachable candidates (EspIdentifier).
///  - Background work catches everything and gives up quietly; it must never
///    toast a warning, and must never run while the list is open.
/// </summary>
internal static class PortPicker
{
    private sealed class State
    {
        public bool Filling;
        public bool Paused;
        public bool Hooked;
        public bool Checking;
        public bool Identify;
        public string? Fresh;
        public HashSet<string>? Known;            // ports whose identity we have checked
        public Dictionary<string, EspChipInfo> Chips = new(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, string> Probed = new Dictionary<string, string>();
        public TextBlock? Status;
        public string? UserPick;
        public string? Signature;
        public string? Controller;
        public string? ProfilePort;
        public IReadOnlyList<SerialPortEntry> Entries = [];
        public DispatcherTimer? Timer;
    }

    // One state per combo box, keyed by the box itself so lifetime is the
    // visual's lifetime: no stale pointers, no construction order to get wrong.
    private static readonly ConditionalWeakTable<ComboBox, State> States = [];
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#4FB3FF"));

    /// <summary>How often the background poll re-lists ports.</summary>
    public static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1.5);

    private static State Get(ComboBox box) => States.GetValue(box, _ => new State());

    private static IReadOnlyDictionary<string, string> Controllers()
    {
        // An idle bus (no instrument running) is pumped here, so a controller it opened is named.
        try { Hardware.PumpIfIdle(); return Hardware.UsbControllerPorts(); } catch { return new Dictionary<string, string>(); }
    }

    /// <summary>Ports + controller set: the watch only rebuilds when this changes.</summary>
    private static string Signature(IReadOnlyDictionary<string, string> veltevik) =>
        string.Join(",", SerialPortCatalog.PortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        + "|" + string.Join(",", veltevik.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + "=" + k.Value));

    /// <summary>
    /// The controller this box is talking to and the port its profile targets.
    /// Changing controller resets the user's manual pick - it belonged to the
    /// old controller.
    /// </summary>
    public static void SetContext(ComboBox box, string? controller, string? profilePort)
    {
        var s = Get(box);
        if (!string.Equals(s.Controller, controller, StringComparison.OrdinalIgnoreCase))
            s.UserPick = null;
        s.Controller = controller;
        s.ProfilePort = profilePort;
    }

    /// <summary>The box's current manual pick, if any.</summary>
    public static string? UserPick(ComboBox box) => Get(box).UserPick;

    /// <summary>Set the manual pick to <paramref name="port"/>.</summary>
    public static void SetUserPick(ComboBox box, string port) => Get(box).UserPick = port;

    /// <summary>True while a scan is running.</summary>
    public static bool IsChecking(ComboBox box) => Get(box).Checking;

    /// <summary>A connect is in flight: stop listing and probing until it resolves.</summary>
    public static void SetPaused(ComboBox box, bool paused) => Get(box).Paused = paused;

    /// <summary>Whether re-checks also identify the chips (the Scan preference).</summary>
    public static void SetIdentify(ComboBox box, bool on) => Get(box).Identify = on;

    private static void MarkFresh(State s, string port)
    {
        s.Fresh = port;
        s.UserPick = null;                  // a new controller trumps an old choice
        s.Chips.Remove(port);               // a just-flashed / just-plugged port must be re-checked
    }

    /// <summary>
    /// Plug-in flow: poll until a brand-new port appears, mark it as fresh,
    /// check the ports, and return it - or null on timeout or cancel.
    /// </summary>
    public static async Task<string?> DetectPlugIn(ComboBox box, TimeSpan timeout,
        CancellationToken cancel, Action<int>? tick = null)
    {
        var s = Get(box);
        var baseline = new HashSet<string>(SerialPortCatalog.PortNames(), StringComparer.OrdinalIgnoreCase);
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            tick?.Invoke((int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds));
            try { await Task.Delay(400, cancel); }
            catch (OperationCanceledException) { return null; }
            var now = SerialPortCatalog.PortNames();
            baseline.IntersectWith(now);     // a port that left counts as new later
            var added = SerialPortCatalog.NewPorts(baseline, now);
            if (added.Count > 0)
            {
                MarkFresh(s, added[0]);
                s.Known = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
                await Check(box);
                return added[0];
            }
        }
        return null;
    }

    /// <summary>
    /// (Re)build the box's items, remembered controllers, the suggested port, and
    /// the port-name templates. Returns the fresh entries.
    /// </summary>
    public static IReadOnlyList<SerialPortEntry> Fill(ComboBox box)
    {
        var s = Get(box);
        Hook(box, s);

        // Live now + last probe: a controller already found in this session
        // must not vanish just because the live list had nothing to say.
        var veltevik = new Dictionary<string, string>(Controllers(), StringComparer.OrdinalIgnoreCase);
        var present = SerialPortCatalog.PortNames();
        foreach (var k in s.Chips.Keys.Where(k => !present.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            s.Chips.Remove(k);
        if (s.Fresh != null && !present.Contains(s.Fresh, StringComparer.OrdinalIgnoreCase))
            s.Fresh = null;
        s.Known ??= new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        foreach (var (port, chip) in s.Probed)
            if (!veltevik.ContainsKey(port) && present.Contains(port, StringComparer.OrdinalIgnoreCase))
                veltevik[port] = chip;
        var memory = PortMemory.Load();
        if (memory.SawControllers(veltevik)) memory.Save();
        var entries = SerialPortCatalog.Scan(veltevik, memory.Hints(s.Controller, s.ProfilePort) with { Fresh = s.Fresh }, s.Chips);
        s.Entries = entries;
        s.Signature = Signature(veltevik);

        var byPort = entries.ToDictionary(e => e.Port, StringComparer.OrdinalIgnoreCase);
        var candidates = entries.Select(e => e.Port).ToArray();
        var pick = SerialPortCatalog.Choose(entries, s.UserPick);

        s.Filling = true;
        try
        {
            box.ItemTemplate = new FuncDataTemplate<string>((port, _) =>
            {
                var t = new TextBlock { Text = port };
                if (port != null && byPort.TryGetValue(port, out var e))
                {
                    t.Text = e.Label + (e.Suggested ? "  ← suggested" : "");
                    if (e.Suggested) { t.FontWeight = FontWeight.Bold; t.Foreground = Accent; }
                    else if (e.Kind is SerialPortKind.NotEsp32 or SerialPortKind.NotController) t.Opacity = 0.6;
                }
                return t;
            });
            box.ItemsSource = candidates;
            box.SelectedItem = pick;                 // no controller at all: no selection is honest
            if (box.SelectedIndex < 0 && pick != null) box.SelectedIndex = Array.IndexOf(candidates, pick);
        }
        finally { s.Filling = false; }
        return entries;
    }

    /// <summary>The status line the picker reports its progress on.</summary>
    public static void SetStatus(ComboBox box, TextBlock status) => Get(box).Status = status;

    /// <summary>
    /// Resolve what is plugged in, then rebuild the list and pick.
    /// </summary>
    public static async Task Check(ComboBox box)
    {
        var s = Get(box);
        var entries = Fill(box);             // immediate usable pick
        if (s.Paused || s.Checking) return;
        var candidates = SerialPortCatalog.ProbeCandidates(entries);
        if (candidates.Count == 0) return;

        s.Checking = true;
        if (s.Status != null) s.Status.Text = "Checking ports…";
        try
        {
            // Controllers first.
            var veltevik = await Task.Run(() =>
            {
                try { return Hardware.CheckPortsNow(candidates); } catch { return new Dictionary<string, string>(); }
            });
            s.Probed = veltevik;
            if (s.Identify && !s.Paused)
            {
                // Chip identification is the deliberate second step, only for
                // candidates not identified yet.
                var ask = SerialPortCatalog.ProbeCandidates(Fill(box)).Where(p => !s.Chips.ContainsKey(p)).ToList();
                if (ask.Count > 0)
                {
                    if (s.Status != null) s.Status.Text = "Identifying chips…";
                    var ids = await Task.Run(async () =>
                    {
                        try { return await EspIdentifier.RunAsync(ask); } catch { return new Dictionary<string, EspChipInfo>(); }
                    });
                    foreach (var (port, info) in ids) s.Chips[port] = info;
                }
            }
        }
        finally
        {
            s.Checking = false;
            if (s.Status != null) s.Status.Text = "";
        }
        if (!s.Paused) Fill(box);
    }

    /// <summary>A successful flash means we know exactly which unit is plugged in.</summary>
    public static void RememberFlash(ComboBox box, string port)
    {
        var s = Get(box);
        var veltevik = s.Entries.FirstOrDefault(e => e.Port.Equals(port, StringComparison.OrdinalIgnoreCase))?.Controller ?? s.Controller;
        var memory = PortMemory.Load();
        memory.Flashed(port, veltevik);
        memory.Save();
    }

    // Selection changes only count when the user made them - Fill sets the pick itself.
    private static void Hook(ComboBox box, State s)
    {
        if (s.Hooked) return;
        s.Hooked = true;
        box.SelectionChanged += (_, _) => { if (!s.Filling && box.SelectedItem is string p) s.UserPick = p; };

        s.Timer = new DispatcherTimer { Interval = WatchInterval };
        s.Timer.Tick += (_, _) =>
        {
            if (s.Paused || s.Checking || box.IsDropDownOpen) return;
            try
            {
                var now = SerialPortCatalog.PortNames();
                // Diff against what we last CHECKED, not against the previous
                // poll, so a rebuild in between cannot swallow a new port.
                var arrived = s.Known != null
                    ? SerialPortCatalog.NewPorts(s.Known, now) : Array.Empty<string>();
                s.Known = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
                if (arrived.Count > 0) { MarkFresh(s, arrived[0]); _ = Check(box); }
                else if (Signature(Controllers()) != s.Signature) Fill(box);
            }
            catch { /* silence: the next tick retries */ }
        };
        box.AttachedToVisualTree += (_, _) => s.Timer.Start();
        box.DetachedFromVisualTree += (_, _) => s.Timer.Stop();
        if (TopLevel.GetTopLevel(box) != null) s.Timer.Start();
    }
}
