using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace InstrumentStudio.Core;

/// <summary>
/// Shares the Nice selection between the display processes of this user
/// session. A small shared page holds the owning process, the owner's last
/// beat, the selected pid and the selected region's key ("pid|shape").
/// Steps reach the process whose region is selected over a named pipe.
/// </summary>
public static class NiceHub
{
    private const int Bytes = 256;
    private const int KeyAt = 24;
    private const int KeyMax = 180;

    private static MemoryMappedFile? _map;
    private static MemoryMappedViewAccessor? _view;
    private static readonly Mutex Gate = new(false, "VELTEVIK-NiceHub-lock");
    private static readonly byte[] Local = new byte[Bytes];
    private static string _cached = "";
    private static int _pipe;

    /// <summary>
    /// Liveness test for a pid. When unset, the process table is asked.
    /// </summary>
    public static Func<int, bool>? Alive { get; set; }

    /// <summary>Called with each step received over this process's pipe.</summary>
    public static Action<int>? OnStep { get; set; }

    /// <summary>
    /// The hub's clock in ticks. When unset, the UTC wall clock is used.
    /// </summary>
    public static Func<long>? Clock { get; set; }

    /// <summary>Whether this process currently holds the claim.</summary>
    public static bool Holding { get; private set; }

    /// <summary>
    /// Holding, recorded as owner on the page, and with a fresh beat.
    /// </summary>
    public static bool IsOwner
        => Holding && ReadOwner() == Environment.ProcessId && Fresh(ReadBeat());

    /// <summary>
    /// This process's identity key for a node: its pid and the node's
    /// identity (kind, scope, placement), e.g. <c>"66528|Span|0|0|56|54"</c>.
    /// </summary>
    public static string Key(SceneNode node)
        => Environment.ProcessId + "|" + ShapeOf(node);

    /// <summary>A node's identity without the pid: kind, scope, placement.</summary>
    public static string ShapeOf(SceneNode node)
    {
        string scope = string.IsNullOrEmpty(node.NiceScope)
            ? "" : node.NiceScope + "|";
        return scope + node.Kind + "|" + ((int)node.X) + "|" + ((int)node.Y)
            + "|" + ((int)node.W) + "|" + ((int)node.H);
    }

    /// <summary>A key's identity, with the pid dropped.</summary>
    public static string Shape(string key)
    {
        int bar = key.IndexOf('|');
        return bar < 0 ? key : key[(bar + 1)..];
    }

    /// <summary>
    /// Does the selected key name this node's shape? False when nothing is
    /// selected or a foreign owner is no longer alive.
    /// </summary>
    public static bool MatchesShape(SceneNode node)
    {
        Refresh();
        if (_cached.Length == 0) return false;
        if (_cachedOwner != 0
            && _cachedOwner != Environment.ProcessId && !OwnerAlive())
            return false;
        string shape = Shape(_cached);
        return shape.Length > 0 && shape == ShapeOf(node);
    }

    public static void Ensure()
    {
        OpenView();
        if (Interlocked.Exchange(ref _pipe, 1) != 0) return;
        var thread = new Thread(Listen)
        {
            IsBackground = true,
            Name = "veltevik-nice-pipe",
        };
        thread.Start();
    }

    /// <summary>Become owner and select this process's own first region.</summary>
    public static void BecomeOwner()
    {
        Ensure();
        Holding = true;
        // The current selection is kept unless it belongs to a foreign owner
        // that is no longer alive.
        int owner = ReadOwner();
        string key = owner != 0 && owner != Environment.ProcessId && !IsAlive(owner)
            ? "" : ReadKey();
        Write(Environment.ProcessId, Now(), key, PidOf(key));
    }

    /// <summary>
    /// Give up the claim. The page is cleared only when this process held
    /// the claim or is still recorded as owner.
    /// </summary>
    public static void LostOwner()
    {
        bool wasHolding = Holding;
        Holding = false;
        if (!wasHolding && ReadOwner() != Environment.ProcessId) return;
        Write(0, 0, "", 0);
    }

    /// <summary>
    /// Select <paramref name="key"/>, keeping the current owner (this
    /// process when there is none).
    /// </summary>
    public static void SelectKey(string key)
    {
        Ensure();
        int prev = ReadOwner();
        if (prev == 0) prev = Environment.ProcessId;
        Write(prev, Now(), key, PidOf(key));
    }

    /// <summary>
    /// Fingerprint the node and select it.
    /// </summary>
    public static void Publish(SceneNode node)
    {
        Ensure();
        string key = Key(node);
        node.NiceKey = key;
        Write(ReadOwner(), ReadBeat(), key, PidOf(key));
    }

    /// <summary>
    /// Drop the selection while the owner is alive.
    /// </summary>
    public static void ClearSelection()
    {
        if (!OwnerAlive()) return;
        Write(ReadOwner(), ReadBeat(), "", 0);
    }

    /// <summary>
    /// Is this node assigned and not superseded by another selection?
    /// </summary>
    public static bool Draws(SceneNode node)
        => node.NiceAssigned && !Superseded(node);

    /// <summary>Is the selected region, under a live owner, another
    /// process's?</summary>
    public static bool SelectionIsRemote()
    {
        Refresh();
        if (!OwnerAlive() || _cached.Length == 0) return false;
        return PidOf(_cached) != Environment.ProcessId;
    }

    /// <summary>
    /// Superseded: under a live owner, a key other than this assigned
    /// node's own is selected.
    /// </summary>
    public static bool Superseded(SceneNode node)
    {
        if (!node.NiceAssigned) return false;
        Refresh();
        if (_cached.Length == 0 || !OwnerAlive()) return false;
        string killed = string.IsNullOrEmpty(node.NiceKey) ? "" : node.NiceKey;
        return !string.Equals(_cached, killed, StringComparison.Ordinal);
    }

    /// <summary>
    /// Send a step to the process whose region is selected. When that
    /// process cannot be reached, the selection is cleared.
    /// </summary>
    public static void Forward(int step)
    {
        int target = PidOf(_cached);
        if (target == 0 || target == Environment.ProcessId) return;
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName(target), PipeDirection.Out);
            client.Connect(80);
            using var writer = new StreamWriter(client, Encoding.UTF8)
            {
                AutoFlush = true,
            };
            writer.WriteLine(step);
        }
        catch
        {
            Write(ReadOwner(), ReadBeat(), "", 0);
        }
    }

    /// <summary>
    /// Number of beats run while holding the claim.
    /// </summary>
    public static int BeatCount { get; private set; }

    // Owner and beat last read from or written to the page.
    private static int _cachedOwner;
    private static long _cachedBeat;

    public static void Beat()
    {
        if (!Holding) return;
        BeatCount++;
        long now = Now();
        if (_cachedOwner == Environment.ProcessId
            && now - _cachedBeat < TimeSpan.FromMilliseconds(400).Ticks)
            return;
        Write(Environment.ProcessId, now, ReadKey(), ReadSelectedPid());
    }

    /// <summary>The selected key as last seen on the page.</summary>
    public static string CachedKey
    {
        get { Refresh(); return _cached; }
    }

    /// <summary>One step per line over this process's pipe.</summary>
    private static void Listen()
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    PipeName(Environment.ProcessId),
                    PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                server.WaitForConnection();
                using var reader = new StreamReader(server,
                    Encoding.UTF8);
                while (reader.ReadLine() is { } line)
                    if (int.TryParse(line, out int step))
                        OnStep?.Invoke(step);
            }
            catch (Exception e) when (
                e is IOException or TimeoutException
                    or UnauthorizedAccessException)
            {
                Thread.Sleep(50);
            }
        }
    }

    private static string PipeName(int pid) => "veltevik-nice-" + pid;

    /// <summary>The process half of "pid|shape"; 0 for a bare key.</summary>
    public static int PidOf(string key)
    {
        int bar = key.IndexOf('|');
        return bar > 0 && int.TryParse(key[..bar], out int pid) ? pid : 0;
    }

    /// <summary>
    /// The recorded owner is alive; a foreign owner must also have a fresh
    /// beat. No owner is false.
    /// </summary>
    private static bool OwnerAlive()
    {
        Refresh();
        if (_cachedOwner == 0) return false;
        if (!Fresh(_cachedBeat) && _cachedOwner != Environment.ProcessId)
            return false;
        return IsAlive(_cachedOwner);
    }

    private static long Now()
        => Clock?.Invoke() ?? DateTime.UtcNow.Ticks;

    /// <summary>
    /// A beat is fresh when it is set and less than two seconds old.
    /// </summary>
    private static bool Fresh(long beat)
    {
        if (beat == 0) return false;
        return Now() - beat < TimeSpan.FromSeconds(2).Ticks;
    }

    private static bool IsAlive(int pid)
        => Alive?.Invoke(pid) ?? ProcessAlive(pid);

    private static bool ProcessAlive(int pid)
    {
        try { return System.Diagnostics.Process.GetProcessById(pid).Id == pid; }
        catch { return false; }
    }

    private static void Refresh()
    {
        OpenView();
        try
        {
            int durable;
            int len;
            if (_view is not null)
            {
                var shared = new byte[Bytes];
                _view.ReadArray(0, shared, 0, Bytes);
                long beat = BitConverter.ToInt64(shared, 4);
                int sharedLen = BitConverter.ToInt32(shared, 16);
                // Take the shared page only when it holds a beat or a valid
                // key, or when nothing has been seen yet.
                if (beat != 0 || (sharedLen > 0 && sharedLen <= KeyMax)
                    || _cached.Length <= 0)
                    Buffer.BlockCopy(shared, 0, Local, 0, Bytes);
            }
            // Without a view the local copy is read.
            durable = BitConverter.ToInt32(Local, 0);
            long lastBeat = BitConverter.ToInt64(Local, 4);
            len = BitConverter.ToInt32(Local, 16);
            if (len is < 0 or > KeyMax) len = 0;
            _cachedOwner = durable;
            _cachedBeat = lastBeat;
            _cached = len == 0
                ? ""
                : Encoding.UTF8.GetString(Local, KeyAt, len);
        }
        catch
        {
            // A failed read is retried on the next call.
        }
    }

    /// <summary>The recorded owner (0 if none).</summary>
    private static int ReadOwner() { Refresh(); return _cachedOwner; }

    /// <summary>Ticks of the owner's last beat.</summary>
    private static long ReadBeat() { Refresh(); return _cachedBeat; }

    /// <summary>The "pid|shape" key of the selected region.</summary>
    private static string ReadKey() { Refresh(); return _cached; }

    /// <summary>The pid of the selected key.</summary>
    private static int ReadSelectedPid() => PidOf(ReadKey());

    private static void Write(int owner, long beat, string key,
        int selectedPid)
    {
        byte[] text = Encoding.UTF8.GetBytes(key ?? "");
        if (text.Length > KeyMax)
            text = text[..KeyMax];
        BitConverter.TryWriteBytes(Local.AsSpan(0, 4), owner);
        BitConverter.TryWriteBytes(Local.AsSpan(4, 8), beat);
        BitConverter.TryWriteBytes(Local.AsSpan(12, 4), selectedPid);
        BitConverter.TryWriteBytes(Local.AsSpan(16, 4), text.Length);
        if (text.Length > 0)
            Buffer.BlockCopy(text, 0, Local, KeyAt, text.Length);
        _cachedOwner = owner;
        _cachedBeat = beat;
        _cached = Encoding.UTF8.GetString(text);

        // The local copy is always updated; the shared page only when a
        // view is open.
        OpenView();
        if (_view is null) return;
        bool got = false;
        try
        {
            // Hold the gate across the whole write.
            try { got = Gate.WaitOne(20); }
            catch (AbandonedMutexException) { got = true; }
            if (!got) return;
            _view.WriteArray(0, Local, 0, Bytes);
        }
        catch
        {
        }
        finally
        {
            if (got)
            {
                try { Gate.ReleaseMutex(); }
                catch { }
            }
        }
    }

    private static void OpenView()
    {
        if (_view is not null) return;
        try
        {
            _map = MemoryMappedFile.CreateOrOpen("VELTEVIK-NiceHub", Bytes);
            _view = _map.CreateViewAccessor(0, Bytes);
        }
        catch
        {
            // The next call retries.
            _view = null;
        }
    }
}
