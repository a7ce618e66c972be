using System.Text.Json;
using SkiaSharp;
using Markdig;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// "App mode": exposes the VELTEVIK.lua scripting API (VELTEVIK.register_*) onto the host scene/runtime.
/// </summary>
public sealed partial class VELTEVIKRuntime
{
    private sealed class SoundItem { public string File = ""; public bool Loop; public bool Playing; public float Volume = 1f; }

    // A display-only animated control (MIMIC.lua knobs / buttons / switches).
    private sealed class HwNode
    {
        public string Kind = "";
        // Inputs can be driven by several pins with a boolean state each; HW.pressed fires only when that
        // gestures combined result changes.
        public List<string> Pins { get; } = new();
        public Dictionary<string, bool> PinOn { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int BusId, Steps;
        public double Value, Acceleration = 1, Frequency;
        public int? Position;
        public DateTime LastTick = DateTime.MinValue;
        public DynValue Pressed, Released;
        public Action<double>? Drive;
        public string Text = "", Name = "", Pin = "";
        // The PWM pulse width that maps to the start/end stop.
        public double MinPulse = 1000, MaxPulse = 2000;
    }
    /// <summary>A plug-in panel input: its name and kind.</summary>
    public sealed record HwInput(string Name, string Kind);

    // A registered .map view: the scene node it is bound to, its view position, render source and drawn layers.
    private sealed class MapState
    {
        public int NodeId;
        public double Lat = 44.88, Lon = -93.22, Zoom = 8;
        public string Source = "osm";
        public List<(string Id, int Fill)> Layers = new();
    }

    // An in-memory stand-in for a registered .map widget's props.
    private sealed class PropBag
    {
        public Dictionary<string, object> Props { get; } = new(System.StringComparer.OrdinalIgnoreCase);
        public List<(string Key, DynValue Cb)> Subs { get; } = new();
        public string Kind = "";
    }

    // The animator spec: (animate?, anim, direction).
    private readonly record struct AnimArgs(bool Animate, SceneAnim Settings, string Direction);
    private record TimerItem(int Id, double Ms, bool Repeat, DynValue Callback)
    { public DateTimeOffset Next; public int Count; public int Max; }

    // ---------- persist(KEY) support ----------
    // A persistent reference: it carries its KEY and its owning runtime.
    private sealed class PersistRef
    {
        public PersistRef(VELTEVIKRuntime owner, string key) { Owner = owner; Key = key; }
        public VELTEVIKRuntime Owner { get; }
        public string Key { get; }
        public override string ToString() => "persist_id";
    }

    private sealed class PersistRefException : ScriptRuntimeException
    {
        // The error for a persist_id misused as an argument; the reference is the FIRST argument, hence "1".
        public PersistRefException(string function)
            : base("Argument 'id(1)' in function '" + function + "' is not a valid reference, which is not allowed") { }
    }

    private sealed class PersistRuntimeRegistration
    {
        private PersistRuntimeRegistration() { }
        public static readonly PersistRuntimeRegistration Instance = new();
    }

    // Simulator <-> aircraft bridge --------------------------
    // One normalized SimBinding per registered id: XPL and FS channel candidates, scale and on-event,
    // the best candidate per channel, and the delivery state.
    sealed class SimBinding
    {
        public string Id = "";
        public List<SimBindSpec.Cand> Xpl = new(), Fs = new();
        public DynValue Scale = DynValue.Nil, On = DynValue.Nil;
        public object? LastXpl, LastFs;
        public int BestXpl = int.MaxValue, BestFs = int.MaxValue;
        public bool HasXpl, HasFs;
        public string? Delivered;
        public bool Overridden;
    }
    // Write-plane states: an action's flattened scalar definition, and a setting's write definition.
    sealed class SimActionDef
    {
        public string Id = "";

        public string? XplCmd, XplDref;
        public string XplType = "INT";
        public int XplIndex;
        public double? XplValue;
        public string FsUnit = "Number";
        public string? FsKind, FsName;
        public bool FsIndexFirst = true;
        public int? FsIndex;
        public double? FsValue;
        public DatarefBinding? Override;
    }
    sealed class SimWriteDef
    {
        public string Id = "";

        public SimBindSpec.Cand? Xpl;
        public string FsUnit = "Number";
        public string? FsKind, FsName;
        public DynValue Scale = DynValue.Nil;
        public DatarefBinding? Override;
    }
}
