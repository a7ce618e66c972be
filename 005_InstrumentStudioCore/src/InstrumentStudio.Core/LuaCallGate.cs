namespace InstrumentStudio.Core;

/// <summary>Decides on which thread calls into one Lua engine may run.</summary>
///
/// <para>Two threads drive an engine: the script thread during a script run, and the
/// sim loop. Once a thread has claimed the engine, calls from other threads are queued
/// and run by the owner when it drains them. Calls that are let through are counted,
/// so the same thread can re-enter without waiting on itself, and closing the gate
/// waits for every admitted call to finish.</para>
public sealed class LuaCallGate
{
    private readonly object _gate = new();
    private readonly Queue<Action> _wait = new();
    private readonly int _home = Environment.CurrentManagedThreadId;
    private int _owner;          // the thread whose calls run; zero until one is claimed
    private int _scriptThread;   // a script already allowed to call the engine
    private int _scriptDepth;
    private int _depth;          // calls admitted to the engine and not yet finished
    private bool _owned;
    private bool _closed;        // set by Close; nothing runs or queues after that
    /// <summary>True once the engine is gone.</summary>
    public bool Closed { get { lock (_gate) return _closed; } }

    /// <summary>The script thread is allowed to call the engine from now on, while no
    /// thread owns it.</summary>
    public void EnterScript() { lock (_gate) { if (_scriptDepth == 0) _scriptThread = Environment.CurrentManagedThreadId; _scriptDepth++; } }
    public void LeaveScript() { lock (_gate) { if (_scriptDepth > 0) _scriptDepth--; if (_scriptDepth == 0) _scriptThread = 0; } }

    /// <summary>Makes the calling thread the owner, unless an owner is already set or
    /// the gate is closed.</summary>
    public void ClaimPump()
    {
        lock (_gate)
        {
            if (_owned || _closed) return;  // the current owner keeps the state
            _owner = Environment.CurrentManagedThreadId;
            _owned = true;
        }
    }
    public bool Owned { get { lock (_gate) return _owned; } }

    /// <summary>True when the calling thread owns the engine.</summary>
    public bool IsOwnerThread { get { lock (_gate) return _owned && Environment.CurrentManagedThreadId == _owner; } }

    /// <summary>Like <see cref="TryRun"/>, but the home thread is never let through
    /// before an owner has been claimed; such a call is queued instead.</summary>
    public bool TryRunWhenReady(Action work) => Run(work, simDelivery: true);

    /// <summary>Runs <paramref name="work"/> now when the calling thread is the owner,
    /// or, while nothing owns the engine, the script thread or the home thread.
    /// Otherwise queues it for <see cref="Drain"/>. Returns whether it ran.</summary>
    public bool TryRun(Action work) => Run(work, simDelivery: false);

    private bool Run(Action work, bool simDelivery)
    {
        lock (_gate)
        {
            if (_closed) { return false; }
            var me = Environment.CurrentManagedThreadId;
            // A script thread may call in while nothing owns the engine; a call that
            // re-enters from an admitted thread is counted by the depth counter below
            // rather than waiting on itself.
            var scriptThread = !_owned && _scriptDepth > 0 && me == _scriptThread;
            if ((_owned && me == _owner) || scriptThread || (!simDelivery && !_owned && me == _home)) { }
            else { _wait.Enqueue(work); return false; }
            _depth++;
        }
        try { work(); }
        finally { lock (_gate) { _depth--; if (_depth == 0) Monitor.PulseAll(_gate); } }
        return true;
    }

    /// <summary>Claims the engine for the calling thread if nothing owns it yet, then
    /// runs the queued actions. Returns how many were taken from the queue.</summary>
    public int Drain()
    {
        ClaimPump();
        var done = 0;
        while (true)
        {
            Action work;
            lock (_gate)
            {
                if (_closed || _wait.Count == 0 || (_owned && Environment.CurrentManagedThreadId != _owner)) { return done; }
                work = _wait.Dequeue();
            }
            TryRun(work);
            done++;
        }
    }

    /// <summary>Marks the gate closed and waits for calls already inside it, so the
    /// engine can be freed with no foreign thread still in it.</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _wait.Clear();
            while (_depth > 0) Monitor.Wait(_gate);
        }
    }
}
