using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using SkiaSharp;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Core.VELTEVIKApi;

namespace InstrumentStudio.Core.Panel;

/// <summary>The headless side: unpack each instrument into memory, build its scene, run its
/// script, and compose the panel onto one canvas (index 0,0 at the panel's top-left). Runs no
/// audio.</summary>
public sealed class PanelRuntime : IDisposable
{
    /// <summary>The panel this was opened for.</summary>
    public PanelDocument Document { get; }

    /// <summary>Identifies this running panel to the instruments that join it.</summary>
    public string Session { get; }

    /// <summary>An instrument changed one of its user properties: instance id, name, value.</summary>
    public event Action<string, string, string>? PropertyChanged;

    /// <summary>The sim data bus the instruments read from.</summary>
    public SimBus Bus => _bus;

    /// <summary>Load notes and script errors, in order.</summary>
    public List<string> Messages { get; } = new();

    /// <summary>How many instruments are running as watermarked demos.</summary>
    public int DemoCount => _slots.Count(s => s.Demo);

    /// <summary>The clock the Demo Flight limit is measured with.</summary>
    public Func<DateTime> UtcNow { get; }

    /// <summary>Raised with a notice when Demo Flight instruments have run out of time.</summary>
    public event Action<string>? DemoFlightEnded;

    /// <summary>The live panel placement. The window points this at the open document so a pick
    /// (move, resize, delete) shows up in the next frame; null until the host sets it.</summary>
    public PanelDocument? LiveDocument { get; set; }

    private bool PlacementChanged()
    {
        var d = LiveDocument;
        if (d == null) return false;
        double sig = d.Instruments.Count;
        double w = 1;
        foreach (var p in d.Instruments) { sig += w * (p.X * 3.1 + p.Y * 5.3 + p.Width * 7.7 + p.Height * 11.9); w += 0.618; }
        if (sig == _placementSig) return false;
        _placementSig = sig;
        return true;
    }

    /// <summary>Where this instrument is now, taken live from the open document (so a pick's
    /// move or resize shows in the next frame). The stored copy is only a fallback for a panel
    /// that has not been seeded with a live document yet.</summary>
    private PanelInstrument Placement(Slot slot)
    {
        var d = LiveDocument;
        if (d == null || slot.Placement.Width <= 0 || slot.Placement.Height <= 0) return slot.Placement;
        foreach (var p in d.Instruments)
            if (p.InstanceId == slot.Placement.InstanceId) return p;
        return Hidden;
    }

    /// <summary>Where a waiting instrument is now, taken live from the open document; hidden
    /// when it has been removed there.</summary>
    private PanelInstrument Placement(PanelInstrument own)
    {
        var d = LiveDocument;
        if (d == null) return own;
        foreach (var p in d.Instruments)
            if (p.InstanceId == own.InstanceId) return p;
        return Hidden;
    }

    /// <summary>Follow the open document onto the running stack: a new instrument starts.
    /// Driven by instance id, so a move or resize keeps its running state. Build and script
    /// errors are noted instead of thrown, so one bad instrument cannot break the panel;
    /// DropRemoved is what stops a removed one.</summary>
    private void AdoptAdded()
    {
        var d = LiveDocument;
        if (d == null) return;
        var add = new List<PanelInstrument>();
        try
        {
            foreach (var p in d.Instruments)
            {
                if (string.IsNullOrWhiteSpace(p.PackagePath) || string.IsNullOrEmpty(p.InstanceId)) continue;
                bool running = _slots.Any(s => s.Placement.InstanceId == p.InstanceId);
                bool waiting = _locked.Any(l => l.Placement.InstanceId == p.InstanceId);
                if (!running && !waiting) add.Add(p);
            }
        }
        catch (InvalidOperationException) { return; }
        foreach (var p in add)
        {
            try
            {
                string root;
                try { root = PackageLoader.OpenOrExplain(p.PackagePath); }
                catch (System.IO.InvalidDataException) { continue; }
                StartSlot(p, root);
            }
            catch (Exception e) { Messages.Add("add " + e.Message); }
        }
    }

    /// <summary>Drop (dispose) slots whose instance is no longer in the open panel. The removal
    /// shows on the very next frame and the instrument stops for good.</summary>
    private void DropRemoved()
    {
        PanelDocument? d = LiveDocument ?? Document;
        HashSet<string> keep;
        try
        {
            keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in d.Instruments)
                if (!string.IsNullOrEmpty(p.InstanceId)) keep.Add(p.InstanceId);
            foreach (var p in PanelTray.HeadlessInstruments(d))
                if (!string.IsNullOrEmpty(p.InstanceId)) keep.Add(p.InstanceId);
        }
        catch (InvalidOperationException) { return; }
        for (int i = _slots.Count - 1; i >= 0; i--)
        {
            var s = _slots[i];
            if (keep.Contains(s.Placement.InstanceId ?? "")) continue;
            _slots.RemoveAt(i);
            _drawn.Remove(s.Host);
            if (ReferenceEquals(_pressed, s)) _pressed = null;
            try { s.Host.Dispose(); }
            catch (Exception e) { Messages.Add(s.Info.Type + ": remove " + e.Message); }
        }
    }

    /// <summary>
    /// One running instrument. Demo slots carry the start time the Demo Flight limit
    /// measures from.
    /// </summary>
    private record Slot(PanelInstrument Placement, InstrumentInfo Info, LuaInstrumentHost Host,
        bool Demo = false, DateTime DemoStartedUtc = default);

    /// <summary>A press on a captured window: the window and the point in its own pixels.</summary>
    public readonly record struct CapturePress(nint Handle, double WindowX, double WindowY);

    private static readonly PanelInstrument Hidden = new PanelInstrument { Width = 0, Height = 0 };

    private readonly SimBus _bus;
    private readonly bool _pumpSharedSim;
    private readonly List<Slot> _slots = new();
    private readonly List<LockedInstrument> _locked = new();
    private readonly Stopwatch _sinceRetry = Stopwatch.StartNew();
    private int _lockedDirty;
    private int _repaintCanvases;
    /// <summary>True while the user is dragging a piece in the designer: that drag owns the UI,
    /// so instruments stay completely idle (no frames, no redraw).</summary>
    public static volatile bool EditorDragging;
    private double _placementSig = double.MinValue;
    /// <summary>What each instrument produced the last time it was picked up (state stamp plus
    /// where it was drawn), so a frame only has to do the work where something changed.</summary>
    private readonly Dictionary<LuaInstrumentHost, (long Stamp, SKRectI Rect)> _drawn = new();
    private readonly Dictionary<LockedInstrument, SKRectI> _drawnLocked = new();

    /// <summary>The instrument the current press latched, so moves and the release go to it.</summary>
    private Slot? _pressed;

    /// <summary>Build and start one instrument from its unpacked root and add it to the panel;
    /// a failed start disposes the host and rethrows.</summary>
    private void StartSlot(PanelInstrument inst, string root, bool demo = false)
    {
        var info = PackageLoader.ReadInfo(root);
        inst.NativeWidth = info.PrefWidth;
        inst.NativeHeight = info.PrefHeight;
        var host = new LuaInstrumentHost(info, _bus, datarefSidecar: null) { PumpsSharedSim = _pumpSharedSim };
        try
        {
            host.UsePanelProperties(inst.Properties);
            host.TextScale = PanelTextScale.Effective(inst.TextScale);
            host.Api.PanelId = Document.Uuid;
            host.Api.InstanceId = inst.InstanceId;
            host.Api.UseDatarefOverrides(inst.Datarefs);
            host.Api.JoinPanel(Session);
            TrackPropChanges(host, inst);
            host.Api.NiceEnabled = NiceKnobSetting.Effective(info.Uuid, inst.NiceKnob);
            using (Owning(host)) { host.Load(); host.Api.ApplyDatarefs(); }
        }
        catch
        {
            host.Dispose();
            throw;
        }
        var startedUtc = demo ? UtcNow() : default;
        _slots.Add(new Slot(inst, info, host, demo, startedUtc));
    }

    public PanelRuntime(PanelDocument document, SimBus? bus = null, bool pumpSharedSim = true, Func<DateTime>? clock = null)
    {
        _pumpSharedSim = true;
        // Unless injected (the Demo Flight harness runs against a fake clock), use UTC.
        UtcNow = clock ?? (static () => DateTime.UtcNow);
        Document = document;
        Session = Guid.NewGuid().ToString("N");
        _pumpSharedSim = pumpSharedSim;
        _bus = bus ?? new XPlanePluginBus();
        var timer = LaunchTimer.Current;
        timer?.Mark("before runtime");
        VeltevikSettings.Load();
        VeltevikSettings.StartWatching();
        VeltevikSettings.Changed += OnSettingsChanged;
        timer?.Mark("settings load");
        // Instruments first, then the windowless user data carriers (hidden instruments and
        // panel windows): no visuals, but they load the same way and reach the DataBus.
        foreach (var p in document.Instruments.OrderBy(i => i.Z).Concat(PanelTray.HeadlessInstruments(document)))
        {
            if (string.IsNullOrWhiteSpace(p.PackagePath)) continue;
            string root;
            try { root = PackageLoader.OpenOrExplain(p.PackagePath); }
            catch (System.IO.InvalidDataException e) when (e.InnerException is { } lic && OpenErrors.IsNoLicense(lic))
            {
                // No licence for a present pack. Store packs run a watermarked preview instead:
                // drawn for real but stamped (StoreDemoPack). Anything else stops here with a
                // named preview until a licence is added.
                var demo = StoreDemoPack.TryExtract(p.PackagePath);
                if (demo != null)
                {
                    try
                    {
                        StartSlot(p, demo, demo: true);
                        Messages.Add(Path.GetFileNameWithoutExtension(p.PackagePath)
                            + ": unlicensed, running watermarked demo");
                        LaunchTimer.Log("watermarked demo " + p.PackagePath);
                        continue;
                    }
                    catch (Exception de) { LaunchTimer.Log("demo failed, preview instead: " + de.Message); }
                }
                var hold = LockedInstrument.From(p);
                _locked.Add(hold);
                Messages.Add(hold.Name + ": unlicensed, showing preview");
                LaunchTimer.Log("unlicensed preview " + p.PackagePath);
                continue;
            }
            var info = PackageLoader.ReadInfo(root);
            timer?.Mark("unpack + seal check: " + info.Type);
            p.NativeWidth = info.PrefWidth;
            p.NativeHeight = info.PrefHeight;
            var host = new LuaInstrumentHost(info, _bus, datarefSidecar: null) { PumpsSharedSim = pumpSharedSim };
            try
            {
                host.UsePanelProperties(p.Properties);
                host.TextScale = PanelTextScale.Effective(p.TextScale);
                host.Api.PanelId = document.Uuid;
                host.Api.InstanceId = p.InstanceId;
                host.Api.UseDatarefOverrides(p.Datarefs);
                host.Api.JoinPanel(Session);
                TrackPropChanges(host, p);
                host.Api.NiceEnabled = NiceKnobSetting.Effective(info.Uuid, p.NiceKnob);
                using (Owning(host)) { host.Load(); host.Api.ApplyDatarefs(); }
                timer?.Mark("Lua start: " + info.Type);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"{info.Type} ({p.PackagePath}):\n{LuaErrorText.Describe(e)}", e)
                    { Data = { ["lua-described"] = true } };
            }
            Messages.Add($"{info.Type}: {host.Scene.Nodes.Count} nodes");
            foreach (var m in host.Log) Messages.Add(info.Type + ": " + m);
            _slots.Add(new Slot(p, info, host));
        }
    }

    /// <summary>Settings changed (sound, light): repaint canvases once on the next pump so new
    /// renderer settings show immediately.</summary>
    private void OnSettingsChanged() => Interlocked.Exchange(ref _repaintCanvases, 1);

    /// <summary>One logic frame for everything on the panel: drain received sim data, then each
    /// instrument's script. No audio, no redrawing (Compose does that once for the whole
    /// panel).</summary>
    public void Pump()
    {
        AdoptAdded();
        DropRemoved();
        EndExpiredDemos();
        if (_bus is XPlanePluginBus xb) xb.Pump();
        // Instruments waiting for a licence, and running demos, are rechecked every few
        // seconds, so a licence that arrives starts its instrument without a click.
        if ((_locked.Count > 0 || DemoCount > 0) && _sinceRetry.ElapsedMilliseconds >= 3000)
        {
            _sinceRetry.Restart();
            RetryLocked();
        }
        bool repaintCanvases = Interlocked.Exchange(ref _repaintCanvases, 0) == 1;
        foreach (var s in _slots)
        {
            try
            {
                if (repaintCanvases) s.Host.Api.RepaintAllCanvases();
                using (Owning(s.Host))
                    s.Host.Pump();
            }
            catch (Exception e) { NoteScript(s, e); }
        }
    }

    /// <summary>Note a script error of one instrument. Noted once per distinct error in a row so
    /// a frame loop cannot flood the log bar.</summary>
    private void NoteScript(Slot slot, Exception ex)
    {
        string text = slot.Info.Type + ": " + LuaErrorText.Describe(ex);
        if (Messages.Count == 0 || Messages[^1] != text) Messages.Add(text);
    }

    /// <summary>Draw one instrument into the shared canvas at its placement; a drawing error is
    /// noted like a script error.</summary>
    private void DrawSlot(SKCanvas canvas, SKRectI? area, string instanceId, bool showAvailable)
    {
        var slot = _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId);
        if (slot == null) return;
        try { DrawSlotCore(canvas, area, slot, showAvailable); }
        catch (Exception e) { NoteScript(slot, e); }
    }

    private void DrawSlotCore(SKCanvas canvas, SKRectI? area, Slot slot, bool showAvailable)
    {
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return;
        if (area is { } a && !a.IntersectsWith(SKRectI.Round(new SKRect((float)inst.X, (float)inst.Y, (float)(inst.X + inst.Width), (float)(inst.Y + inst.Height))))) return;
        var bmp = slot.Host.Scene.RenderShared();
        var dest = new SKRect((float)inst.X, (float)inst.Y, (float)(inst.X + inst.Width), (float)(inst.Y + inst.Height));
        canvas.DrawBitmap(bmp, dest);
        NiceMarks.Draw(canvas, slot.Host.Scene, dest, showAvailable && slot.Host.Api.NiceEnabled);
        if (slot.Demo) StoreDemoPack.DrawWatermark(canvas, dest);
    }

    /// <summary>Unlicensed instruments drawn as their preview pictures.</summary>
    private void DrawLocked(SKCanvas canvas, SKRectI? area)
    {
        foreach (var lk in _locked)
        {
            var pos = Placement(lk.Placement);
            if (pos.Width <= 0 || pos.Height <= 0) continue;
            var dest = new SKRect((float)pos.X, (float)pos.Y, (float)(pos.X + pos.Width), (float)(pos.Y + pos.Height));
            if (area is { } ar && !ar.IntersectsWith(SKRectI.Round(dest))) continue;
            canvas.DrawBitmap(lk.Render((int)Math.Round(pos.Width), (int)Math.Round(pos.Height)), dest);
        }
    }

    /// <summary>
    /// Capture first, then instruments: the topmost captured window under the point, as one
    /// press for the panel's own input path, or false when an instrument is on top.
    /// </summary>
    public bool CaptureAt(double panelX, double panelY, out CapturePress press)
    {
        press = default;
        var placements = _slots.Select(s => Placement(s)).ToList();
        var captures = Document.Captures ?? new List<WindowCaptureLayer>();
        if (!CaptureTouch.TryTop(placements, captures, panelX, panelY, out var hit) || !hit.Capture) return false;
        var layer = captures.First(c => c.Id == hit.Id);
        // The press targets the window as it sits now.
        press = new CapturePress(layer.LiveHandle, hit.WindowX, hit.WindowY);
        return true;
    }

    /// <summary>Touch input: pointer position in panel pixels and button state. The press latches
    /// the instrument; moves and the release go to it wherever the pointer is.</summary>
    public bool Pointer(double panelX, double panelY, bool down)
    {
        var slot = down ? SlotAt(panelX, panelY) : _pressed;
        if (down) _pressed = slot;
        else _pressed = null;
        if (slot == null) return false;
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return false;
        double sceneX = (panelX - inst.X) / inst.Width * slot.Host.Scene.Width;
        double sceneY = (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height;
        slot.Host.Pointer(sceneX, sceneY, down);
        return true;
    }

    /// <summary>The instrument button name under this point, '' when there is none.</summary>
    public string TouchHit(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return "";
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return "";
        double sceneX = (panelX - inst.X) / inst.Width * slot.Host.Scene.Width;
        double sceneY = (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height;
        return slot.Host.Api.PressName(sceneX, sceneY);
    }

    /// <summary>Cursor moved: the cursor-rotated interaction on whatever instrument the
    /// pointer is over, clockwise flag out.</summary>
    public bool Hover(double panelX, double panelY, out bool clockwise) => Hover(panelX, panelY, out clockwise, out _);

    /// <summary>Hover with the two-circle distinction: <paramref name="outer"/> is true when the
    /// pointer is in the outer circle, the one that spins the default knob.</summary>
    public bool Hover(double panelX, double panelY, out bool clockwise, out bool outer)
    {
        clockwise = false;
        outer = false;
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return false;
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return false;
        return slot.Host.Hover((panelX - inst.X) / inst.Width * slot.Host.Scene.Width,
            (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height, out clockwise, out outer);
    }

    /// <summary>Hover note for a point over an instrument's scene, or null elsewhere.</summary>
    public string? TooltipAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return null;
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return null;
        return slot.Host.Api.TooltipAt((panelX - inst.X) / inst.Width * slot.Host.Scene.Width,
            (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height);
    }

    /// <summary>True where the pointer is over a button of the instrument there.</summary>
    public bool OverButton(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return false;
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return false;
        return slot.Host.Api.ButtonAt((panelX - inst.X) / inst.Width * slot.Host.Scene.Width,
            (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height) != null;
    }

    /// <summary>Wheel at a point over an instrument; returns true when there is a placed
    /// instrument there to take it. direction: 1 forward/up, -1 back/down.</summary>
    public bool Wheel(double panelX, double panelY, int direction)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return false;
        var inst = Placement(slot);
        if (inst.Width <= 0 || inst.Height <= 0) return false;
        slot.Host.Wheel((panelX - inst.X) / inst.Width * slot.Host.Scene.Width,
            (panelY - inst.Y) / inst.Height * slot.Host.Scene.Height, direction);
        return true;
    }

    /// <summary>The instrument at a panel point, by its installed pack name and type, or null
    /// for empty panel.</summary>
    public (string DisplayName, string PackagePath)? InstrumentAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null || string.IsNullOrWhiteSpace(slot.Placement.PackagePath)) return null;
        string name = Path.GetFileName(slot.Placement.PackagePath.TrimEnd('\\', '/'));
        if (!string.IsNullOrWhiteSpace(slot.Info.Type)) name = slot.Info.Type;
        return (name, slot.Placement.PackagePath);
    }

    /// <summary>Every Instrument UUID on the running panel.</summary>
    public IEnumerable<string> InstrumentUuids()
    {
        foreach (var s in _slots)
            if (!string.IsNullOrWhiteSpace(s.Info.Uuid)) yield return s.Info.Uuid.Trim();
    }

    /// <summary>The running panel's instruments as the Data Wizard wants them, read once when
    /// the wizard pane opens.</summary>
    public IReadOnlyList<InstrumentStudio.Core.Aviation.DataWizard.Instrument> WizardInstruments()
        => _slots.Where(s => !string.IsNullOrWhiteSpace(s.Info.Uuid)).Select(s
            => new InstrumentStudio.Core.Aviation.DataWizard.Instrument(s.Info.Uuid.Trim(),
                string.IsNullOrWhiteSpace(s.Info.Type) ? Path.GetFileName((s.Placement.PackagePath ?? "").TrimEnd('\\', '/')) : s.Info.Type)).ToList();

    /// <summary>The instrument Uuid at a panel point, or null.</summary>
    public string? UuidAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        return !string.IsNullOrWhiteSpace(slot?.Info.Uuid) ? slot.Info.Uuid.Trim() : null;
    }

    public IReadOnlyList<LuaInstrumentHost.MissingData> MissingDataAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        return slot is null ? Array.Empty<LuaInstrumentHost.MissingData>() : slot.Host.CurrentMissing();
    }

    private Slot? SlotAt(double x, double y)
    {
        for (int i = _slots.Count - 1; i >= 0; i--)
        {
            var inst = Placement(_slots[i]);
            if (inst.Width <= 0 || inst.Height <= 0) continue;
            if (x >= inst.X && y >= inst.Y && x < inst.X + inst.Width && y < inst.Y + inst.Height)
                return _slots[i];
        }
        return null;
    }

    /// <summary>True when a panel point is over a touchable control of the instrument there.</summary>
    public bool IsControlAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return false;
        var p = Placement(slot);
        int sceneWidth = slot.Host.Scene.Width, sceneHeight = slot.Host.Scene.Height;
        if (p.Width <= 0 || p.Height <= 0 || sceneWidth <= 0 || sceneHeight <= 0) return false;
        return slot.Host.Api.TakesPressAt((panelX - p.X) / p.Width * sceneWidth, (panelY - p.Y) / p.Height * sceneHeight);
    }

    /// <summary>
    /// Whether right-click offers the menu at a point: not on a control that takes presses.
    /// Pure, so the rule is testable without an open panel.
    /// </summary>
    public static bool MenuAllowedAt(Func<double, double, bool> isControlAt, double panelX, double panelY)
        => !isControlAt(panelX, panelY);

    /// <summary>
    /// True when a press on this point belongs to the instrument straight through, because a
    /// control that takes presses is there.
    /// </summary>
    public static bool PressGoesStraight(Func<double, double, bool> isControlAt, double panelX, double panelY)
        => isControlAt(panelX, panelY);

    /// <summary>What a pick on the panel identifies: the control under the point.</summary>
    public sealed record Pick(string InstanceId, int Control, string Label, SKRect Bounds);

    /// <summary>
    /// The control at a panel point, for picking it in the designer: the control token, its
    /// label from the Controls list, its bounds on the panel and the instrument's instance id.
    /// Null off every instrument or over one without a control there. The runtime stays
    /// UI-free; the caller owns the pick list, images and copy.
    /// </summary>
    public Pick? PickAt(double panelX, double panelY)
    {
        var slot = SlotAt(panelX, panelY);
        if (slot == null) return null;
        var p = Placement(slot);
        int sceneWidth = slot.Host.Scene.Width, sceneHeight = slot.Host.Scene.Height;
        if (p.Width <= 0 || p.Height <= 0 || sceneWidth <= 0 || sceneHeight <= 0) return null;
        double sceneX = (panelX - p.X) / p.Width * sceneWidth;
        double sceneY = (panelY - p.Y) / p.Height * sceneHeight;
        int control = slot.Host.Api.ControlAt(sceneX, sceneY);
        if (control < 0) return null;
        var controls = slot.Host.Api.DeviceControls();
        var labels = slot.Host.Api.DeviceControlLabels();
        string label = control < labels.Count ? labels[control] : "Control " + (control + 1);
        double scale = p.Width / sceneWidth, scaleY = p.Height / sceneHeight;
        var node = controls[control];
        var bounds = new SKRect((float)(p.X + node.X * scale), (float)(p.Y + node.Y * scaleY),
            (float)(p.X + (node.X + node.W) * scale), (float)(p.Y + (node.Y + node.H) * scaleY));
        return new Pick(slot.Placement.InstanceId, control, label, bounds);
    }

    /// <summary>Drive an instrument control: with <paramref name="hw"/> the host finds the
    /// control by that device name; otherwise by its positional number, kind "tap" or "value"
    /// with the value.</summary>
    public bool Drive(string instanceId, int control, string kind, int value, string? hw = null)
    {
        foreach (var s in _slots)
            if (s.Placement.InstanceId == instanceId)
                return hw == null ? s.Host.Api.DriveControl(control, kind, value)
                    : s.Host.Api.DriveHw(hw, kind, value);
        return false;
    }

    /// <summary>Override of the Nice Knobs marks on one instrument: null is the suite's own
    /// setting, a value is this instrument alone.</summary>
    public void SetNiceKnob(string instanceId, bool? value)
    {
        foreach (var s in _slots.Where(s => s.Placement.InstanceId == instanceId))
        {
            s.Placement.NiceKnob = value;
            s.Host.Api.NiceEnabled = NiceKnobSetting.Effective(s.Info.Uuid, value);
        }
    }

    /// <summary>Which instrument's shared memory and sim subscriptions a Lua call belongs to,
    /// while its script runs.</summary>
    private IDisposable Owning(LuaInstrumentHost host)
        => new OwnerScope(_bus as XPlanePluginBus, host);

    private sealed class OwnerScope : IDisposable
    {
        private readonly XPlanePluginBus? _bus;
        private readonly object? _was;
        private readonly LuaInstrumentHost? _wasHost;
        public OwnerScope(XPlanePluginBus? bus, object owner)
        {
            _bus = bus;
            _wasHost = MsfsTranslate.Current;
            MsfsTranslate.Current = owner as LuaInstrumentHost;
            if (bus == null) return;
            _was = bus.SubscribeOwner;
            bus.SubscribeOwner = owner;
        }
        public void Dispose()
        {
            MsfsTranslate.Current = _wasHost;
            if (_bus != null) _bus.SubscribeOwner = _was;
        }
    }

    /// <summary>The busiest front-panel instrument's refresh rate: the panel idle clock ticks
    /// at this rate so that instrument keeps up while the rest coast on cached frames.</summary>
    public int FastestHz => _slots.Count == 0 ? 20
        : _slots.Max(s => PanelRefresh.Effective(Placement(s).RefreshHz));

    /// <summary>The instrument's refresh rate, its own value or the suite default, null when
    /// the instrument is not running.</summary>
    public int? RefreshHzOf(string instanceId)
    {
        var s = _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId);
        return s == null ? null : PanelRefresh.Effective(Placement(s).RefreshHz);
    }

    /// <summary>Override of the refresh rate on one instrument: null is the suite default, a
    /// value is this instrument alone. Normalised to the allowed steps.</summary>
    public void SetRefreshHz(string instanceId, int? hz)
    {
        foreach (var s in _slots.Where(s => s.Placement.InstanceId == instanceId))
            s.Placement.RefreshHz = PanelRefresh.Normalize(hz);
    }

    /// <summary>Stop demos whose time is up and put the locked preview in their place, with one
    /// notice asking for the purchase or the order code.</summary>
    private void EndExpiredDemos()
    {
        var now = UtcNow();
        List<Slot>? expired = null;
        foreach (var s in _slots)
            if (s.Demo && now - s.DemoStartedUtc >= DemoFlightLimit.Duration)
                (expired ??= new()).Add(s);
        if (expired is null) return;
        foreach (var s in expired)
        {
            _slots.Remove(s);
            try { s.Host.Dispose(); } catch { }
            _drawn.Remove(s.Host);
            _fastDue.Remove(s.Host);
            var hold = LockedInstrument.From(s.Placement);
            _locked.Add(hold);
            Messages.Add(hold.Name + ": Demo Flight ended, showing preview");
        }
        Interlocked.Exchange(ref _lockedDirty, 1);
        try { DemoFlightEnded?.Invoke("Demo Flight is over (15 minutes). Buy this instrument to keep it, or enter your order code."); }
        catch (Exception e) { LaunchTimer.Log("demo flight notice: " + e.Message); }
    }

    /// <summary>When each instrument faster than the panel tick is next due.</summary>
    private readonly Dictionary<LuaInstrumentHost, long> _fastDue = new();
    private readonly Stopwatch _fastClock = Stopwatch.StartNew();

    /// <summary>Sweep expired demos first (a demo above the default rate still ends on time),
    /// then pump the instruments faster than the panel tick whose own clock has come due; the
    /// return is whether there was a pump at all.</summary>
    public bool PumpFast()
    {
        EndExpiredDemos();
        long now = _fastClock.ElapsedTicks;
        HashSet<LuaInstrumentHost>? due = null;
        foreach (var s in _slots)
        {
            int hz = PanelRefresh.Effective(Placement(s).RefreshHz);
            if (hz <= 20) continue;
            _fastDue.TryGetValue(s.Host, out long next);
            if (now < next - Stopwatch.Frequency / 1000) continue;
            long interval = Stopwatch.Frequency / hz;
            _fastDue[s.Host] = next + interval >= now ? next + interval : now + interval;
            (due ??= new()).Add(s.Host);
        }
        if (due == null) return false;
        if (_bus is XPlanePluginBus xb) xb.Apply(o => o is LuaInstrumentHost h && due.Contains(h));
        foreach (var s in _slots)
            if (due.Contains(s.Host))
            {
                try
                {
                    using (Owning(s.Host)) s.Host.Pump();
                }
                catch (Exception e) { NoteScript(s, e); }
            }
        return true;
    }

    /// <summary>Text scale override on one instrument: null is the suite font settings' scale,
    /// a value is this instrument alone. Normalised to the allowed steps and applied live.</summary>
    public void SetTextScale(string instanceId, double? value)
    {
        foreach (var s in _slots.Where(s => s.Placement.InstanceId == instanceId))
        {
            s.Placement.TextScale = PanelTextScale.Normalize(value);
            s.Host.TextScale = PanelTextScale.Effective(value);
        }
    }

    /// <summary>The instrument's text scale, the suite's own when not overridden, null when not running.</summary>
    public float? TextScaleOf(string instanceId)
        => _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId)?.Host.TextScale;

    /// <summary>How often one instrument's first canvas has redrawn; the standalone harness
    /// polls this and copies a new frame up whenever it ticks.</summary>
    public int CanvasGeneration(string instanceId)
    {
        var host = _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId)?.Host;
        return host?.Scene.Nodes.FirstOrDefault(n => n.Kind == "canvas" && !n.Removed)?
            .CanvasVersion ?? 0;
    }

    /// <summary>True while the panel is running this instrument.</summary>
    public bool Contains(string instanceId)
        => _slots.Any(s => s.Placement.InstanceId == instanceId);

    /// <summary>An instrument's placement on the panel, the one the panel runs with (position,
    /// size, rotation), or null when it is not running there.</summary>
    public PanelInstrument? Placement(string instanceId)
        => _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId)?.Placement;

    /// <summary>
    /// Stop and start one instrument with new user properties, keeping its place on the panel
    /// (only that instrument restarts; its panel neighbours keep running). Null on success, a
    /// describing sentence when the pack will not start. The old host is left untouched on a
    /// failure, so the instrument keeps the values and look it had.
    /// </summary>
    public string? Restart(string instanceId, IReadOnlyDictionary<string, string> properties)
    {
        int index = _slots.FindIndex(s => s.Placement.InstanceId == instanceId);
        if (index < 0) return "The instrument is not on the running panel.";
        var old = _slots[index];
        LuaInstrumentHost? fresh = null;
        try
        {
            var info = PackageLoader.ReadInfo(PackageLoader.OpenOrExplain(old.Placement.PackagePath));
            var clean = new Dictionary<string, string>(properties);
            fresh = new LuaInstrumentHost(info, _bus, datarefSidecar: null);
            fresh.UsePanelProperties(clean);
            fresh.TextScale = PanelTextScale.Effective(old.Placement.TextScale);
            fresh.Api.PanelId = Document.Uuid;
            fresh.Api.InstanceId = old.Placement.InstanceId;
            fresh.Api.UseDatarefOverrides(old.Placement.Datarefs);
            fresh.Api.JoinPanel(Session);
            TrackPropChanges(fresh, old.Placement);
            fresh.Api.NiceEnabled = NiceKnobSetting.Effective(info.Uuid, old.Placement.NiceKnob);
            using (Owning(fresh)) { fresh.Load(); fresh.Api.ApplyDatarefs(); }
            if (ReferenceEquals(_pressed, old)) _pressed = null;
            old.Host.Dispose();
            old.Placement.Properties = clean;
            _slots[index] = new Slot(old.Placement, info, fresh);
            Messages.Add(info.Type + ": restarted with new user properties");
            return null;
        }
        catch (Exception ex)
        {
            fresh?.Dispose();
            return LuaErrorText.Describe(ex);
        }
    }

    /// <summary>Live readback of an instrument's own controls by name (sim.device("HW")).</summary>
    public IReadOnlyList<InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput>? HwInputs(string instanceId)
        => _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId)?.Host.Api.HwInputs();

    /// <summary>
    /// The names of an installed instrument's own hardware controls (buttons, switches, dials),
    /// scanned from its files WITHOUT running it. A pack with none, or one that cannot be
    /// read, gives an empty list.
    /// </summary>
    public static IReadOnlyList<InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput> ScanHwInputs(PanelInstrument inst)
    {
        if (string.IsNullOrWhiteSpace(inst.PackagePath)) return Array.Empty<InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput>();
        try
        {
            return InstrumentStudio.Core.Hardware.HwDeclarationScanner.ScanFolder(PackageLoader.OpenOrExplain(inst.PackagePath))
                .Where(d => d.Kind is "hw_button_add" or "hw_switch_add" or "hw_dial_add")
                .Select(d => new InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput(d.Name, d.Kind))
                .DistinctBy(x => x.Name).ToList();
        }
        catch { return Array.Empty<InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput>(); }
    }

    /// <summary>
    /// The display names of an installed instrument's controls, read from a throwaway host that
    /// loads its script apart from the running panel.
    /// </summary>
    public static IReadOnlyList<string> ListControls(PanelInstrument inst)
    {
        if (string.IsNullOrWhiteSpace(inst.PackagePath)) return Array.Empty<string>();
        // A throwaway host loads the script exactly the way the runtime does; the instrument
        // on the panel stays untouched.
        var bus = new SimBus();
        var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.OpenOrExplain(inst.PackagePath)), bus, null);
        try
        {
            host.UsePanelProperties(inst.Properties);
            host.Load();
            return host.Api.DeviceControlLabels();
        }
        finally { host.Dispose(); }
    }

    private void TrackPropChanges(LuaInstrumentHost host, PanelInstrument inst)
    {
        host.Api.UserPropChanged += (name, text) =>
        {
            ApplyPropChange(host.Api.Properties, inst, name, text);
            PropertyChanged?.Invoke(inst.InstanceId, name, text);
        };
    }

    /// <summary>
    /// Record one declaration's chosen value: the default (or an identical typed value) drops
    /// the override so the suite default keeps applying. Pure, so the persistence rule is
    /// testable without an open panel.
    /// </summary>
    public static void ApplyPropChange(IReadOnlyList<UserPropSpec> specs, PanelInstrument inst, string name, string text)
    {
        var spec = specs.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (spec != null && spec.DefaultText == text) inst.Properties.Remove(spec.Name);
        else inst.Properties[name] = text;
    }

    /// <summary>
    /// Selection dialog reset at runtime: restart the instrument at its defaults through
    /// <see cref="Restart"/> (its place kept), committing the override removal on success.
    /// Null on success, a sentence for the host's error popup otherwise.
    /// </summary>
    public string? Reset(string instanceId, string scope)
    {
        var slot = _slots.FirstOrDefault(s => s.Placement.InstanceId == instanceId);
        if (slot == null) return "The instrument is not on the running panel.";
        slot.Host.Api.Reset(scope);
        slot.Placement.Properties.Clear();
        return Restart(instanceId, new Dictionary<string, string>());
    }

    /// <summary>
    /// The same reset for an instrument the panel is not running (Hide, or JSON edited by
    /// hand): the override is removed in the open document. "all" also removes the
    /// instrument's stored memories.
    /// </summary>
    public static void ResetOffline(PanelDocument doc, PanelInstrument inst, string scope)
    {
        inst.Properties.Clear();
        if (!string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(inst.PackagePath)) return;
        try
        {
            var info = PackageLoader.ReadInfo(PackageLoader.OpenOrExplain(inst.PackagePath));
            VELTEVIKRuntime.ClearScopedPersist(info, doc.Uuid, inst.InstanceId);
        }
        catch (Exception e)
        {
            // Removing stored records must not fail the reset
            LaunchTimer.Log("clear persist " + inst.PackagePath + ": " + e.GetType().Name + " " + e.Message);
        }
    }

    // ---- licences arriving while the panel is open ----

    /// <summary>Unlicensed instruments waiting for a licence (drawn instead of starting).</summary>
    public IReadOnlyList<LockedInstrument> Locked => _locked;

    /// <summary>Try again for every waiting instrument: an unlicensed one whose licence has since
    /// arrived starts, and a running demo whose licence is found is replaced by the licensed
    /// instrument. Returns how many started.</summary>
    public int RetryLocked()
    {
        int started = 0;
        // Running Demo Flight instruments: once the licence is found they drop the watermark
        // and limit and run as licensed
        foreach (var slot in _slots.Where(s => s.Demo).ToList())
        {
            try
            {
                string root = PackageLoader.Open(slot.Placement.PackagePath);
                _slots.Remove(slot);
                slot.Host.Dispose();
                _drawn.Remove(slot.Host);
                StartSlot(slot.Placement, root);        // licensed now: no Demo, no watermark
                started++;
                Messages.Add(slot.Info.Type + ": license found, demo replaced by the licensed instrument");
            }
            catch (Exception e) when (OpenErrors.IsNoLicense(e)) { }
            catch (Exception e) { LaunchTimer.Log("demo retry " + slot.Placement.PackagePath + ": " + e.Message); }
        }
        // Waiting holds: start where the licence is now found
        foreach (var lk in _locked.ToList())
        {
            try
            {
                string root = PackageLoader.Open(lk.Placement.PackagePath);
                StartSlot(lk.Placement, root);
                _locked.Remove(lk);
                lk.Dispose();
                started++;
                Messages.Add(lk.Name + ": license found, instrument started");
            }
            catch (Exception e) when (OpenErrors.IsNoLicense(e)) { }
            catch (Exception e) { LaunchTimer.Log("unlicensed retry " + lk.Placement.PackagePath + ": " + e.Message); }
        }
        if (started > 0)
        {
            Interlocked.Exchange(ref _lockedDirty, 1);
            _drawn.Clear();     // appearances change: draw them fresh
        }
        return started;
    }

    /// <summary>The licence page's load step: adopt the buyer's licence, then start the waiting
    /// instrument. Null on success, a describing sentence otherwise.</summary>
    public string? AddLicense(string instanceId, string licensePath)
    {
        var held = _locked.FirstOrDefault(l => l.Placement.InstanceId == instanceId);
        if (held is null) return "The instrument is not waiting to be unlocked.";
        try
        {
            InstrumentStudio.Core.Sealing.SealedOpen.Decrypt(held.Placement.PackagePath!, licensePath, null, null, null);
        }
        catch (Exception e) { return OpenErrors.Describe(held.Placement.PackagePath ?? "", e); }
        // The arrival pass is what starts it; a silent failure leaves it waiting
        if (RetryLocked() <= 0)
            return "The file was accepted but the instrument did not start; see the log.";
        return null;
    }

    /// <summary>The instrument at a panel point when it is waiting for a licence, with the
    /// action of the spot hit on its preview, or null.</summary>
    public (LockedInstrument Held, LockedInstrument.Action Action)? LockedAt(double panelX, double panelY)
    {
        for (int i = _locked.Count - 1; i >= 0; i--)
        {
            var pos = Placement(_locked[i].Placement);
            if (pos.Width <= 0 || pos.Height <= 0) continue;
            if (panelX < pos.X || panelY < pos.Y || panelX >= pos.X + pos.Width || panelY >= pos.Y + pos.Height) continue;
            return (_locked[i], LockedInstrument.HitTest((int)pos.Width, (int)pos.Height,
                panelX - pos.X, panelY - pos.Y));
        }
        return null;
    }

    public void Dispose()
    {
        VeltevikSettings.Changed -= OnSettingsChanged;
        _pressed = null;
        foreach (var s in _slots) s.Host.Dispose();
        _slots.Clear();
        foreach (var lk in _locked) lk.Dispose();
        _locked.Clear();
    }

    /// <summary>
    /// The panel to compose (every instrument), as one BGRA8888 canvas filled with the given color.
    /// </summary>
    public SKBitmap Compose(int panelWidth, int panelHeight, SKColor? clear = null)
    {
        var canvas = new SKBitmap(Math.Max(1, panelWidth), Math.Max(1, panelHeight), SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(canvas);
        c.Clear(clear ?? new SKColor(8, 9, 11));
        DrawStacked(c, null);       // the panel's own layering
        return canvas;
    }

    public bool TakeChanged()
    {
        bool changed = PlacementChanged();
        foreach (var s in _slots) changed |= s.Host.Scene.TakeChanged();
        changed |= Interlocked.Exchange(ref _lockedDirty, 0) == 1;
        return changed;
    }

    /// <summary>Where each instrument (and its old spot) needs redrawing since the last call,
    /// one entry per instrument whose picture changed, inflated 1px to cover edge lines. Each
    /// instrument's stamp combines its scene signature with the Nice Knob state; the
    /// rectangle spans the old and new spot, so moving an instrument re-composes both.</summary>
    public System.Collections.Generic.List<SKRectI> TakeDirtyRects() => TakeDirtyRects(false);

    /// <summary>Which instrument rectangles are due right now: <paramref name="fastOnly"/> keeps
    /// only the instruments refreshing faster than the panel tick, and skips the waiting
    /// instruments.</summary>
    public System.Collections.Generic.List<SKRectI> TakeDirtyRects(bool fastOnly)
    {
        var rects = new System.Collections.Generic.List<SKRectI>();
        foreach (var s in _slots)
        {
            if (fastOnly && PanelRefresh.Effective(Placement(s).RefreshHz) <= 20) continue;
            var inst = Placement(s);
            var now = inst.Width <= 0 || inst.Height <= 0 ? SKRectI.Empty
                : SKRectI.Round(new SKRect((float)inst.X, (float)inst.Y, (float)(inst.X + inst.Width), (float)(inst.Y + inst.Height)));
            if (!now.IsEmpty) now = SKRectI.Inflate(now, 1, 1);
            long stamp = now.IsEmpty ? 0
                : HashCode.Combine(s.Host.Scene.Signature(out _), NiceHub.CachedKey);
            if (!_drawn.TryGetValue(s.Host, out var before) || before.Stamp != stamp || before.Rect != now)
            {
                if (!before.Rect.IsEmpty) rects.Add(before.Rect);
                if (!now.IsEmpty) rects.Add(now);
                _drawn[s.Host] = (stamp, now);
            }
        }
        // Waiting instruments only change on the panel tick.
        if (fastOnly) return MergeRects(rects);
        foreach (var lk in _locked)
        {
            var inst = Placement(lk.Placement);
            if (inst.Width <= 0 || inst.Height <= 0) continue;
            var now = SKRectI.Inflate(SKRectI.Round(new SKRect((float)inst.X, (float)inst.Y,
                (float)(inst.X + inst.Width), (float)(inst.Y + inst.Height))), 1, 1);
            if (!_drawnLocked.TryGetValue(lk, out var before) || before != now)
            {
                if (!before.IsEmpty) rects.Add(before);
                rects.Add(now);
                _drawnLocked[lk] = now;
            }
        }
        return MergeRects(rects);
    }

    /// <summary>Forget what was last drawn, so the next TakeDirtyRects downstream reports
    /// every running instrument (first frame of a panel picture after an idle stretch).</summary>
    public void ResetDirty()
    {
        _drawn.Clear();
        _drawnLocked.Clear();
        PlacementChanged();
        foreach (var s in _slots) s.Host.Scene.TakeChanged();
    }

    /// <summary>Merge overlapping rectangles until none overlap, so overwriting them claims
    /// each pixel once.</summary>
    public static System.Collections.Generic.List<SKRectI> MergeRects(System.Collections.Generic.List<SKRectI> rects)
    {
        bool merged = true;
        while (merged && rects.Count > 1)
        {
            merged = false;
            for (int i = 0; i < rects.Count && !merged; i++)
                for (int j = i + 1; j < rects.Count; j++)
                    if (rects[i].IntersectsWith(rects[j]))
                    {
                        rects[i] = SKRectI.Union(rects[i], rects[j]);
                        rects.RemoveAt(j);
                        merged = true;
                        break;
                    }
        }
        return rects;
    }

    public void DrawInstruments(SKCanvas canvas) => DrawInstruments(canvas, null);

    /// <summary>Every captured window and instrument over the panel, each at its own level
    /// (stack order), all in panel pixels, for a canvas sharing the panel's pixel space.</summary>
    public void DrawStacked(SKCanvas canvas, SKRectI? area)
    {
        var captures = Document.Captures ?? new List<WindowCaptureLayer>();
        bool showNice = Document.Hardware.NiceEnabled && !string.Equals(Document.Hardware.EffectiveNiceChannel, "none", StringComparison.OrdinalIgnoreCase);
        foreach (var piece in PanelStack.Order(Document.Instruments, captures))
        {
            if (piece.Capture)
            {
                var layer = captures.FirstOrDefault(c => c.Id == piece.Id);
                if (layer != null) WindowCaptureCompose.DrawOne(canvas, layer);
            }
            else
            {
                DrawSlot(canvas, area, piece.Id, showNice);
            }
        }
        DrawLocked(canvas, area);
    }

    /// <summary>Draw every instrument (or only those overlapping <paramref name="area"/>) into a
    /// canvas sharing the panel's pixel space. The available Nice Knob marks show too
    /// (available = on and the channel is not "none").</summary>
    public void DrawInstruments(SKCanvas canvas, SKRectI? area)
    {
        bool showNice = Document.Hardware.NiceEnabled && !string.Equals(Document.Hardware.EffectiveNiceChannel, "none", StringComparison.OrdinalIgnoreCase);
        foreach (var s in _slots)
            DrawSlot(canvas, area, s.Placement.InstanceId, showNice);
        DrawLocked(canvas, area);
    }
}
