using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using KeraLua;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core;

/// <summary>
/// The DAP bridge between the console's Lua and the VS Code debugger.
///
/// The console runs Lua in-process, so the debug hook lives here, on the
/// console side: it owns the socket, forwards breakpoints into every script,
/// and parks the Lua thread while stopped - so pausing a loop at a breakpoint
/// pauses the instrument stream with it.
///
/// Protocol: newline-delimited JSON over one TCP connection (127.0.0.1 only).
///   adapter - console   {"cmd":"breakpoints","path":"<abs>","lines":[3,9]}
///   adapter - console   {"cmd":"load","path":"<abs>"}
///   adapter - console   {"cmd":"ready"}
///   adapter - console   {"cmd":"continue"|"stepover"|"stepin"|"stepout"|"pause"|"run"|"stop"}
///   adapter - console   {"cmd":"eval","id":1,"expr":"v"}
///   adapter - console   {"cmd":"vars","id":1,"ref":2}
///   console - adapter   {"ev":"stopped","reason":"breakpoint","file":"<abs>","line":3,"locals":[...],"frames":[...]}
///   console - adapter   {"ev":"bound","path":"<abs>","lines":[...]}
///   console - adapter   {"ev":"idle"} / {"ev":"running"}
///   console - adapter   {"ev":"output","text":"..."}
/// </summary>
public static class LuaDebugHub
{
    static readonly object Gate = new();
    static readonly Dictionary<string, HashSet<int>> Breaks = new();
    static readonly ManualResetEventSlim Resume = new(false);
    static readonly ManualResetEventSlim ReadyEvent = new(false);
    static readonly Queue<Eval> Evals = new();
    static readonly Queue<VarsRequest> VarRequests = new();

    static TcpListener? _listener;
    static TcpClient? _client;
    static StreamWriter? _writer;
    static Script? _script;
    static Session? _session;
    static bool _attached;
    static bool _sessionReady;
    static int _runId;
    static int _debugRunId;

    // "run" | "pause" | "over" | "in" | "out" | "wait"
    static string _mode = "run";
    static bool _holding;

    /// <summary>The first port tried when listening.</summary>
    public static int PreferredPort { get; set; } = 16264;

    /// <summary>The port actually listened on - the preferred port and the ten
    /// after it are tried first, and when all of those are taken a free one is
    /// taken instead of refusing to start.</summary>
    public static int Port { get; private set; }

    /// <summary>True while a script is paused at a stop.</summary>
    public static bool IsPaused { get; private set; }

    public static bool IsListening => _listener != null;
    public static bool IsAttached => _attached;

    public static bool IsClientConnected
    {
        get
        {
            lock (Gate)
            {
                var c = _client;
                return c != null && c.Connected;
            }
        }
    }

    /// <summary>Tells the debugger that the instrument went quiet.</summary>
    public static void NotifyIdle()
    {
        if (IsClientConnected) Send(new { ev = "idle" });
    }

    public static void NotifyRunning()
    {
        if (IsClientConnected) Send(new { ev = "running" });
    }

    public static void Start()
    {
        if (_listener != null) return;
        try
        {
            _listener = Listen(PreferredPort);
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            try { Console.WriteLine($"Studio debugger listening on port {Port}"); } catch { }
            _ = Task.Run(AcceptLoop);
        }
        catch
        {
            // No free port at all: carry on without the debugger.
            _listener = null;
        }
    }

    /// <summary>The preferred port and the ten after it first, then whatever is
    /// free: <c>ExclusiveAddressUse</c> so a second instance cannot share the
    /// port.</summary>
    public static TcpListener Listen(int preferred)
    {
        for (var port = preferred; port < preferred + 11 && port < 65536; port++)
        {
            // IPv4 on purpose: the extension dials 127.0.0.1.
            var l = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            try { l.Start(); return l; }
            catch (SocketException) { continue; }
        }
        var any = new TcpListener(IPAddress.Loopback, 0);
        any.Start();
        return any;
    }

    /// <summary>A fresh console run: only a run that starts after the adapter
    /// said "ready" counts as the debugged run.</summary>
    public static void BeginRun()
    {
        lock (Gate)
        {
            _runId++;
            if (_sessionReady) _debugRunId = _runId;
        }
    }

    /// <summary>Point the debugger at the console's live Script. The Script is
    /// replaced on every Load, so this is the only way a breakpoint reaches the
    /// VM that is actually running.</summary>
    public static void Bind(Script script)
    {
        lock (Gate)
        {
            _script = script;
            _attached = false;
            _holding = false;
            if (_client != null) Attach();
        }
    }

    /// <summary>Resolve every armed breakpoint against the Script's loaded
    /// sources and tell the editor what landed.</summary>
    public static string Arm()
    {
        if (_script == null || _session == null || !_attached) return "debugger not attached";
        return _session.ArmSources(_script);
    }

    public static bool IsSessionReady
    {
        get { lock (Gate) return _sessionReady; }
    }

    /// <summary>The console was running something other than the debugged
    /// run.</summary>
    public static bool NeedsRestart
    {
        get
        {
            lock (Gate)
                return _runId != 0 && _runId != _debugRunId;
        }
    }

    public static void Output(string text) => Send(new { ev = "output", text });

    /// <summary>What a Lua error looks like to the Debug Console: the decorated
    /// message when the interpreter provides one, the plain message
    /// otherwise.</summary>
    public static string Describe(System.Exception ex)
        => ex is InterpreterException { DecoratedMessage.Length: > 0 } decorated
            ? decorated.DecoratedMessage
            : ex.Message;

    public static void Unbind(Script script)
    {
        lock (Gate)
        {
            if (!ReferenceEquals(_script, script)) return;
            script.LineDebugger = null;
            _script = null;
            _attached = false;
        }
    }

    static string? _lastReport;
    static DateTime _lastReportAt;
    static readonly object ReportGate = new();

    public static void Report(System.Exception ex)
    {
        var text = Describe(ex);

        // The same error may be reported by several callers in quick
        // succession; spam control belongs to the sink, not to each caller.
        lock (ReportGate)
        {
            var now = DateTime.UtcNow;
            if (text == _lastReport && (now - _lastReportAt).TotalMilliseconds < 250) return;
            _lastReport = text;
            _lastReportAt = now;
        }

        Output(text);
    }

    /// <summary>Bounded wait for a connected adapter to say "ready".</summary>
    public static void WaitUntilReady(int milliseconds)
    {
        bool blocking;
        lock (Gate) blocking = _client != null && !_sessionReady;
        if (blocking) ReadyEvent.Wait(milliseconds);
    }

    static void Attach()
    {
        if (_script == null || _attached) return;
        _session ??= new Session();
        _script.LineDebugger = _session;
        _attached = true;
    }

    static async Task AcceptLoop()
    {
        while (_listener != null)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { break; }

            lock (Gate)
            {
                // The adapter reconnects when its extension host reloads while
                // the console keeps running.
                _client?.Close();
                _client = client;
                _writer = new StreamWriter(client.GetStream(), Encoding.UTF8) { AutoFlush = true };
                _sessionReady = false;
                ReadyEvent.Reset();
                Attach();
            }

            // Read off the accept loop so it stays responsive to reconnects.
            _ = Task.Run(() => ReadClient(client));

            ClientAttached?.Invoke();
        }
    }

    static void ReadClient(TcpClient client)
    {
        var detached = false;
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (client.Connected)
            {
                var line = reader.ReadLine();
                if (line == null) break;
                if (line.Length > 0) Handle(line);
            }
        }
        catch { }
        finally
        {
            lock (Gate)
            {
                // Only if this is still the client in force: the accept loop
                // may already hold a new one.
                if (ReferenceEquals(_client, client))
                {
                    _client = null;
                    _writer = null;
                    _mode = "run";
                    _holding = false;
                    _sessionReady = false;
                    ReadyEvent.Reset();
                    IsPaused = false;
                    Evals.Clear();
                    VarRequests.Clear();
                    Resume.Set();
                    detached = true;
                }
            }
            if (detached) { try { ClientDetached?.Invoke(); } catch { } }
        }
    }

    static void Handle(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        switch (root.GetProperty("cmd").GetString())
        {
            case "breakpoints":
            {
                var path = Norm(root.GetProperty("path").GetString() ?? "");
                var set = new HashSet<int>();
                if (root.TryGetProperty("lines", out var arr))
                    foreach (var l in arr.EnumerateArray())
                        set.Add(l.GetInt32());

                bool armed;
                lock (Gate)
                {
                    // The adapter sends a document's whole breakpoint set.
                    if (set.Count == 0)
                    {
                        Breaks.Remove(path);
                    }
                    else
                    {
                        Breaks[path] = set;
                    }
                    // Breakpoints set during the debugged run are armed right
                    // away.
                    armed = _sessionReady && _runId == _debugRunId && _script != null && _session != null;
                }

                if (armed && _script != null)
                    _session?.ArmSources(_script);
                break;
            }
            case "ready":
                lock (Gate) _sessionReady = true;
                ReadyEvent.Set();
                SessionReady?.Invoke();
                if (IsInstrumentIdle?.Invoke() ?? false) NotifyIdle();
                break;
            case "load":
            {
                // The adapter's program re-ran: load THAT file, so the console
                // keeps the script the user is editing.
                var p = root.TryGetProperty("path", out var pe) ? pe.GetString() : null;
                if (!string.IsNullOrWhiteSpace(p)) LoadRequested?.Invoke(p);
                break;
            }
            case "stop":
                if (IsPaused)
                {
                    lock (Gate) _mode = "run";
                    Resume.Set();
                }
                StopRequested?.Invoke();
                break;
            case "run":
                if (IsPaused)
                {
                    lock (Gate) _mode = "run";
                    Resume.Set();
                }
                else if (IsInstrumentIdle?.Invoke() ?? false)
                {
                    RunRequested?.Invoke();
                }
                else
                {
                    // A run is already in flight: just tell the adapter so.
                    NotifyRunning();
                }
                break;

            case "eval":
            {
                var id = root.TryGetProperty("id", out var e0) ? e0.GetInt32() : 0;
                var expr = root.TryGetProperty("expr", out var e1) ? e1.GetString() ?? "" : "";
                lock (Gate)
                {
                    if (!IsPaused)
                    {
                        Send(new { ev = "eval", id, ok = false, value = "not paused" });
                        break;
                    }
                    Evals.Enqueue(new Eval(id, expr));
                }
                break;
            }
            case "vars":
            {
                var id = root.TryGetProperty("id", out var v0) ? v0.GetInt32() : 0;
                var r = root.TryGetProperty("ref", out var v1) ? v1.GetInt32() : 0;
                lock (Gate)
                {
                    if (!IsPaused)
                    {
                        Send(new { ev = "vars", id, ok = false, vars = Array.Empty<object>() });
                        break;
                    }
                    VarRequests.Enqueue(new VarsRequest(id, r));
                }
                break;
            }

            case "continue":
            case "stepover":
            case "stepin":
            case "stepout":
            case "pause":
                lock (Gate)
                {
                    _mode = root.GetProperty("cmd").GetString() switch
                    {
                        "stepover" => "over",
                        "stepin" => "in",
                        "stepout" => "out",
                        "pause" => "pause",
                        _ => "run",
                    };
                }
                Resume.Set();
                break;
        }
    }
    static void Send(object message)
    {
        lock (Gate)
        {
            if (_writer == null) return;
            try { _writer.WriteLine(JsonSerializer.Serialize(message)); }
            catch { _writer = null; }
        }
    }

    // Case is folded on every platform: the adapter and the console do not
    // share one case convention for paths. When the full paths differ, a
    // matching file name is taken as the same file.
    static bool SameFile(string breakpoint, string source)
    {
        if (breakpoint.Length == 0 || source.Length == 0) return false;
        if (string.Equals(Norm(breakpoint), Norm(source), StringComparison.OrdinalIgnoreCase)) return true;

        var bName = FileName(breakpoint);
        var sName = FileName(source);
        return bName.Length > 0 && string.Equals(bName, sName, StringComparison.OrdinalIgnoreCase);
    }

    static string FileName(string path)
    {
        path = path.Replace('\\', '/');
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    static string Norm(string path)
    {
        path = path.Trim();
        if (path.StartsWith('@') || path.StartsWith('=')) path = path[1..];
        path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    static object Wire(LuaVar v) => new { name = v.Name, value = v.Value, type = v.Type, @ref = v.Ref };

    public static Action? ClientAttached;
    public static Action? ClientDetached;

    /// <summary>Fired when the adapter says it has everything it needs.</summary>
    public static Action? SessionReady;

    public static Func<bool>? IsInstrumentIdle;
    public static Action? RunRequested;
    public static Action<string>? LoadRequested;
    public static Action? StopRequested;
    public static Action<string, int>? Paused;

    private sealed record Eval(int Id, string Expr);

    private sealed record VarsRequest(int Id, int Ref);

    private sealed class Session : ILuaLineDebugger
    {
        public string ArmSources(Script script)
        {
            var installed = new List<string>();
            for (var index = 0; index < script.SourceCodeCount; index++)
            {
                var source = script.GetSourceCode(index);
                string? matched = null;
                var lines = new HashSet<int>();

                lock (Gate)
                {
                    foreach (var entry in Breaks)
                    {
                        if (!SameFile(entry.Key, source.Name ?? "")) continue;
                        matched = entry.Key;
                        lines = entry.Value;
                        break;
                    }
                }
                if (matched == null || lines.Count == 0) continue;

                var sorted = lines.OrderBy(n => n).ToArray();
                Send(new { ev = "bound", path = matched, lines = sorted, requested = sorted });
                installed.Add($"{Path.GetFileName(source.Name)}:{string.Join(",", sorted)}");
            }
            return installed.Count == 0
                ? "no breakpoint matched a loaded file"
                : "armed " + string.Join(" ", installed);
        }

        int _stepDepth;

        public bool WantsLines
        {
            get
            {
                bool all;
                lock (Gate)
                {
                    all = _client != null;
                    all = all && (Breaks.Count > 0 || _mode is "pause" or "over" or "in" or "out");
                }
                return all;
            }
        }

        static int Depth(Lua l)
        {
            var ar = default(LuaDebug);
            var n = 0;
            while (n < 10000 && l.GetStack(n, ref ar) != 0) n++;
            return n;
        }

        public void OnLine(Script script, Lua l, IntPtr ar, string chunk, int line)
        {
            var file = script.SourcePath(chunk);
            string? reason;

            lock (Gate)
            {
                if (_client == null) return;

                if (_mode == "pause")
                {
                    reason = "pause";
                }
                else
                {
                    if (Breaks.Any(p => p.Value.Contains(line) && SameFile(p.Key, file)))
                    {
                        reason = "breakpoint";
                    }
                    else if (_mode is "over" or "in" or "out")
                    {
                        var depth = Depth(l);
                        if (_mode == "over" && depth > _stepDepth) return;
                        if (_mode == "out" && depth >= _stepDepth) return;
                        reason = "step";
                    }
                    else return;
                }

                _mode = "wait";

                // Speak the adapter's own spelling of the path.
                foreach (var key in Breaks.Keys)
                    if (SameFile(key, file)) { file = key; break; }
            }

            var locals = new LuaVariables(script);
            try { locals.Capture(l, ar); }
            catch { /* never let introspection break the process */ }
            _vars = locals;

            var frames = ReadFrames(script, l, ar, file, line);

            IsPaused = true;
            try { Paused?.Invoke(file, line); } catch { }
            Send(new
            {
                ev = "stopped", reason, file, line,
                locals = locals.Locals.Select(Wire).ToArray(),
                scopes = new[]
                {
                    new { name = "Locals", @ref = 1, count = locals.Locals.Count },
                    new { name = "Upvalues", @ref = 2, count = locals.Upvalues.Count },
                    new { name = "Globals", @ref = 3, count = locals.Globals.Count },
                },
                frames,
            });

            // Park: the thread hosting the script stops here, so the loop or
            // command that was running stops with it.
            lock (Gate) _holding = true;
            Resume.Reset();
            _pausedL = l;
            Park();
            try { locals.Release(l); } catch { }
            _vars = null;
            _pausedL = null;

            // Steps are measured relative to the depth of the code continuing
            // below this stop.
            _stepDepth = Depth(l);
        }

        static string FrameName(string name, string what)
            => string.IsNullOrEmpty(name) ? what == "main" ? "main chunk" : "(anonymous function)" : name;

        /// <summary>
        /// The call stack at the stop, innermost first, for the debugger's Call
        /// Stack view: each entry is the function's name, the file its current
        /// line belongs to, and that line. Only frames cut from an "@file"
        /// source are listed beyond the innermost one.
        /// </summary>
        static List<object> ReadFrames(Script script, Lua l, IntPtr hookAr, string file, int line)
        {
            var name = "main chunk";
            try
            {
                if (l.GetInfo("nS", hookAr))
                {
                    var hooked = LuaDebug.FromIntPtr(hookAr);
                    name = FrameName(hooked.Name, hooked.What);
                }
            }
            catch { }

            var frames = new List<object> { new { name, file, line } };
            var ar = default(LuaDebug);
            for (var level = 1; level < 64 && l.GetStack(level, ref ar) != 0; level++)
            {
                l.GetInfo("Sln", ref ar);
                if (ar.CurrentLine <= 0 || ar.Source == null || !ar.Source.StartsWith('@')) continue;
                var frameFile = script.SourcePath(ar.Source);
                frames.Add(new { name = FrameName(ar.Name, ar.What), file = frameFile, line = ar.CurrentLine });
            }
            return frames;
        }

        LuaVariables? _vars;
        Lua? _pausedL;

        /// <summary>
        /// Parked inside a debug hook, so the eval and vars queues drain here
        /// while the script is stopped.
        /// </summary>
        void Park()
        {
            while (true)
            {
                Eval? eval = null;
                VarsRequest? vars = null;
                lock (Gate)
                {
                    if (_client == null)
                    {
                        _holding = false;
                        IsPaused = false;
                        _mode = "run";
                        return;
                    }
                    if (Evals.Count > 0) { eval = Evals.Dequeue(); }
                    else if (VarRequests.Count > 0) { vars = VarRequests.Dequeue(); }
                }

                if (eval != null)
                {
                    var read = TryRead(eval.Expr);
                    Send(new
                    {
                        ev = "eval", id = eval.Id, ok = read != null,
                        value = read?.Value ?? "Only names and a.b.c paths can be read while paused.",
                        @ref = read?.Ref ?? 0,
                    });
                    continue;
                }
                if (vars != null)
                {
                    IReadOnlyList<LuaVar> children = Array.Empty<LuaVar>();
                    try { if (_vars != null && _pausedL != null) children = _vars.Children(_pausedL, vars.Ref); } catch { }
                    Send(new { ev = "vars", id = vars.Id, ok = true, vars = children.Select(Wire).ToArray() });
                    continue;
                }
                // 50ms, not indefinitely: queued requests and a lost client
                // are checked between waits.
                if (Resume.Wait(50)) break;
            }

            lock (Gate) _holding = false;
            IsPaused = false;
        }

        /// <summary>Hover only reads: a bare name, or a field path through the
        /// hovered value. No calls.</summary>
        LuaVar? TryRead(string expr)
        {
            expr = expr.Trim();
            if (expr.Length == 0 || expr.Length > 200) return null;

            var parts = expr.Split('.');
            if (parts.Length > 8) return null;
            for (var i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
                if (!IsIdent(parts[i])) return null;
            }
            if (_vars == null || _pausedL == null) return null;
            try { return _vars.Resolve(_pausedL, parts); } catch { return null; }
        }

        static bool IsIdent(string name)
        {
            if (name.Length == 0) return false;
            if (!char.IsLetter(name[0]) && name[0] != '_') return false;
            for (var i = 1; i < name.Length; i++)
                if (!char.IsLetterOrDigit(name[i]) && name[i] != '_') return false;
            return true;
        }
    }
}
