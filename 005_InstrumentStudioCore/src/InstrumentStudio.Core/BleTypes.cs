using System.Globalization;
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>A BLE device as the picker sees it: an identifier to connect by, and the name the
/// device advertised - both straight from the platform.</summary>
public sealed record BleDeviceInfo(string Id, string Name);

/// <summary>The portable half of the BLE radio. The platform glue plugs a transport in; Core
/// keeps what is pure logic: the service uuids, how a device is named and recognised, and the
/// chunking of outgoing data.</summary>
public static class Ble
{
    /// <summary>The Nordic UART service and its two characteristics.</summary>
    public const string NusService = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
    public const string NusRx = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
    public const string NusTx = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";

    public const string NamePrefix = "VELTEVIK-";

    /// <summary>The active radio - set by the platform glue, so Core can name it without
    /// depending on any platform's assemblies.</summary>
    public static IBleTransport? Transport { get; set; }

    /// <summary>How a found device reads in a picker: its display name, with the id appended
    /// unless the name already shows the id or its address tail. A Windows id carries the
    /// address after its last '-' following a '#'.</summary>
    public static string FoundLabel(string name, string id)
    {
        var shown = DisplayName(name, id);
        var mac = (id ?? "").Trim();
        if (mac.Length == 0) return shown;
        var hex = mac.Replace(":", "").ToUpperInvariant();
        var dash = mac.LastIndexOf('-');
        string tail = mac.Contains('#') && dash >= 0
            ? mac[(dash + 1)..].Replace(":", "").ToUpperInvariant() : hex;
        return shown.Contains(mac, StringComparison.OrdinalIgnoreCase)
            || shown.ToUpperInvariant().Contains(tail) ? shown : shown + "   (" + mac + ")";
    }

    /// <summary>The name a picker shows, whatever the radio read it as.
    ///
    /// A real advertised name is shown as it is. An empty one, or one that is only the bare
    /// prefix, gives way to "Studio controller" with the device's address tail taken from
    /// the id.</summary>
    public static string DisplayName(string name, string id)
    {
        var say = (name ?? "").Trim();
        if (say.Length > 0
            && !say.Equals(NamePrefix, StringComparison.OrdinalIgnoreCase)
            && !say.Equals("VELTEVIK", StringComparison.OrdinalIgnoreCase)) return say;

        var key = (id ?? "").Trim();
        var dash = key.LastIndexOf('-');
        if (key.Contains('#') && dash >= 0) key = key[(dash + 1)..];
        key = key.Replace(":", "").ToUpperInvariant();
        return key.Length > 0 ? "Studio controller (" + key + ")" : "Studio controller";
    }

    /// <summary>Whether an advertised name is the controller's. Shared so the rule that decides
    /// what is ours is one rule.</summary>
    public static bool LooksLikeVeltevik(string? name) =>
        !string.IsNullOrEmpty(name) && name.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits data into pieces of at most <paramref name="max"/> bytes (20 when max is
    /// below 1).</summary>
    public static IEnumerable<byte[]> Chunks(byte[] data, int max)
    {
        if (max < 1) max = 20;
        for (int i = 0; i < data.Length; i += max)
            yield return data.AsSpan(i, Math.Min(max, data.Length - i)).ToArray();
    }
}

/// <summary>Bytes in, whole '\n'-terminated lines out, trimmed, with every '\r' dropped. A
/// partial tail is held until the next '\n'. A line longer than <see cref="MaxLine"/> is
/// dropped whole - every byte up to its '\n' is discarded - so a driver never sees half of a
/// line mixed with the rest of one.</summary>
public sealed class BleLineReassembler
{
    public const int MaxLine = 1024;

    private readonly System.Text.StringBuilder _buf = new();
    private bool _discarding;

    public List<string> Feed(ReadOnlySpan<byte> data)
    {
        var lines = new List<string>();
        foreach (byte b in data)
        {
            char c = (char)b;
            if (c == '\n')
            {
                if (!_discarding)
                {
                    var s = _buf.ToString().Trim();
                    if (s.Length > 0) lines.Add(s);
                }
                _buf.Clear(); _discarding = false;
            }
            else if (c != '\r' && !_discarding)
            {
                if (_buf.Length >= MaxLine) { _buf.Clear(); _discarding = true; }
                else _buf.Append(c);
            }
        }
        return lines;
    }

    public void Reset() { _buf.Clear(); _discarding = false; }
}

/// <summary>Remembers which controllers have been paired, as a JSON list of id plus the name
/// advertised, nothing else. The default path is VELTEVIK_BLE_STORE when set, else a file under the
/// user's app-data directory.</summary>
public sealed class BleDeviceStore
{
    private readonly string _path;
    static BleDeviceStore? _default;

    public BleDeviceStore(string path) => _path = path;

    public static string DefaultPath =>
        Environment.GetEnvironmentVariable("VELTEVIK_BLE_STORE") is { Length: > 0 } p ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                       "CydeMex", "ble-devices.json");

    /// <summary>The process-wide store, at <see cref="DefaultPath"/>.</summary>
    public static BleDeviceStore Default => _default ??= new BleDeviceStore(DefaultPath);

    readonly object _gate = new();

    public IReadOnlyList<BleDeviceInfo> All()
    {
        lock (_gate) try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<BleDeviceInfo>>(File.ReadAllText(_path)) ?? new List<BleDeviceInfo>()
                : Array.Empty<BleDeviceInfo>();
        }
        catch { return Array.Empty<BleDeviceInfo>(); }
    }

    public void Remember(BleDeviceInfo device)
    {
        lock (_gate)
        {
            var keep = All().Where(d => !d.Id.Equals(device.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            keep.Add(device);
            Save(keep);
        }
    }

    public void Forget(string id)
    {
        lock (_gate) Save(All().Where(d => !d.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    private void Save(List<BleDeviceInfo> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Advertisement helpers: a 48-bit address read out of an id, its id form, and whether
/// an advertisement is the controller's.</summary>
public static class BleAdverts
{
    public static readonly Guid NusGuid = Guid.Parse(Ble.NusService);

    /// <summary>The 48-bit address in an id - a bare address, with or without ':' or '-', or a
    /// Windows id whose address follows its last '-'. Null when there is none.</summary>
    public static ulong? ParseAddress(string? id)
    {
        var key = (id ?? "").Trim();
        if (key.Contains('#'))
        {
            var dash = key.LastIndexOf('-');
            if (dash < 0) return null;
            key = key[(dash + 1)..];
        }
        key = key.Replace(":", "").Replace("-", "");
        if (key.Length != 12) return null;
        if (!ulong.TryParse(key, NumberStyles.HexNumber, null, out ulong address) || address == 0) return null;
        return address;
    }

    public static string AddressId(ulong address) => address.ToString("X12");

    /// <summary>Ours when the name says so, or when the advertisement lists the UART service.</summary>
    public static bool IsVeltevik(string? name, IEnumerable<Guid>? services) =>
        Ble.LooksLikeVeltevik(name) || (services != null && services.Contains(NusGuid));
}

/// <summary>Gathers a scan's advertisements by address. A device counts as ours once any of its
/// advertisements did, and keeps the last non-empty name it sent.</summary>
public sealed class BleAdvertCollector
{
    private readonly object _gate = new();
    private readonly Dictionary<ulong, (string Name, bool Ours)> _seen = new();

    public void Add(ulong address, string? name, IEnumerable<Guid>? services)
    {
        bool ours = BleAdverts.IsVeltevik(name, services);
        var say = (name ?? "").Trim();
        lock (_gate)
        {
            _seen.TryGetValue(address, out var was);
            _seen[address] = (say.Length > 0 ? say : was.Name ?? "", was.Ours | ours);
        }
    }

    /// <summary>The devices that are ours, by name, then by id.</summary>
    public IReadOnlyList<BleDeviceInfo> Results()
    {
        lock (_gate)
            return _seen.Where(kv => kv.Value.Ours)
                .Select(kv => new BleDeviceInfo(BleAdverts.AddressId(kv.Key), kv.Value.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Id, StringComparer.Ordinal)
                .ToList();
    }
}

/// <summary>Gathers a scan's sightings by platform id. A device counts as ours once it was seen
/// with the UART service or a name of ours, and keeps the last non-empty name it gave.</summary>
public sealed class BleIdCollector
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Name, bool Ours)> _seen = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string id, string? name, bool nusService)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var say = (name ?? "").Trim();
        bool ours = nusService || Ble.LooksLikeVeltevik(say);
        lock (_gate)
        {
            _seen.TryGetValue(id, out var was);
            _seen[id] = (say.Length > 0 ? say : was.Name ?? "", was.Ours | ours);
        }
    }

    /// <summary>The devices that are ours, by name, then by id.</summary>
    public IReadOnlyList<BleDeviceInfo> Results()
    {
        lock (_gate)
            return _seen.Where(kv => kv.Value.Ours)
                .Select(kv => new BleDeviceInfo(kv.Key, kv.Value.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Id, StringComparer.Ordinal)
                .ToList();
    }
}

/// <summary>Incoming data for whoever listens. With no listener, up to <see cref="MaxHeld"/>
/// payloads are held (the oldest dropped first) and handed to the next subscriber.</summary>
public sealed class BleInbox
{
    public const int MaxHeld = 256;

    private readonly object _gate = new();
    private readonly Queue<byte[]> _held = new();
    private Action<byte[]>? _handlers;

    public void Subscribe(Action<byte[]> handler)
    {
        if (handler == null) return;
        byte[][] held;
        lock (_gate)
        {
            _handlers += handler;
            held = _held.ToArray();
            _held.Clear();
        }
        foreach (var data in held) handler(data);
    }

    public void Unsubscribe(Action<byte[]> handler)
    {
        lock (_gate) _handlers -= handler;
    }

    public void Push(byte[] data)
    {
        Action<byte[]>? handlers;
        lock (_gate)
        {
            handlers = _handlers;
            if (handlers == null)
            {
                if (_held.Count >= MaxHeld) _held.Dequeue();
                _held.Enqueue(data);
                return;
            }
        }
        handlers(data);
    }

    public int Held
    {
        get { lock (_gate) return _held.Count; }
    }
}
