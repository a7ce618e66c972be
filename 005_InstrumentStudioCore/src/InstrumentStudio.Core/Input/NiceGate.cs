using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core;

/// <summary>Routing the dial's steps to the control it drives.</summary>
public sealed partial class NiceBus
{
    private const int PushDown = 2;
    private const int PushUp = 3;
    private const int InnerBase = 10;

    private static NiceTarget? _target;

    /// <summary>How long a count waits for a target before it is dropped.</summary>
    public const int HoldMs = 1000;

    /// <summary>When the step being applied was heard; 0 outside <see cref="Pump"/>.</summary>
    [ThreadStatic] public static long StepAt;

    public bool ScanSeesPort { get; set; }

    public static event Action<string>? Ignored;
    public bool Present { get; private set; }

    /// <summary>Whole dial: <c>true</c> only when both rings are reversed.</summary>
    public bool? Reversed => ReversedOuter is { } o && ReversedInner is { } i ? (bool?)(o && i) : null;

    /// <summary><c>true</c> when the firmware answered two flags, else one.</summary>
    public bool? RevPerRing { get; private set; }
    public bool? ReversedOuter { get; private set; }
    public bool? ReversedInner { get; private set; }

    /// <summary>Sends the reverse setting to the dial.</summary>
    public bool SetReverse(bool outer, bool inner) => Send(VeltevikProtocol.SetReverse(outer, inner));
    public bool SetReverse(bool reverse) => Send(VeltevikProtocol.SetReverse(reverse));

    /// <summary>Steps a lap is cut into.</summary>
    public int? Steps { get; private set; }
    public bool SetSteps(int steps) => Send(VeltevikProtocol.SetSteps(steps));

    /// <summary>One line to the knob, plus the newline it is framed on.</summary>
    public bool Send(string command)
    {
        var port = _nicePort;
        if (port is null) return false;
        try { port.Write(command + "\n"); return true; }
        catch { return false; }
    }

    /// <summary>Counts already heard go nowhere now, and the panel is told once.</summary>
    private void DropIgnored()
    {
        lock (_gate)
        {
            if (_steps.Count == 0) return;
            _steps.Clear();
        }
        Ignored?.Invoke(IgnoredNoChannel);
    }

    private static readonly object TargetGate = new();

    /// <summary>The channel this panel listens on; `none` ignores the dial.</summary>
    public static string PanelChannel { get; set; } = "any";

    private readonly object _gate = new();
    private readonly Queue<(int Step, long At)> _steps = new();

    /// <summary>Makes the target the control the dial drives.</summary>
    public static void Assign(NiceTarget target)
    {
        lock (TargetGate)
        {
            var old = _target;
            if (old != null && !ReferenceEquals(old.Node, target.Node)) old.Node.NiceAssigned = false;
            _target = target;
            if (target.Owner is VELTEVIKApi.VELTEVIKRuntime live && !string.IsNullOrEmpty(live.InstanceId))
                target.Node.NiceScope = live.InstanceId;
            target.Node.NiceKey = NiceHub.Key(target.Node);
            target.Node.NiceAssigned = true;
            NiceHub.Publish(target.Node);
            NiceHub.OnStep = Deliver;
        }
    }

    /// <summary>A count landed: read thread only, the port read waits for nothing.</summary>
    public void EnqueueStep(int step)
    {
        lock (_gate) _steps.Enqueue((step, Environment.TickCount64));
    }

    /// <summary>One step handed in by the hub, queued like one off the wire.</summary>
    public static void Deliver(int step) => Live.Nice.EnqueueStep(step);

    private static void Apply(NiceTarget target, int step)
    {
        if (step == PushDown) target.Push(true);
        else if (step == PushUp) target.Push(false);
        else if (step is InnerBase - 1 or InnerBase + 1) (target.Inner ?? target.Turn)(step - InnerBase);
        else target.Turn(step);
    }

    private static void DropDriving()
    {
        lock (TargetGate)
        {
            if (_target == null) return;
            _target.Node.NiceAssigned = false;
            _target = null;
        }
    }

    /// <summary>The double-tap: the same control again lets go, any other one takes the dial.</summary>
    public static void Toggle(NiceTarget target)
    {
        lock (TargetGate)
        {
            var current = _target;
            if (current != null && ReferenceEquals(current.Node, target.Node) && current.Owner == target.Owner)
            {
                current.Node.NiceAssigned = false;
                _target = null;
                NiceHub.ClearSelection();
                return;
            }
        }
        Assign(target);
    }

    /// <summary>A control letting go releases nothing that is not still its.</summary>
    public static void Release(object owner)
    {
        lock (TargetGate)
        {
            if (_target is not { } current || current.Owner != owner) return;
            current.Node.NiceAssigned = false;
            _target = null;
            NiceHub.ClearSelection();
        }
    }

    public static bool IsAssigned(object owner, SceneNode node)
    {
        lock (TargetGate)
            return _target is { } current && ReferenceEquals(current.Node, node) && current.Owner == owner;
    }

    public static SceneNode? Assigned
    {
        get { lock (TargetGate) return _target?.Node; }
    }

    /// <summary>Editor only: the ring drawn over the held control.</summary>
    public static bool ShowRings { get; set; }

    /// <summary>Nothing is driven any more; the ring goes with it.</summary>
    public static bool Clear()
    {
        lock (TargetGate)
        {
            if (_target is not { } current) return false;
            current.Node.NiceAssigned = false;
            _target = null;
            NiceHub.ClearSelection();
            return true;
        }
    }

    /// <summary>Tests only: one row as the wire actually delivers it.</summary>
    public bool Feed(string row) => Take(null, row.Trim(), new List<System.IO.Ports.SerialPort>(), new Dictionary<System.IO.Ports.SerialPort, System.Text.StringBuilder>());

    /// <summary>Where the dial is told, or none: the driven control, dropped once it has gone.</summary>
    private static NiceTarget? LiveTarget()
    {
        lock (TargetGate)
        {
            if (_target == null) return null;
            if (_target.Node.Removed || !_target.Alive())
            {
                _target.Node.NiceAssigned = false;
                _target = null;
                NiceHub.ClearSelection();
            }
            return _target;
        }
    }

    /// <summary>A line a panel can echo under its title while it is out of set: taken once.</summary>
    public string? TakeHeard()
    {
        lock (_gate) return _notes.Count == 0 ? null : _notes.Dequeue();
    }

    /// <summary>The last lines off the wire, kept even out of set: all there is to read when nothing answers.</summary>
    public IReadOnlyList<string> RecentHeard { get { lock (_gate) return _recent.ToArray(); } }

    private const int RecentMax = 8;
    private readonly Queue<string> _notes = new();
    private readonly Queue<string> _recent = new();
    private void Note(string text)
    {
        lock (_gate)
        {
            if (_notes.Count < 12) _notes.Enqueue(text);
            _recent.Enqueue(text);
            while (_recent.Count > RecentMax) _recent.Dequeue();
        }
    }

    public static bool RawDebug { get; } = Environment.GetEnvironmentVariable("VELTEVIK_NICE_DEBUG") == "1";

    /// <summary>`none` simply absent: no port, no dial, nothing reported.</summary>
    public static bool SkipsScan(string channel) =>
        string.Equals(channel, "none", StringComparison.OrdinalIgnoreCase);

    /// <summary>Starts the port scan if it has not run yet.</summary>
    public void EnsureStarted() => Start();

    /// <summary>Run on the UI thread: applies the queued steps; true if any was used.</summary>
    public bool Pump()
    {
        if (!NiceChannels.MayPump) return false;
        if (!_scanned && SkipsScan(PanelChannel)) { DropIgnored(); return false; }
        Start();
        if (NiceHub.Holding) NiceHub.Beat();
        (int Step, long At)[] steps;
        lock (_gate)
        {
            if (_steps.Count == 0) return false;
            steps = _steps.ToArray();
            _steps.Clear();
        }
        if (string.Equals(PanelChannel, "none", StringComparison.OrdinalIgnoreCase))
        {
            Ignored?.Invoke(IgnoredNoChannel);
            return false;
        }
        var worked = false;
        for (var i = 0; i < steps.Length; i++)
        {
            var (step, at) = steps[i];
            StepAt = at;
            if (NiceHub.SelectionIsRemote())
            {
                DropDriving();
                NiceHub.Forward(step);
                worked = true;
                continue;
            }
            var target = LiveTarget();
            if (target == null)
            {
                // Nothing to turn is nothing to miss: the counts that arrive while there is no target wait
                // for one, inside a second, instead of being dropped at once.
                var now = Environment.TickCount64;
                lock (_gate)
                {
                    var held = _steps.ToArray();
                    _steps.Clear();
                    for (var j = i; j < steps.Length; j++)
                        if (now - steps[j].At <= HoldMs) _steps.Enqueue(steps[j]);
                    foreach (var kept in held) _steps.Enqueue(kept);
                }
                break;
            }
            Apply(target, step);
            worked = true;
        }
        StepAt = 0;
        return worked;
    }

    /// <summary>Starts the read thread once, unless VELTEVIK_NICE is 0.</summary>
    private bool _scanned;
    private void Start()
    {
        if (_scanned || Environment.GetEnvironmentVariable("VELTEVIK_NICE") == "0") return;
        _scanned = true;
        Live.Hardware.EnsureUsb();
        Status = "Looking for a NICE";
        new Thread(Scan) { IsBackground = true, Name = "veltevik-nice" }.Start();
    }
}
