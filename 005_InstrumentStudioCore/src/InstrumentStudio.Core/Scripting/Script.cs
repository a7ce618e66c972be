/*
 * Runs instrument scripts on a native Lua 5.4 state and exposes Lua values through the DynValue
 * and Table object model. The constructor runs a sandboxing prelude that receives CallManaged and
 * returns three values kept as registry references: a wrapper factory, a weak-keyed wrapper-to-id
 * table and a userdata metatable. Each script entry point (RunChunk, CallRef) borrows a runner
 * coroutine from a pool, resumes it, converts its results with ToDyn and returns the runner to the
 * pool. Managed callbacks reach Lua as prelude wrappers that pass an index into _objects to
 * CallManaged. The allocator and the count hook enforce memory and instruction limits during
 * resumes, and all access is confined to the creating thread or one designated pump thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using KeraLua;

namespace InstrumentStudio.Core.Scripting
{
/// <summary>
/// Unsafe code is used for the NativeMemory pointers in Alloc and for sizeof(int) when sizing
/// userdata in Push.
/// </summary>
public sealed unsafe class Script : IDisposable
{
    readonly Lua _L;
    /// <summary>
    /// The delegates handed to native Lua are held in fields so they stay reachable for as long as
    /// the native state can call them.
    /// </summary>
    readonly LuaAlloc _alloc;
    readonly LuaHookFunction _hook;
    readonly LuaFunction _fCall, _fTraceback;
    /// <summary>
    /// Registry references to the prelude's three return values: the wrap function, the weak
    /// function-to-id table and the shared userdata metatable.
    /// </summary>
    int _refWrap, _refFnId, _refUdMeta;
    readonly int _owner = Environment.CurrentManagedThreadId;

    /// <summary>
    /// The count hook fires once per this many VM instructions, so instruction counts and limits
    /// move in steps of 1000.
    /// </summary>
    const int HookEvery = 1000;
    /// <summary>
    /// Runners beyond this many free ones are unreferenced instead of pooled, which lets Lua
    /// collect them.
    /// </summary>
    const int MaxIdleRunners = 32;
    /// <summary>
    /// The hook mask most recently installed by Hook, compared against WantedMask to decide when to
    /// reinstall.
    /// </summary>
    LuaHookMask _mask = LuaHookMask.Count;

    public bool IsDisposed => _disposed;
    /// <summary>Designate the OS thread allowed to pump this state besides the creating one.
    /// The Lua state is not thread-safe: pump it from one thread only, now or later.</summary>
    public void NotePumpThread()
    {
        // CompareExchange claims the slot only while it is still 0, so the first caller wins and
        // later calls from that same thread succeed.
        int cur = Environment.CurrentManagedThreadId, prev = Interlocked.CompareExchange(ref _pump, cur, 0);
        if (prev != 0 && prev != cur) throw new InvalidOperationException("This Lua state is pumped from one thread.");
    }
    /// <summary>Throw unless this thread may pump this state. The creating thread owns it until
    /// <see cref="NotePumpThread"/> designates one other thread.</summary>
    public void CheckThread()
    {
        int cur = Environment.CurrentManagedThreadId;
        // Volatile.Read pairs with the Interlocked write so a pump thread designated elsewhere is
        // seen here.
        if (cur == _owner || cur == Volatile.Read(ref _pump)) return;
        throw new InvalidOperationException("This Lua state runs only on the thread that created it.");
    }
    public long MemoryUsed { get; private set; }
    /// <summary>
    /// 512L &lt;&lt; 20 is 536,870,912 bytes. Alloc enforces it only while a script is being
    /// resumed.
    /// </summary>
    public long MemoryLimit { get; set; } = 512L << 20;      // instrument-wide cap
    /// <summary>
    /// Measured from _callStart, which is reset only by the outermost Resume, so nested calls share
    /// one allowance.
    /// </summary>
    public long InstructionLimitPerCall { get; set; } = 2_000_000_000; // a runaway loop in one callback is stopped
    /// <summary>
    /// Compared against the running total _instructions, which is never reset.
    /// </summary>
    public long InstructionBudget { get; set; }              // whole-state instruction cap; 0 = none
    /// <summary>
    /// Polled by Hook once every HookEvery instructions, so cancellation takes effect at the next
    /// count event.
    /// </summary>
    public CancellationToken Cancel { get; set; }
    public long Instructions => _instructions;
    public ILuaLineDebugger LineDebugger { get; set; }

    public Table Globals { get; }

    /// <summary>Record the current global environment names as the builtin baseline, so
    /// <see cref="IsBuiltinGlobal"/> can tell instrument-defined globals from engine ones.</summary>
    public void SnapshotBuiltinGlobals()
    {
        // Only string keys are recorded, and Globals.Pairs iterates a snapshot made by TablePairs.
        foreach (var p in Globals.Pairs)
            if (p.Key.Type == DataType.String) _builtinGlobals.Add(p.Key.String);
    }

    /// <summary>True for a name defined by the engine itself ("print", "math", ...) rather than by
    /// the instrument. An instrument tool must not clobber one of these.</summary>
    public bool IsBuiltinGlobal(string name) => _builtinGlobals.Contains(name);
    public Script() : this(CoreModules.Preset_SoftSandbox) { }

    /// <summary>
    /// An object's id is its index in this list. Entries are cleared only by Dispose, so an id
    /// written into userdata or a wrapper stays valid.
    /// </summary>
    readonly List<object> _objects = new();
    /// <summary>
    /// Reference equality gives two distinct objects separate ids even when they compare equal.
    /// </summary>
    readonly Dictionary<object, int> _objectIds = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by closure address and held weakly, so one live Lua function maps to one DynValue
    /// without keeping that DynValue alive.
    /// </summary>
    readonly Dictionary<IntPtr, WeakReference<DynValue>> _luaFunctions = new();
    /// <summary>
    /// Registry references can be queued from any thread. Drain releases them on the owning thread
    /// before new references are made.
    /// </summary>
    readonly ConcurrentQueue<int> _unref = new();
    readonly List<SourceCode> _sources = new();
    readonly Dictionary<string, int> _sourceIdx = new(StringComparer.Ordinal);
    /// <summary>
    /// Handles of the runners currently inside Resume. An empty stack marks the start of an
    /// outermost call.
    /// </summary>
    readonly Stack<IntPtr> _runners = new();
    readonly Stack<(Lua, int)> _idleRunners = new();
    Lua _cur;                     // runner inside a resume, during a Lua-to-C-to-Lua call
    int _inResume;                // depth of nested resumes (coroutines)
    int _inManaged;               // depth inside a callback
    long _instructions, _callStart;
    string _abortReason = "";
    bool _abort, _disposed;
    int _pump;

    /// <summary>
    /// Seeded with the two names Lua itself puts in the global table.
    /// </summary>
    readonly HashSet<string> _builtinGlobals = new(StringComparer.Ordinal) { "_G", "_VERSION" };
    readonly List<string> _pendingWarnings = new();

    public Script(CoreModules modules)
    {
        _alloc = Alloc;
        _hook = Hook;
        _fCall = CallManaged;
        _fTraceback = TracebackHandler;
        // Passing Alloc as the allocator routes every allocation of the state through the
        // MemoryUsed accounting.
        _L = new Lua(_alloc, IntPtr.Zero) { Encoding = Encoding.UTF8 };
        _L.OpenLibs();
        _L.SetHook(_hook, LuaHookMask.Count, HookEvery);
        // The prelude must run first: its registry references are needed by Push and ToDyn, and it
        // reshapes the globals.
        RunPrelude();
        // Registry integer key 2 is where Lua 5.4 keeps the global table, so Globals views the
        // live environment.
        Globals = new Table(this, 2, false); // after the prelude, so the global environment follows it

        // Compatibility diagnostics: hand the prelude its warning sink, then remove the scratch globals.
        Globals["__veltevik_compat_warn_cb"] = DynValue.NewCallback(
            (ctx, a) => { if (a.Count > 0 && a[0].Type == DataType.String) EmitWarning(a[0].String); return DynValue.Nil; }, null);
        // Hands the callback to the prelude's setter, then clears both scratch globals so scripts
        // cannot reach or replace the warning sink.
        RunChunk("__veltevik_set_compat_warn(__veltevik_compat_warn_cb); __veltevik_set_compat_warn = nil; __veltevik_compat_warn_cb = nil",
            "veltevik_compat");
    }

    /// <summary>Compatibility diagnostics ("Compatibility: ..."). Without a handler, warnings are buffered
    /// until <see cref="TakePendingWarnings"/> collects them.</summary>
    public event Action<string> Warning;

    void EmitWarning(string msg)
    {
        // The handler is read once, so it cannot be observed as non-null and then invoked as null.
        var h = Warning;
        if (h == null) { lock (_pendingWarnings) _pendingWarnings.Add(msg); return; }
        h(msg);
    }

    public IReadOnlyList<string> TakePendingWarnings()
    {
        // Copying and clearing under the same lock means a warning added concurrently is either
        // returned now or kept for the next call.
        lock (_pendingWarnings) { var w = _pendingWarnings.ToArray(); _pendingWarnings.Clear(); return w; }
    }

    public static string EngineName => "Lua 5.4 (native)";

    #region Prelude: sandbox and wrap-cache callbacks through one pinned callback

    /// <summary>
    /// The chunk receives callm (CallManaged) as its vararg. wrap caches one Lua function per
    /// callback id. fnid maps each wrapper back to its id, and its weak keys let unused wrappers be
    /// collected. check turns callm's false-plus-message into an error at the caller's level. The
    /// randomseed shim turns float seeds into integers and warns once per call site: 12.7 becomes
    /// 12 ("rounded down"), NaN or infinity becomes 0, and floats beyond the integer range are
    /// reduced mod 2^53 first. The sandbox strips io, package, debug and most of os, limits load to
    /// text chunks and restricts collectgarbage options.
    /// </summary>
    const string Prelude =
        @"
local callm = ...
local error, setmetatable, select = error, setmetatable, select

local function check(ok, ...)
  if not ok then error((...), 2) end
  return ...
end

local fns, fnid = {}, setmetatable({}, { __mode = 'k' })
local function wrap(id)
  local f = fns[id]
  if f then return f end
  f = function(...) return check(callm(id, ...)) end
  fns[id] = f
  fnid[f] = id
  return f
end

-- Compatibility: Lua 5.4's math.randomseed refuses non-integer numbers; older Lua (and Air Manager
-- instruments written for it) passed floats such as os.clock()*1e11. Round down and warn once per call site.
local compatwarn
local dgetinfo, mtype, mfloor, mfmod, mtoint, huge, sformat = debug.getinfo, math.type, math.floor, math.fmod, math.tointeger, math.huge, string.format
local rawseed, seedsites = math.randomseed, {}
local function seedfix(v)
  if mtype(v) ~= 'float' then return v, nil end
  if v ~= v or v == huge or v == -huge then return 0, 'used 0' end
  local r = mtoint(mfloor(v))
  if r == nil then r = mtoint(mfloor(mfmod(v, 2^53))) or 0 end
  return r, 'rounded down'
end
math.randomseed = function(...)
  local n = select('#', ...)
  if n == 0 then return rawseed() end
  local a, b = ...
  local fa, how = seedfix(a)
  local fb, howb = b, nil
  if n >= 2 then fb, howb = seedfix(b) end
  local bad, what = a, how
  if not how then bad, what = b, howb end
  if what then
    local info = dgetinfo(2, 'Sl')
    local site = info and (info.short_src .. ':' .. (info.currentline or 0)) or '?'
    if not seedsites[site] then
      seedsites[site] = true
      if compatwarn then compatwarn('Compatibility: math.randomseed got non-integer ' .. sformat('%.3g', bad) .. ', ' .. what .. ' (' .. site .. '). Lua 5.4 requires an integer.') end
    end
  end
  if n >= 2 then return rawseed(fa, fb) end
  return rawseed(fa)
end
__veltevik_set_compat_warn = function(f) compatwarn = f end

-- Sandbox: what Air Manager instruments need, nothing that reaches the computer.
io, package, require, debug, dofile, loadfile = nil, nil, nil, nil, nil, nil
local os0 = os
os = { clock = os0.clock, time = os0.time, date = os0.date, difftime = os0.difftime }
string.dump = nil
local rawload = load
load = function(...)
  local chunk, name, _, env = ...
  if select('#', ...) >= 4 then return rawload(chunk, name, 't', env) end
  return rawload(chunk, name, 't')
end
local rawgc = collectgarbage
collectgarbage = function(opt, ...)
  if opt == nil or opt == 'collect' or opt == 'count' or opt == 'step' or opt == 'isrunning' then
    return rawgc(opt, ...)
  end
  return 0
end
print = nil
return wrap, fnid, { __name = 'userdata', __metatable = false }
";

    void RunPrelude()
    {
        // Loaded as text only. A leading '=' makes Lua use the rest of the name verbatim in
        // messages.
        if (_L.LoadBuffer(Encoding.UTF8.GetBytes(Prelude), "=veltevik_prelude", "t") != LuaStatus.OK)
            throw new InvalidOperationException("Lua 5.4 prelude: " + _L.ToString(-1, false));
        // CallManaged is the prelude's only argument, and the call expects exactly three results.
        _L.PushCFunction(_fCall);
        if (_L.PCall(1, 3, 0) != LuaStatus.OK)
            throw new InvalidOperationException("Lua 5.4 prelude: " + _L.ToString(-1, false));
        // Ref pops the top of the stack, so the results are taken in reverse order: metatable,
        // then fnid, then wrap.
        _refUdMeta = _L.Ref(LuaRegistry.Index);
        _refFnId = _L.Ref(LuaRegistry.Index);
        _refWrap = _L.Ref(LuaRegistry.Index);
    }
    #endregion

    #region Loading and running

    /// <summary>
    /// Loads the chunk onto a pooled runner and resumes it. On a "malformed number" syntax error it
    /// attempts one repair through LuaCompat.SpaceNumberKeywords and warns once for each repaired
    /// spot.
    /// </summary>
    public DynValue RunChunk(byte[] source, string chunkName, string sourcePath = null) {
        Register(chunkName, sourcePath);
        var t = NewRunner(out int tref);
        try {
            // The '@' prefix marks a file-style source, which Hook and CallerLocation require
            // before reporting lines.
            if (t.LoadBuffer(source, "@" + chunkName, "t") != LuaStatus.OK) {
                var err = t.ToString(-1, false) ?? "syntax error";
                t.Pop(1);
                byte[] fixedSrc = null;
                var repairs = err.Contains("malformed number", StringComparison.Ordinal)
                    ? LuaCompat.SpaceNumberKeywords(source, out fixedSrc) : null;
                // The original error is thrown when no repair applies or the repaired text still
                // fails to load.
                if (repairs == null || repairs.Count == 0 || t.LoadBuffer(fixedSrc, "@" + chunkName, "t") != LuaStatus.OK)
                    throw new SyntaxErrorException(err);
                foreach (var (prefix, line) in repairs)
                    EmitWarning($"Compatibility: inserted a space in \"{prefix}\" ({chunkName}:{line}). Lua 5.4 requires a space between a number and a keyword.");
            }
            // Resuming the loaded function with no arguments runs the chunk. Its return values
            // stay on the runner's stack.
            int nres = Resume(t, 0);
            // Results are converted before the finally block clears the runner's stack.
            return Results(t, nres);
        } finally { FreeRunner(t, tref); }
    }
    public DynValue RunChunk(string source, string chunkName, string sourcePath = null)
        => RunChunk(Encoding.UTF8.GetBytes(source), chunkName, sourcePath);
    public DynValue DoString(string code, Table env = null, string chunkName = null)
        => RunChunk(code, chunkName ?? "chunk");
    /// <summary>
    /// Compiles without running. Inside a callback the function is created on the running coroutine
    /// (_cur); otherwise it is created on the main state.
    /// </summary>
    public DynValue LoadString(string code, Table env = null, string chunkName = null) {
        CheckThread();
        var name = chunkName ?? "chunk";
        Register(name, null);
        var L = _cur ?? _L;
        // Queued references are released before ToDyn takes a new registry reference.
        Drain();
        if (L.LoadBuffer(Encoding.UTF8.GetBytes(code), "@" + name, "t") != LuaStatus.OK) {
            var err = L.ToString(-1, false) ?? "syntax error";
            L.Pop(1);
            throw new SyntaxErrorException(err);
        }
        DynValue result = ToDyn(L, -1);
        L.Pop(1);
        return result;
    }

    public DynValue Call(DynValue fn, params DynValue[] args) {
        switch (fn.Type) {
            case DataType.Function:
                return CallRef(fn.Function.Ref, args);
            case DataType.ClrFunction:
                // A managed callback is invoked directly, without Lua, using a context that
                // carries no Lua state. A null return becomes Void.
                return fn.Callback.ClrCallback(new ScriptExecutionContext(this, null), new CallbackArguments(args, false)) ?? DynValue.Void;
            default:
                // For example, a nil value gives "attempt to call a nil value", matching Lua's
                // wording.
                throw new ScriptRuntimeException("attempt to call a " + fn.Type.ToString().ToLowerInvariant() + " value");
        }
    }
    public DynValue Call(DynValue fn) => Call(fn, Array.Empty<DynValue>());
    public DynValue Call(DynValue fn, params object[] args) => Call(fn, args.Select(a => DynValue.FromObject(this, a)).ToArray());

    /// <summary>
    /// Pushes the referenced function and then the arguments, and resumes. CheckStack reserves room
    /// for the arguments plus a few extra slots.
    /// </summary>
    internal DynValue CallRef(int fref, IList<DynValue> args) {
        var t = NewRunner(out int tref);
        try {
            t.RawGetInteger(LuaRegistry.Index, fref);
            if (!t.CheckStack(args.Count + 4)) throw new ScriptRuntimeException("too many arguments");
            foreach (var a in args) Push(t, a);
            int nres = Resume(t, args.Count);
            return Results(t, nres);
        } finally { FreeRunner(t, tref); }
    }

    /// <summary>
    /// The nres results are the top nres stack slots. For example, with nres = 3 and top = 5, slots
    /// 3, 4 and 5 are read in order.
    /// </summary>
    DynValue Results(Lua t, int nres) {
        if (nres <= 0) return DynValue.Void;
        int b = t.GetTop();
        if (nres == 1) return ToDyn(t, b);
        var vs = new DynValue[nres];
        for (int i = 0; i < nres; i++) vs[i] = ToDyn(t, b - nres + 1 + i);
        return DynValue.NewTuple(vs);   // popped by the FreeRunner SetTop(0)
    }
    #endregion

    #region Sources

    public void AddSource(string chunk, string path) => Register(chunk, path);
    /// <summary>
    /// The first registration of a chunk name wins, and later paths for that name are ignored. The
    /// path defaults to the chunk name.
    /// </summary>
    void Register(string chunk, string path) {
        if (_sourceIdx.TryGetValue(chunk, out _)) return;
        _sourceIdx[chunk] = _sources.Count;
        _sources.Add(new SourceCode(path ?? chunk, chunk));
    }
    public int SourceCodeCount => _sources.Count;
    public SourceCode GetSourceCode(int i) => i >= 0 && i < _sources.Count ? _sources[i] : null;
    public string SourcePath(string chunk) {
        if (chunk.StartsWith('@') || chunk.StartsWith('=')) chunk = chunk[1..];
        return _sourceIdx.TryGetValue(chunk, out int i) ? _sources[i].Name : chunk;
    }
    #endregion

    #region Resume

    /// <summary>
    /// Reuses a pooled runner or creates a new thread. A new thread is anchored by a registry
    /// reference so Lua does not collect it while the pool holds it.
    /// </summary>
    Lua NewRunner(out int tref) {
        CheckThread();
        if (_disposed) throw new ObjectDisposedException(nameof(Script));
        Drain();   // release function and table references queued by garbage collection
        Lua t;
        if (_idleRunners.Count > 0) { (t, tref) = _idleRunners.Pop(); }
        else { t = _L.NewThread(); t.Encoding = Encoding.UTF8; tref = _L.Ref(LuaRegistry.Index); }
        // A runner reused from the idle pool bypasses NewThread, which inherits the calling
        // thread's hook. Pin this runner to the wanted mask, not the previous hook owner's.
        t.SetHook(_hook, WantedMask(), HookEvery);
        return t;
    }

    /// <summary>
    /// Line events are requested only while a debugger asks for them. The count event is always on
    /// so limits keep working.
    /// </summary>
    LuaHookMask WantedMask()
    {
        var d = LineDebugger;
        return d is { WantsLines: true } ? LuaHookMask.Count | LuaHookMask.Line : LuaHookMask.Count;
    }

    /// <summary>
    /// Only runners left in OK status are pooled. A runner that errored or stopped at a yield
    /// cannot be resumed afresh, so its reference is released. After Dispose the closed state is
    /// not touched.
    /// </summary>
    void FreeRunner(Lua t, int tref) {
        t.SetTop(0);
        if (!_disposed && t.Status == LuaStatus.OK && _idleRunners.Count < MaxIdleRunners)
            _idleRunners.Push((t, tref));
        else if (!_disposed)
            _L.Unref(LuaRegistry.Index, tref);
    }

    /// <summary>
    /// Resumes a runner and returns how many results it left. The outermost resume resets the
    /// per-call instruction start and the abort flag. _cur is cleared for the duration and restored
    /// afterwards, even when resuming throws.
    /// </summary>
    int Resume(Lua t, int nargs) {
        if (_disposed) throw new ObjectDisposedException(nameof(Script));
        if (_runners.Count == 0) { _callStart = _instructions; _abort = false; }
        _runners.Push(t.Handle);
        _inResume++;
        var prevCur = _cur;
        _cur = null;
        LuaStatus st;
        int n;
        try { st = t.Resume(null, nargs, out n); }
        finally { _inResume--; _runners.Pop(); _cur = prevCur; }
        if (st == LuaStatus.OK) return n;
        // A yield with _abort set is the hook's forced stop. Any other yield returns the yielded
        // values as results.
        if (st == LuaStatus.Yield) {
            if (_abort) throw new ScriptBudgetExceededException(_abortReason);
            return n;
        }
        string msg = t.ToString(-1, false) ?? st.ToString();
        // A pending abort takes precedence over whatever error message the runner holds.
        if (_abort) throw new ScriptBudgetExceededException(_abortReason);
        // For example, with the default limit the message reads "instrument limit 512 MB".
        if (st == LuaStatus.ErrMem) msg = "not enough memory (instrument limit " + (MemoryLimit >> 20) + " MB)";
        string tb = null;
        // The traceback is best-effort, and the exception is raised without it if building it
        // fails.
        try { t.Traceback(t, msg, 0); tb = t.ToString(-1, false); } catch { }
        throw new Lua54Exception(msg, tb);
    }

    /// <summary>
    /// A message handler shape: it builds a traceback from the error at index 1, starting one level
    /// up, and returns it as the single result.
    /// </summary>
    int TracebackHandler(IntPtr p) { Lua l = State(p); l.Traceback(l, l.ToString(1, false), 1); return 1; }
    #endregion

    #region Memory limit

    /// <summary>
    /// Implements the Lua allocator contract. A size of 0 frees the block. When ptr is null, osize
    /// is not a size, so the old size is taken as 0.
    /// </summary>
    IntPtr Alloc(IntPtr ud, IntPtr ptr, nuint osize, nuint nsize) {
        long oldSize = ptr == IntPtr.Zero ? 0 : (long)osize, ns = (long)nsize;
        if (ns == 0) {
            if (ptr != IntPtr.Zero) { NativeMemory.Free((void*)ptr); MemoryUsed -= oldSize; }
            return IntPtr.Zero;
        }
        // Only growth is refused, and only while more resumes than callbacks are active, so the
        // constructor, LoadString and a callback's own allocations are not capped. For example,
        // 500 MB in use plus growth from 10 MB to 30 MB gives 520 MB, which is over the 512 MB
        // limit.
        if (ns > oldSize && MemoryLimit > 0 && _inResume > _inManaged && MemoryUsed + ns - oldSize > MemoryLimit) {
            // Returning NULL raises a memory error in the script being resumed.
            return IntPtr.Zero;
        }
        // Realloc with a null pointer allocates a new block.
        var np = (IntPtr)NativeMemory.Realloc((void*)ptr, (nuint)ns);
        // A failed allocation leaves MemoryUsed unchanged.
        if (np == IntPtr.Zero) return IntPtr.Zero;
        MemoryUsed += ns - oldSize;
        return np;
    }
    #endregion

    #region Instruction counting, budget, cancellation

    /// <summary>
    /// Line events are forwarded to the debugger. Count events add to the instruction tally, check
    /// the limits and, once stopped, force a yield.
    /// </summary>
    void Hook(IntPtr p, IntPtr ar)
    {
        var d = LuaDebug.FromIntPtr(ar);
        if (d.Event == LuaHookEvent.Line) {
            var dbg = LineDebugger;
            if (dbg is not { WantsLines: true } || _abort) return;
            Lua t = State(p); if (!t.GetInfo("S", ar)) return;
            var srcF = LuaDebug.FromIntPtr(ar).Source ?? "";
            if (!srcF.StartsWith('@')) return;                   // skip C functions and string chunks
            var src = srcF[1..];
            // Counting the debugger call as managed keeps its allocations out of the memory cap.
            _inManaged++;
            try { dbg.OnLine(this, t, ar, src, d.CurrentLine); }
            catch { /* debugger failures must not break the script */ }
            finally { _inManaged--; }
            return;
        }
        _instructions += HookEvery;
        if (!_abort) {
            // With the default limit and _callStart at 0, the stop triggers once the tally passes
            // 2,000,000,000, which happens at the first count event after it.
            if (InstructionLimitPerCall > 0 && _instructions - _callStart > InstructionLimitPerCall)
                Stop("The script ran too many instructions in one call and was stopped.");
            else if (InstructionBudget > 0 && _instructions > InstructionBudget)
                Stop("The script ran too many instructions.");
            else if (Cancel.IsCancellationRequested)
                Stop("The script ran too long and was stopped.");
        }
        // Yield from whichever thread is running, so a script's own coroutine hands control
        // back to the runner being resumed, where the stop takes effect.
        if (_abort && _runners.Count > 0) {
            Lua t = State(p);
            // If the running thread cannot yield, _abort stays set and the next count event tries
            // again.
            if (t.IsYieldable) t.Yield(0);
            return;
        }
        var want = WantedMask();
        // Hooks are per Lua thread. While line events are wanted, the hook is reinstalled on each
        // thread it fires on, so coroutines a script starts also report lines.
        if (want != _mask || (want & LuaHookMask.Line) != 0) {
            _mask = want;
            State(p).SetHook(_hook, want, HookEvery);
        }
    }

    void Stop(string reason) { _abort = true; _abortReason = reason; }

    /// <summary>The first interpreted frame above the running C frame: its chunk (registered) and
    /// current line. Null when the caller is not interpreted code.</summary>
    internal SourceRef CallerLocation(Lua l)
    {
        var d = new LuaDebug();
        for (int lv = 0; lv < 12; lv++) {
            if (l.GetStack(lv, ref d) == 0) break;
            if (!l.GetInfo("Sl", ref d)) continue;
            var src = d.Source ?? "";
            if (!src.StartsWith('@') || d.CurrentLine <= 0) continue;
            string chunk = src[1..];
            if (!_sourceIdx.TryGetValue(chunk, out int idx)) { Register(chunk, null); idx = _sourceIdx[chunk]; }
            return new SourceRef(idx, d.CurrentLine);
        }
        return null;
    }
    #endregion

    #region Managed call bridge

    /// <summary>
    /// The encoding is set on each wrapper so strings are read and written as UTF-8.
    /// </summary>
    static Lua State(IntPtr p) { Lua l = Lua.FromIntPtr(p); l.Encoding = Encoding.UTF8; return l; }

    /// <summary>
    /// Entry point for every prelude wrapper. Stack slot 1 holds the callback id and the arguments
    /// follow it. On success it returns true followed by the results. Any exception becomes false
    /// plus a message, and the prelude's check raises that as a Lua error in the script.
    /// </summary>
    int CallManaged(IntPtr p) {
        Lua l = State(p);
        int n = l.GetTop();
        _inManaged++;
        var prevCur = _cur;
        _cur = l;
        ScriptExecutionContext context = null;
        CallbackArguments args = null;
        try {
            int id = (int)l.ToInteger(1);
            var fn = (CallbackFunction)_objects[id];
            context = new ScriptExecutionContext(this, l);
            args = new CallbackArguments(this, l, 2, n - 1);
            DynValue ret = fn.ClrCallback(context, args) ?? DynValue.Void;
            // Detaches the arguments and marks the context dead, so neither is used against this
            // stack after the callback returns.
            args.Detach();
            context.Live = false;
            // A tuple of two values returns three: the true flag plus both values.
            if (ret.Type == DataType.Tuple) {
                l.CheckStack(ret.Tuple.Length + 2);
                l.PushBoolean(true);
                foreach (var r in ret.Tuple) Push(l, r);
                return ret.Tuple.Length + 1;
            }
            l.CheckStack(3);
            l.PushBoolean(true);
            // Void yields only the flag, so the Lua wrapper returns no values, whereas Nil returns
            // an explicit nil.
            if (ret.Type == DataType.Void) return 1;
            Push(l, ret);
            return 2;
        } catch (Exception x) {
            try { args?.Detach(); } catch { }
            if (context != null) context.Live = false;
            // Clearing the stack discards anything pushed before the failure, so exactly the flag
            // and the message are returned.
            l.SetTop(0);
            l.PushBoolean(false);
            l.PushString(x is InterpreterException ix ? ix.DecoratedMessage ?? x.Message : x.Message);
            return 2;
        } finally { _inManaged--; _cur = prevCur; }
    }
    #endregion

    #region Object bridge

    /// <summary>
    /// Inside a callback this is the callback's thread; otherwise it is the main state.
    /// </summary>
    Lua Cur { get { CheckThread(); return _cur ?? _L; } }

    int IdOf(object o) {
        if (_objectIds.TryGetValue(o, out int id)) return id;
        id = _objects.Count;
        _objects.Add(o);
        _objectIds[o] = id;
        return id;
    }

    void Drain() {
        if (_disposed) return;   // tables queued by gc after Close() do not touch the dead state
        while (_unref.TryDequeue(out var r)) _L.Unref(LuaRegistry.Index, r);
    }
    internal void QueueUnref(int r) { if (!_disposed) _unref.Enqueue(r); }

    internal int NewTableRef() {
        Drain();
        Lua t = Cur;
        t.CheckStack(2);
        t.NewTable();
        return t.Ref(LuaRegistry.Index);
    }

    internal nint TableAddress(Table tb) {
        Lua t = Cur;
        t.RawGetInteger(LuaRegistry.Index, tb.Ref);
        var p = t.ToPointer(-1);   // raw table address, the dictionary key
        t.Pop(1);
        return p;
    }

    /// <summary>
    /// Lua rejects nil and NaN as table keys. Reads with such a key return nil, and writes throw
    /// with Lua's own message.
    /// </summary>
    static bool BadKey(DynValue k) => k.IsNil() || (k.Type == DataType.Number && double.IsNaN(k.Number));

    /// <summary>
    /// A raw read that bypasses any __index metamethod.
    /// </summary>
    internal DynValue TableGet(Table tb, DynValue key) {
        if (BadKey(key)) return DynValue.Nil;
        Lua t = Cur;
        t.CheckStack(4);
        t.RawGetInteger(LuaRegistry.Index, tb.Ref);
        Push(t, key);
        t.RawGet(-2);
        var r = ToDyn(t, -1);
        t.Pop(2);
        return r;
    }

    /// <summary>
    /// A raw write that bypasses any __newindex metamethod.
    /// </summary>
    internal void TableSet(Table tb, DynValue key, DynValue value) {
        if (BadKey(key)) throw new ScriptRuntimeException("table index is nil");
        Lua t = Cur;
        t.CheckStack(4);
        t.RawGetInteger(LuaRegistry.Index, tb.Ref);
        Push(t, key);
        Push(t, value);
        t.RawSet(-3);
        t.Pop(1);
    }

    internal int TableLength(Table tb) {
        Lua t = Cur;
        t.CheckStack(2);
        t.RawGetInteger(LuaRegistry.Index, tb.Ref);
        // The raw border length, with no __len metamethod involved.
        int n = t.RawLen(-1);
        t.Pop(1);
        return n;
    }

    /// <summary>
    /// Walks the table with next, popping each value and keeping the key for the following step.
    /// The result is a copy, so later changes to the table do not affect it.
    /// </summary>
    internal IEnumerable<TablePair> TablePairs(Table tb) {
        var list = new List<TablePair>();   // snapshot of the table's pairs
        Lua t = Cur;
        t.CheckStack(5);
        t.RawGetInteger(LuaRegistry.Index, tb.Ref);
        int tp = t.GetTop();
        t.PushNil();
        while (t.Next(tp)) {
            list.Add(new TablePair(ToDyn(t, -2), ToDyn(t, -1)));
            t.Pop(1);
        }
        t.Pop(1);
        return list;
    }
    #endregion

    #region Values to Lua: UserData holds an index into _objects

    internal void Push(Lua l, DynValue v) {
        if (v == null) { l.PushNil(); return; }
        switch (v.Type) {
            case DataType.Nil:
            case DataType.Void:
                l.PushNil();
                break;
            case DataType.Boolean:
                l.PushBoolean(v.Boolean);
                break;
            case DataType.Number: {
                double d = v.Number;
                // Integer-valued doubles with magnitude below 9e15 become Lua integers, which is
                // exact because 9e15 is below 2^53. For example, 3.0 becomes integer 3 and 2.5
                // stays a float. -0.0 stays a float so its sign is kept.
                if (v.IsInteger || (Math.Abs(d) < 9e15 && d == Math.Floor(d) && (d != 0d || !double.IsNegative(d))))
                    l.PushInteger((long)d);                 // integer Lua subtype, lossless from integer-valued doubles
                else
                    l.PushNumber(d);
                break;
            }
            case DataType.String:
                l.PushString(v.String);
                break;
            case DataType.Tuple:
                // A tuple collapses to its first value, and an empty tuple collapses to nil.
                Push(l, v.Tuple.Length > 0 ? v.Tuple[0] : DynValue.Nil);
                break;
            case DataType.Table:
                l.RawGetInteger(LuaRegistry.Index, v.Table.Ref);
                break;
            case DataType.Function:
                l.RawGetInteger(LuaRegistry.Index, v.Function.Ref);
                break;
            case DataType.ClrFunction:
                // A managed callback becomes its cached prelude wrapper, so the same callback
                // always maps to the same Lua function.
                PushWrap(l, IdOf(v.Callback));
                break;
            case DataType.UserData: {
                int id = IdOf(v.UserData.Object);
                // A 4-byte full userdata holds the object id. The shared metatable's __metatable =
                // false keeps scripts from reading or replacing it, and ToDyn recognises these
                // userdata by that metatable.
                Marshal.WriteInt32(l.NewUserData(sizeof(int)), id);
                l.RawGetInteger(LuaRegistry.Index, _refUdMeta);
                l.SetMetaTable(-2);
                break;
            }
            default:
                l.PushNil();       // nil, not a strong handle to an arbitrary object
                break;
        }
    }

    /// <summary>
    /// Calls wrap(id). If that call fails, the stack is restored and nil is pushed, so exactly one
    /// value is always added.
    /// </summary>
    void PushWrap(Lua l, int id) {
        int b = l.GetTop();
        l.RawGetInteger(LuaRegistry.Index, _refWrap);
        l.PushInteger(id);
        if (l.PCall(1, 1, 0) != LuaStatus.OK) { l.SetTop(b); l.PushNil(); }
    }

    public DynValue ToDyn(Lua l, int idx) {
        // Converting to an absolute index keeps idx valid while this method pushes values.
        idx = l.AbsIndex(idx);
        switch (l.Type(idx)) {
            case LuaType.Nil:
            case LuaType.None:
                return DynValue.Nil;
            case LuaType.Boolean:
                return DynValue.NewBoolean(l.ToBoolean(idx));
            case LuaType.Number:
                return l.IsInteger(idx) ? DynValue.NewInteger(l.ToInteger(idx)) : DynValue.NewNumber(l.ToNumber(idx));
            case LuaType.String:
                return DynValue.NewString(l.ToString(idx, false));
            case LuaType.Table: {
                l.PushCopy(idx);
                // Each conversion takes a new registry reference to the table.
                return DynValue.NewTable(new Table(this, l.Ref(LuaRegistry.Index), true));
            }
            case LuaType.Function:
                return FunctionToDyn(l, idx);
            case LuaType.UserData: {
                // Only userdata carrying the shared metatable map back to _objects. Any other
                // userdata becomes nil.
                if (l.GetMetaTable(idx)) {
                    l.RawGetInteger(LuaRegistry.Index, _refUdMeta);
                    bool veltevik = l.RawEqual(-1, -2);
                    l.Pop(2);
                    if (veltevik) {
                        int id = Marshal.ReadInt32(l.ToUserData(idx));
                        return DynValue.NewUserData(_objects[id]);
                    }
                }
                return DynValue.Nil;
            }
            default:
                return DynValue.Nil;    // thread and light userdata never cross the boundary
        }
    }

    /// <summary>
    /// A prelude wrapper is found in fnid and maps back to its original CallbackFunction. Any other
    /// function is deduplicated by address while its DynValue is alive, and otherwise gets a new
    /// registry reference.
    /// </summary>
    DynValue FunctionToDyn(Lua l, int idx) {
        l.RawGetInteger(LuaRegistry.Index, _refFnId);
        l.PushCopy(idx);
        l.RawGet(-2);
        if (l.Type(-1) == LuaType.Number) {
            int fid = (int)l.ToInteger(-1);
            l.Pop(2);
            return DynValue.FromObject(this, (CallbackFunction)_objects[fid]);
        }
        l.Pop(2);
        var ptr = l.ToPointer(idx);                 // the closure's address, while a copy is on the stack
        if (_luaFunctions.TryGetValue(ptr, out var existing) && existing.TryGetTarget(out var live)) return live;
        l.PushCopy(idx);
        int r = l.Ref(LuaRegistry.Index);
        var dv = DynValue.NewClosure(new Closure(this, r), ptr);
        _luaFunctions[ptr] = new(dv);
        return dv;
    }
    #endregion

    /// <summary>
    /// Repeated calls do nothing. After the state is closed, runner and queued references are not
    /// released, because Drain, QueueUnref and FreeRunner all check _disposed.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        CheckThread();
        _disposed = true;
        try { _L.Close(); } catch { }
        _objects.Clear();
        _objectIds.Clear();
        _luaFunctions.Clear();
    }
}
}
