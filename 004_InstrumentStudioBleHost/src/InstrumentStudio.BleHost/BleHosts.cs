using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using InstrumentStudio.Core;

namespace InstrumentStudio.BleHost;

/// <summary>
/// Puts bluetooth under instruments. On macOS this uses CoreBluetooth through the
/// native libsisble library.
///
/// VELTEVIK_HW_BLE=0 turns it off. Without a transport, bluetooth is simply not offered.
/// </summary>
public static class BleHosts
{
    /// <summary>Returns a one-line status readout so "why is there no bluetooth" is answerable.</summary>
    public static string Install()
    {
        if (Environment.GetEnvironmentVariable("VELTEVIK_HW_BLE") == "0") return "off (VELTEVIK_HW_BLE=0)";
        if (OperatingSystem.IsMacOS())
        {
            if (!MacBleTransport.CanRun(out var why)) return "none: " + why;
            Core.Ble.Transport = new MacBleTransport();
            return "macOS (CoreBluetooth)";
        }
        return "none on this platform";
    }
}

/// <summary>
/// Bluetooth on macOS. CoreBluetooth is reached through the native
/// <c>libsisble</c> library; this class only provides "get me a connection to that
/// peripheral" for the transport seam in Core.
/// </summary>
public sealed class MacBleTransport : IBleTransport
{
    const string Lib = "libsisble";

    static readonly object _initGate = new();
    static bool _started;
    static volatile int _state;
    static readonly TaskCompletionSource<int> _settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    static readonly SemaphoreSlim _scanGate = new(1, 1);
    static volatile BleIdCollector? _scan;

    /// <summary>Receives one-line diagnostics about bluetooth state and connections.</summary>
    public static Action<string>? Trace { get; set; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void StateCb(int state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void FoundCb(nint uuid, nint name, int nus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void LinkCb(nint uuid, int ok, int maxWrite);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void DataCb(nint uuid, nint data, int len);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void GoneCb(nint uuid);

    [DllImport(Lib)] static extern int sisble_version();
    [DllImport(Lib)] static extern void sisble_init(StateCb s, FoundCb f, LinkCb l, DataCb d, GoneCb g);
    [DllImport(Lib)] static extern int sisble_state();
    [DllImport(Lib)] static extern void sisble_scan(int on);
    [DllImport(Lib)] static extern void sisble_connect([MarshalAs(UnmanagedType.LPUTF8Str)] string uuid);
    [DllImport(Lib)] static extern void sisble_disconnect([MarshalAs(UnmanagedType.LPUTF8Str)] string uuid);
    [DllImport(Lib)] static extern int sisble_write([MarshalAs(UnmanagedType.LPUTF8Str)] string uuid, byte[] data, int len);

    // The library owns these strings until the next event and the callbacks run
    // on CoreBluetooth's queue, so each is copied out before we move on.
    static string Str(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";

    /// <summary>
    /// Can this process use bluetooth at all, and if it cannot, why not.
    ///
    /// macOS needs the bundle's Bluetooth usage text, so outside VELTEVIK.app this
    /// refuses unless <c>VELTEVIK_MAC_BLE=1</c> forces it; <c>VELTEVIK_MAC_BLE=0</c> turns it off.
    /// </summary>
    public static bool CanRun(out string why)
    {
        why = "";
        if (!OperatingSystem.IsMacOS()) { why = "not macOS"; return false; }
        if (Environment.GetEnvironmentVariable("VELTEVIK_MAC_BLE") == "0")
        { why = "VELTEVIK_MAC_BLE=0"; return false; }
        if (Environment.GetEnvironmentVariable("VELTEVIK_MAC_BLE") != "1" &&
            !MacBleState.InAppBundle(AppContext.BaseDirectory))
        {
            why = "not running from VELTEVIK.app (macOS needs the bundle's Bluetooth usage text); set VELTEVIK_MAC_BLE=1 to force";
            return false;
        }
        try
        {
            if (sisble_version() >= 1) return true;
            why = "libsisble.dylib too old";
            return false;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { why = "libsisble.dylib not found"; return false; }
    }

    static void Start()
    {
        lock (_initGate)
        {
            if (_started) return;
            sisble_init(OnState, OnFound, OnLink, OnData, OnGone);
            _started = true;
        }
    }

    static readonly ConcurrentDictionary<string, TaskCompletionSource<(bool ok, int maxWrite)>> _connecting =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, Link> _links = new(StringComparer.OrdinalIgnoreCase);
    // Disconnect events still owed for links we closed ourselves; they belong to the old link.
    static readonly Dictionary<string, int> _goneToSkip = new(StringComparer.OrdinalIgnoreCase);

    static bool SkipGone(string key)
    {
        lock (_goneToSkip)
        {
            if (!_goneToSkip.TryGetValue(key, out var n)) return false;
            if (n <= 1) _goneToSkip.Remove(key); else _goneToSkip[key] = n - 1;
            return true;
        }
    }

    static readonly StateCb OnState = s =>
    {
        _state = s;
        if (MacBleState.Settled(s)) _settled.TrySetResult(s);
    };

    static readonly FoundCb OnFound = (u, n, nus) => _scan?.Add(Str(u), Str(n), nus != 0);

    static readonly LinkCb OnLink = (u, ok, mw) =>
    {
        if (_connecting.TryRemove(Str(u), out var tcs)) tcs.TrySetResult((ok != 0, mw));
    };

    static readonly DataCb OnData = (u, d, len) =>
    {
        if (len <= 0 || !_links.TryGetValue(Str(u), out var link)) return;
        var buf = new byte[len];
        Marshal.Copy(d, buf, 0, len);     // the library's buffer dies with this call
        link.Inbox.Push(buf);
    };

    static readonly GoneCb OnGone = u =>
    {
        var key = Str(u);
        if (SkipGone(key)) return;
        if (_connecting.TryRemove(key, out var tcs)) tcs.TrySetResult((false, 0));
        if (_links.TryRemove(key, out var link)) link.Dropped();
    };

    public async Task<bool> AvailableAsync()
    {
        try
        {
            Start();
            var s = sisble_state();
            // The state arrives asynchronously; give it up to three seconds to settle.
            if (!MacBleState.Settled(s))
                await Task.WhenAny(_settled.Task, Task.Delay(3000)).ConfigureAwait(false);
            s = sisble_state();
            if (!MacBleState.Usable(s))
                Trace?.Invoke("bluetooth: " + MacBleState.Describe(s));
            return MacBleState.Usable(s);
        }
        catch (Exception ex) { Trace?.Invoke("bluetooth: " + ex.Message); return false; }
    }

    public async Task<IReadOnlyList<BleDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken cancel)
    {
        if (!await AvailableAsync().ConfigureAwait(false)) return Array.Empty<BleDeviceInfo>();
        await _scanGate.WaitAsync(cancel).ConfigureAwait(false);
        var seen = new BleIdCollector();
        try
        {
            _scan = seen;
            sisble_scan(1);
            try { await Task.Delay(duration, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            sisble_scan(0);
            _scan = null;
            _scanGate.Release();
        }
        return seen.Results();
    }

    public async Task<IBleConnection?> ConnectAsync(string id, CancellationToken cancel)
    {
        // Not a CoreBluetooth uuid means this peripheral was discovered somewhere
        // else and cannot be connected from the Mac.
        if (!Guid.TryParse(id, out _))
        { Trace?.Invoke($"connect {id}: not a CoreBluetooth id (scan again on this Mac)"); return null; }
        if (!await AvailableAsync().ConfigureAwait(false)) return null;
        var key = id.ToUpperInvariant();

        if (_links.TryRemove(key, out var stale)) stale.Dispose();
        var tcs = new TaskCompletionSource<(bool, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _connecting[key] = tcs;
        var link = new Link(key);
        _links[key] = link;
        sisble_connect(key);

        try
        {
            using var reg = cancel.Register(() => tcs.TrySetCanceled());
            var (ok, maxWrite) = await tcs.Task.ConfigureAwait(false);
            if (!ok)
            { Trace?.Invoke($"connect {id}: failed"); Drop(key, link); return null; }
            link.Opened(maxWrite);
            return link;
        }
        catch (OperationCanceledException)
        { Trace?.Invoke($"connect {id}: timed out"); Drop(key, link); return null; }
    }

    static void Drop(string key, Link link)
    {
        _connecting.TryRemove(key, out _);
        _links.TryRemove(new KeyValuePair<string, Link>(key, link));
        try { sisble_disconnect(key); } catch { }
    }

    /// <summary>
    /// The connection to one peripheral. Incoming data is handed to subscribers
    /// through <see cref="Inbox"/>.
    /// </summary>
    sealed class Link : IBleConnection
    {
        public readonly BleInbox Inbox = new();
        volatile bool _open, _closed;
        int _maxWrite = 20;

        public Link(string id) => Id = id;

        public string Id { get; }
        public bool Connected => _open && !_closed;

        // Set from the library's reported maximum once connected, capped at 244.
        public int MaxWrite => _maxWrite;

        public event Action<byte[]>? Received
        {
            add => Inbox.Subscribe(value!);
            remove => Inbox.Unsubscribe(value!);
        }
        public event Action? Disconnected;

        public void Opened(int maxWrite)
        {
            _maxWrite = maxWrite > 0 ? Math.Min(maxWrite, 244) : 20;
            _open = true;
        }

        public void Dropped()
        {
            if (_closed) return;
            var wasOpen = _open;
            _closed = true;
            if (wasOpen) Disconnected?.Invoke();
        }

        public Task WriteAsync(byte[] data)
        {
            if (!Connected) throw new IOException("Bluetooth link " + Id + " is closed");
            foreach (var part in Ble.Chunks(data, _maxWrite))
                if (sisble_write(Id, part, part.Length) == 0)
                    throw new IOException("Bluetooth write to " + Id + " failed");
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_closed) return;
            var wasOpen = _open;
            _closed = true;
            if (wasOpen) lock (_goneToSkip) _goneToSkip[Id] = _goneToSkip.TryGetValue(Id, out var n) ? n + 1 : 1;
            _links.TryRemove(new KeyValuePair<string, Link>(Id, this));
            try { sisble_disconnect(Id); } catch { }
        }
    }
}
