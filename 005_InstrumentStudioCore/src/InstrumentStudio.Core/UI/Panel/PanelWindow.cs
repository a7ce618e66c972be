/*
 * Holds the UI helpers behind the simulator connection panel, the variable picker, the moving map
 * and video cockpit screens. SimSource and SimStatus turn the X-Plane and MSFS link states and an
 * MSFS add-on notice into a chosen source, status line, colour and help text. SimVariablePicker
 * builds, searches and pairs the picker's names. TileCache draws Web Mercator map tiles from a
 * disk cache that it fills over HTTP. VideoBus lets X-Plane plugin event handlers store the latest
 * decoded frame per subscription under a shared lock. Pump, called repeatedly, then copies new
 * frames onto node canvases and repaints network sources.
 */
using System.Collections.Concurrent;
using MathF = System.MathF;
using InstrumentStudio.Core.Panel;
using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// X-Plane has priority: with both open Choose returns "xpl", with only MSFS "fs", and with neither
/// "none".
/// </summary>
public static class SimSource
{
    public const string Both = "Both sims are connected. Instruments follow X-Plane. MSFS translation does not replace those values. MSFS stays connected for reads that name an MSFS variable.";
    /// <summary>
    /// 0 until the both-connected note has been logged, then 1, so the note reaches the log once
    /// per process.
    /// </summary>
    static int _loggedBoth;
    public static string Choose(bool xplaneOpen, bool msfsOpen)
        => xplaneOpen ? "xpl" : msfsOpen ? "fs" : "none";

    public static void LogBoth(bool xplaneOpen, bool msfsOpen)
    {
        // The note is about both simulators being open, so one alone logs nothing.
        if (!xplaneOpen || !msfsOpen) return;
        // Exchange sets the flag and returns the old value, so only the first caller that sees 0
        // gets through, even when several threads call at once.
        if (Interlocked.Exchange(ref _loggedBoth, 1) == 1) return;
        LaunchTimer.Log(Both);
    }
}

/// <summary>
/// What the connection panel says about the simulators.
/// </summary>
public static class SimStatus
{
    public const string None = "No simulator connected";
    public const string Msfs = "MSFS connected";
    public const string Both = "X-Plane and MSFS connected";

    public const string MsfsHelp =
        "Microsoft Flight Simulator is separate from X-Plane.\n\nStudio reaches MSFS on this computer through SimConnect. Microsoft Flight Simulator on another computer is not supported. SimConnect only connects to MSFS running on this computer. Choosing another computer above is for X-Plane.\n\nSimConnect.dll has to sit next to Studio. If it is missing or fails to load, the simulator light says so and Studio writes the reason to the launch log.\n\nA: variables (airspeed, altitude and the other simulator variables) and key events work as soon as SimConnect is connected. They do not need an add-on. L: variables, H: events and calculator code need the add-on. Instruments that only read X-Plane datarefs do not move when MSFS is connected.\n\nThe add-on is cydemex-veltevik-msfs. MSFS 2024 uses the Community2024 folder. MSFS 2020 uses the Community folder. Do not keep a copy in both. Settings > Simulator plugins, or Install add-on, copies the one shipped with Studio. Quit the sim first, then start it again. Safe Mode turns Community add-ons off.";

    public static string Text(bool xplane, bool msfs) => Text(xplane, msfs, Notice.None);

    /// <summary>What the panel shows, with the note for <paramref name="notice"/> in brackets when there is one.</summary>
    public static string Text(bool xplane, bool msfs, Notice notice)
    {
        // Both outranks either alone, e.g. xplane true and msfs false gives "X-Plane connected".
        var head = xplane && msfs ? Both : xplane ? "X-Plane connected" : msfs ? Msfs : None;
        var tail = Tail(notice);
        // For example MSFS alone with AddonWrongFolder gives "MSFS connected (add-on in the wrong
        // Community folder)".
        return tail != null ? head + " (" + tail + ")" : head;
    }

    /// <summary>
    /// Notice.None and any unlisted value give null, which Text takes as no brackets.
    /// </summary>
    public static string? Tail(Notice notice) => notice switch
    {
        Notice.AddonNotInstalled => "add-on not installed",
        Notice.AddonWrongFolder => "add-on in the wrong Community folder",
        Notice.AddonBoth => "add-on installed in both Community folders",
        Notice.CommunityNotFound => "Community folder not found",
        Notice.SimConnectMissing => "SimConnect.dll missing",
        Notice.SimConnectLoadFailed => "SimConnect.dll failed to load",
        _ => null,
    };

    /// <summary>The line's colour. Green when a simulator is up, orange when there is a simulator problem, red when there is nothing at all.</summary>
    public static string Color(bool xplane, bool msfs, Notice notice)
        => notice == Notice.None ? (xplane || msfs ? "#7DCEA0" : "#E07A5F") : "#E0B85F";

    /// <summary>Only the add-on notices have an Install add-on button behind them.</summary>
    public static bool OffersInstall(Notice notice)
        => notice is Notice.AddonNotInstalled or Notice.AddonWrongFolder or Notice.AddonBoth;

    /// <summary>
    /// Off Windows there is never a notice. With the link closed, a missing DLL outranks a load
    /// error, and a closed link with neither shows no notice. The add-on is checked only once
    /// SimConnect is open, against the product the link reports.
    /// </summary>
    public static Notice Current(SimConnectLink sim, IReadOnlyList<MsfsCommunity.Install> installs)
    {
        if (!OperatingSystem.IsWindows()) return Notice.None;
        if (!sim.IsOpen) return sim.DllMissing ? Notice.SimConnectMissing
            : !string.IsNullOrEmpty(sim.LoadError) ? Notice.SimConnectLoadFailed
            : Notice.None;
        return MsfsCommunity.NoticeFor(installs, sim.SimProduct);
    }

    /// <summary>
    /// Uses the live link and searches for installs again on every call.
    /// </summary>
    public static Notice Current() => Current(Live.Sim, MsfsCommunity.Discover());

    /// <summary>Connection panel help plus the MSFS section.</summary>
    public static string ConnectionHelp() =>
        XPlaneInstall.Instructions() + "\n\n---\n\n" + MsfsHelp;

    /// <summary>
    /// None is 0, which is also default(Notice), so an unset notice adds no note and gets no orange
    /// colour.
    /// </summary>
    public enum Notice
    {
        None = 0,
        AddonNotInstalled = 1,
        AddonWrongFolder = 2,
        AddonBoth = 3,
        CommunityNotFound = 4,
        SimConnectMissing = 5,
        SimConnectLoadFailed = 6,
    }
}

/// <summary>Lines the connection panel shows under the list.</summary>
public static class SimulatorComputerText
{
    public const string SearchUnavailable = "Search unavailable.";
    public const string Searching = "Searching…";
    public const string AllowOthers = "Let other computers use this computer's X-Plane";
    public const string OpenPlugins = "Simulator plugins…";

    public const string PluginsHint =
        "Install or update the MSFS add-on from Simulator plugins.";

    public static string XPlane(bool connected)
        => connected ? "X-Plane: connected" : "X-Plane: not connected";

    public static string Msfs(bool connected)
        => connected ? "MSFS: connected" : "MSFS: not connected";

    /// <summary>
    /// An error outranks an ongoing search; with neither, the empty string leaves the line blank.
    /// </summary>
    public static string SearchLine(string error, bool stillSearching)
    {
        if (!string.IsNullOrEmpty(error)) return SearchUnavailable;
        return stillSearching ? Searching : "";
    }

    /// <summary>
    /// Non-Windows is checked first. An error shows only while disconnected, so a leftover error is
    /// hidden once SimConnect connects. The product name is added in brackets when known.
    /// </summary>
    public static string SimConnectDetail(bool windows, bool connected, string product, string error)
    {
        if (!windows)
            return "Microsoft Flight Simulator connects from the Windows build of Studio.";
        if (!string.IsNullOrEmpty(error) && !connected) return error;
        if (connected)
            return "SimConnect is connected" + (string.IsNullOrEmpty(product) ? "." : " (" + product + ").");
        return "SimConnect is not connected. Start Microsoft Flight Simulator on this computer.";
    }
}

/// <summary>
/// The picker's list and the behaviour built on it: a step partner, a typed value, and the search.
/// </summary>
public static class SimVariablePicker
{
    /// <summary>Input events and L: variables, sorted by name. A name that came up twice in the same group keeps one copy.</summary>
    public static List<Item> Build(IEnumerable<string> inputEvents, IEnumerable<string> locals)
    {
        // The prefix is added before the duplicate check, so an input event and an L: variable
        // with the same bare name are both kept. Duplicates are compared ignoring case, and the
        // first spelling wins. Blank names are dropped.
        var items = new List<Item>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in inputEvents)
            if (!string.IsNullOrWhiteSpace(name) && seen.Add("B:" + name))
                items.Add(new Item("B:" + name, "Input event"));
        foreach (var name in locals)
            if (!string.IsNullOrWhiteSpace(name) && seen.Add("L:" + name))
                items.Add(new Item("L:" + name, "L: variable"));
        // Whole names are compared, so every B: entry sorts before every L: entry.
        items.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name));
        return items;
    }

    /// <summary>Every word of the search must appear in the name. Empty search is everything.</summary>
    public static List<Item> Filter(IReadOnlyList<Item> items, string? query)
    {
        // For example "fuel pump" keeps "B:FUEL_PUMP_1" because both words occur in it, ignoring
        // case. An empty search still returns a new list, not the caller's.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [.. items];
        return items.Where(i => words.All(w => i.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>The panel's own list. Input events that are not strings, and the local variables.</summary>
    public static List<Item> Live(SimConnectLink sim)
        => Build(sim.Inputs.All.Where(d => !d.IsString).Select(d => d.Name), sim.LocalNames);

    /// <summary>The event's partner for the given step: the name with its _INC or _DEC suffix swapped for <paramref name="step"/>. Null when the list holds no such event.</summary>
    public static string? StepPartner(IEnumerable<string> inputEvents, string name, string step)
    {
        // Traced: "B:HDG_BUG_INC" with step "DEC" gives bare "HDG_BUG_INC", shared "HDG_BUG",
        // wanted "HDG_BUG_DEC". A name with neither suffix just gets one added. The result uses
        // the list's own spelling.
        var bare = name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? name[2..] : name;
        var shared = bare.EndsWith("_INC", StringComparison.OrdinalIgnoreCase) || bare.EndsWith("_DEC", StringComparison.OrdinalIgnoreCase)
            ? bare[..^4] : bare;
        var wanted = shared + "_" + step;
        foreach (var have in inputEvents)
            if (string.Equals(have, wanted, StringComparison.OrdinalIgnoreCase)) return "B:" + have;
        return null;
    }

    /// <summary>What the typed value box accepts: a number, or a word that means 1/0. Anything else is refused rather than sent as 0.</summary>
    public static bool TryParseValue(string? text, out double value)
    {
        // Null becomes empty, which fails both parses and the word switch, so it returns false.
        var t = (text ?? "").Trim();
        // Invariant first, then the machine's.
        if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
        // Tried only after the invariant parse fails, so "1.5" reads the same on every machine.
        if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)) return true;
        // Words are matched after trimming and ignoring case, so " ON " gives 1.
        switch (t.ToLowerInvariant())
        {
            case "on": case "true": value = 1; return true;
            case "off": case "false": value = 0; return true;
            // The out value must be set, so a refusal still yields 0. Callers must check the
            // return value.
            default: value = 0; return false;
        }
    }

    /// <summary>
    /// Name carries its B: or L: prefix. Kind is the label shown beside it.
    /// </summary>
    public readonly record struct Item(string Name, string Kind);
}

/// <summary>
/// Draws a map centred on a position from 256-pixel tiles. Tiles are read from a per-user disk
/// cache and downloaded on first use.
/// </summary>
public sealed class TileCache
{
    private readonly string _dir;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Paths whose download failed. The set lives only in memory, so they are tried again after a
    /// restart.
    /// </summary>
    private readonly HashSet<string> _miss = [];

    public TileCache()
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeMex", "tiles");
        Directory.CreateDirectory(_dir);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalmeNo/1.0 (https://cydemex.com)");
    }

    public void Draw(SKCanvas canvas, float width, float height, double lat, double lon, double zoom, string source)
    {
        // Zoom is clamped to 1..18 and truncated, e.g. 12.7 becomes 12.
        var z = (int)Math.Clamp(zoom, 1, 18);
        var n = 1 << z;
        // The world's width in pixels at this zoom, e.g. 512 at z=1.
        double px = 256.0 * n;
        // Web Mercator world pixels. At z=1, longitude 0 gives wx 256 and latitude 0 gives wy 256,
        // the world's centre.
        double wx = (lon + 180.0) / 360.0 * px, wy = (0.5 - Math.Log((1 + Math.Sin(lat * Math.PI / 180.0)) / (1 - Math.Sin(lat * Math.PI / 180.0))) / (4 * Math.PI)) * px;
        // Top-left corner of the view in world pixels, so the position lands in the middle.
        double left = wx - width / 2, top = wy - height / 2;
        bool sat = source.Contains("sat", StringComparison.OrdinalIgnoreCase);
        // Both loops are inclusive, so tiles only partly inside the right or bottom edge are drawn
        // too.
        for (int tx = (int)Math.Floor(left / 256.0); tx <= (int)Math.Floor((left + width) / 256.0); tx++)
        for (int ty = (int)Math.Floor(top / 256.0); ty <= (int)Math.Floor((top + height) / 256.0); ty++)
        {
            // Columns wrap across the antimeridian through Mod. Rows are clamped, so the view
            // above or below the map repeats the edge row. Each bitmap is decoded again on every
            // draw and disposed straight after.
            using var bmp = Tile(z, Mod(tx, n), Math.Clamp(ty, 0, n - 1), sat);
            // The unwrapped tx places a wrapped tile at its screen position.
            if (bmp != null) canvas.DrawBitmap(bmp, new SKRect((float)(tx * 256 - left), (float)(ty * 256 - top), (float)(tx * 256 - left + 256), (float)(ty * 256 - top + 256)));
        }
    }

    /// <summary>A tile from the disk cache, fetched once when it is not there yet. A tile that failed to fetch is not asked for again.</summary>
    SKBitmap? Tile(int z, int x, int y, bool sat)
    {
        // Satellite and street tiles are cached in separate folders laid out as zoom/x/y.png.
        var path = Path.Combine(_dir, sat ? "sat" : "osm", z.ToString(), x.ToString(), y + ".png");
        if (!File.Exists(path))
        {
            if (_miss.Contains(path)) return null;
            try
            {
                // The satellite service takes y before x, and the street service takes x before y.
                var url = sat
                    ? $"https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}"
                    : $"https://tile.openstreetmap.org/{z}/{x}/{y}.png";
                // Blocks the drawing thread until the download ends or the four-second timeout
                // passes.
                var bytes = _http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
            }
            catch
            {
                // Any failure, whether network, timeout or disk, marks the path so it is not
                // requested again.
                _miss.Add(path);
                return null;
            }
        }
        return SKBitmap.Decode(path);
    }

    /// <summary>
    /// Always non-negative, e.g. value -1 with n 4 gives (-1 % 4 + 4) % 4 = 3.
    /// </summary>
    static int Mod(int value, int n) => (value % n + n) % n;
}

/// <summary>
/// Video-textured cockpit screens. An X-Plane stream key subscribes through the
/// plugin connection and paints on the pump as frames arrive. Network, folder and
/// file sources paint when attached, and network ones again every half second.
/// </summary>
public sealed class VideoBus
{
    /// <summary>
    /// Frame rate asked of the plugin for every stream.
    /// </summary>
    const int XplFps = 15;
    /// <summary>
    /// Shared sequence across all streams. It is incremented under _gate so each stored frame gets
    /// a new number.
    /// </summary>
    long _seq;
    /// <summary>
    /// Set only when a stream frame is drawn. Paint bumps CanvasVersion but leaves this alone.
    /// </summary>
    bool _painted;

    /// <summary>
    /// Read-and-reset, so each drawn frame is reported to one caller.
    /// </summary>
    public bool TakePainted()
    {
        var painted = _painted;
        _painted = false;
        return painted;
    }

    public void Attach(int id, SceneNode node, string key, XPlanePluginBus? xpl = null, (int X, int Y, int Width, int Height)? crop = null, Action<string>? warn = null)
    {
        // Attaching an id again first unsubscribes the old slot and drops its stored frame and
        // error.
        foreach (var old in _slots.Where(s => s.Id == id).ToList()) Release(old);
        _slots.RemoveAll(s => s.Id == id);
        var slot = new Slot(id, node, key) { Warn = warn };
        _slots.Add(slot);
        // Stream keys draw later, from Pump. Every other key is painted once here.
        if (XplVideo.TryStreamName(key, out var stream))
        {
            if (!XplVideo.IsKnown(stream))
            {
                slot.Fail("is not an X-Plane video stream (use a cockpit screen such as xpl/G1000_PFD_1 or xpl/gauges[n]); it will stay black.");
                return;
            }
            if (xpl == null) { slot.Fail("needs the X-Plane plugin connection, which this window does not have; it will stay black."); return; }
            // Handlers are attached before subscribing, so the first frame or error has somewhere
            // to go.
            Hook(xpl);
            // Frame height is twice the node width, clamped to 16..4096, e.g. W 300 gives 600 and
            // W 5 gives 16.
            var frameHeight = Math.Clamp((int)(node.W * 2f), 16, 4096);
            // No crop sends zeros.
            var (cx, cy, cw, ch) = crop ?? (0, 0, 0, 0);
            slot.Bus = xpl;
            // The returned id, paired with the bus, keys this slot's entries in _latest and
            // _errors.
            slot.Vid = xpl.VideoSubscribe(stream, XplFps, frameHeight, cx, cy, cw, ch);
        }
        else Paint(node, key);
    }

    /// <summary>
    /// Whether the key names something this bus can draw.
    /// </summary>
    public static bool CanServe(string key)
        => !string.IsNullOrWhiteSpace(key) && (XplVideo.TryStreamName(key, out _)
           || key.StartsWith("http", StringComparison.OrdinalIgnoreCase) || Directory.Exists(key) || File.Exists(key));

    public void Pump()
    {
        // Stream slots are checked on every call. Network keys are repainted at most every 500 ms.
        // Folder and file keys are painted only when attached.
        foreach (var slot in _slots) if (slot.Bus != null) PumpXpl(slot);
        // _next starts at MinValue, so the first call repaints network sources at once.
        if (DateTimeOffset.UtcNow < _next) return;
        _next = DateTimeOffset.UtcNow.AddMilliseconds(500);
        foreach (var slot in _slots)
            if (slot.Key.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Paint(slot.Node, slot.Key);
    }

    void PumpXpl(Slot slot)
    {
        var bus = slot.Bus!;
        var key = (bus, slot.Vid);
        SKBitmap? frame = null;
        string? failure;
        lock (_gate)
        {
            _errors.TryGetValue(key, out failure);
            // Only a frame newer than the one this slot last drew is taken.
            if (_latest.TryGetValue(key, out var fresh) && fresh.Seq != slot.Seq)
            {
                slot.Seq = fresh.Seq;
                frame = fresh.Bitmap;
            }
            // Drawing stays inside the lock because the frame handler disposes a replaced bitmap
            // under the same lock.
            if (frame != null && slot.Node.CanvasBitmap is { } dest)
            {
                // Tells the renderer the canvas contents changed.
                slot.Node.CanvasVersion++;
                using var canvas = new SKCanvas(dest);
                canvas.Clear(SKColors.Black);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium };
                // The frame is stretched to the node's size whatever its own dimensions.
                canvas.DrawBitmap(frame, new SKRect(0, 0, slot.Node.W, slot.Node.H), paint);
                _painted = true;
            }
        }
        // A plugin too old to know the message would otherwise sit silent, which reads as a broken link rather than a stale plugin.
        if (failure != null) slot.Fail("is not available from X-Plane (" + failure + "); it will stay black.");
        else if (bus.VideoCapable == false) slot.Fail("needs a newer Studio X-Plane plugin (this one has no video); reinstall the plugin and restart X-Plane. It will stay black.");
    }

    // Keyed by connection and subscription id, because ids from two connections can collide.
    readonly object _gate = new();
    /// <summary>
    /// Only the newest decoded frame per subscription, with its sequence number.
    /// </summary>
    readonly Dictionary<(XPlanePluginBus, int), (SKBitmap Bitmap, long Seq)> _latest = [];
    readonly Dictionary<(XPlanePluginBus, int), string> _errors = [];
    /// <summary>
    /// Buses that already have handlers, so each bus gets them once.
    /// </summary>
    readonly HashSet<XPlanePluginBus> _hooked = [];

    void Hook(XPlanePluginBus bus)
    {
        lock (_gate) if (!_hooked.Add(bus)) return;
        bus.VideoFrame += (vid, _, _, jpg) =>
        {
            // Decoding happens outside the lock. A frame that fails to decode is dropped and the
            // previous one stays.
            var decoded = SKBitmap.Decode(jpg);
            if (decoded == null) return;
            lock (_gate)
            {
                // The replaced frame is disposed here, and no slot holds it outside the lock.
                if (_latest.TryGetValue((bus, vid), out var old)) old.Bitmap.Dispose();
                _latest[(bus, vid)] = (decoded, ++_seq);
            }
        };
        bus.VideoReply += line =>
        {
            // At most four fields. Only "VERR <id> <reason>" is kept, e.g. "VERR 7 unknown more"
            // stores "unknown" for subscription 7.
            var p = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 3 && p[0] == "VERR" && int.TryParse(p[1], out var id))
                lock (_gate) _errors[(bus, id)] = p[2];
        };
    }

    void Release(Slot slot)
    {
        // Slots without a stream subscription hold nothing to release.
        if (slot.Bus == null) return;
        slot.Bus.VideoUnsubscribe(slot.Vid);
        lock (_gate)
        {
            if (_latest.Remove((slot.Bus, slot.Vid), out var old)) old.Bitmap.Dispose();
            _errors.Remove((slot.Bus, slot.Vid));
        }
        // With Bus null, Pump no longer checks this slot.
        slot.Bus = null;
    }

    void Paint(SceneNode node, string key)
    {
        // A node without a canvas, or an empty key, is left alone.
        if (node.CanvasBitmap == null || string.IsNullOrWhiteSpace(key)) return;
        // Any failure while loading or drawing is swallowed and leaves the canvas as it was.
        try
        {
            byte[]? jpg = null;
            // Blocks the calling thread up to the three-second timeout.
            if (key.StartsWith("http", StringComparison.OrdinalIgnoreCase)) jpg = _http.GetByteArrayAsync(key).GetAwaiter().GetResult();
            else if (Directory.Exists(key)) { var f = Directory.GetFiles(key, "*.jpg").Concat(Directory.GetFiles(key, "*.png")).OrderBy(f => f).FirstOrDefault(); if (f != null) jpg = File.ReadAllBytes(f); }
            else if (File.Exists(key)) jpg = File.ReadAllBytes(key);
            if (jpg == null) return;
            using var bmp = SKBitmap.Decode(jpg);
            if (bmp == null) return;
            // The version is bumped only after a bitmap has decoded.
            node.CanvasVersion++;
            using var canvas = new SKCanvas(node.CanvasBitmap);
            canvas.Clear(SKColors.Black);
            canvas.DrawBitmap(bmp, new SKRect(0, 0, node.W, node.H));
        }
        catch { }
    }

    readonly List<Slot> _slots = [];
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    DateTimeOffset _next = DateTimeOffset.MinValue;

    /// <summary>An attached screen, kept with what it draws from and whether a failure has already been reported.</summary>
    sealed class Slot(int id, SceneNode node, string key)
    {
        public int Id { get; } = id;
        public SceneNode Node { get; } = node;
        public string Key { get; } = key;
        /// <summary>
        /// Null for non-stream slots and after Release.
        /// </summary>
        public XPlanePluginBus? Bus;
        public int Vid;
        /// <summary>
        /// Starts at 0, and the first stored frame gets sequence 1, so the first frame always
        /// counts as new.
        /// </summary>
        public long Seq;
        public Action<string>? Warn;
        bool _warned;

        /// <summary>Reports only the first failure.</summary>
        public void Fail(string message)
        {
            // Pump can fail the same slot on every call, so only the first message reaches Warn.
            if (_warned) return;
            _warned = true;
            // An exception from the callback is swallowed so it cannot break Attach or Pump.
            try { Warn?.Invoke(message); } catch { }
        }
    }
}
