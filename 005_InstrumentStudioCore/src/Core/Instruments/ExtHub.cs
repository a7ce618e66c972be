using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStudio.Core;

/// <summary>Talks to externally running device models over a loopback TCP line protocol: on
/// connect a model announces its tag with `HELLO <tag>`, then exchanges `VAR <name> <value>`
/// lines with the studio; named commands go out as `VAR CMD <name>`.</summary>
public sealed class ExtHub
{
    private readonly List<(string tag, TcpClient client, StreamWriter writer)> _clients = new();
    private readonly Dictionary<string, List<System.Action<object>>> _listen = new(StringComparer.OrdinalIgnoreCase);
    private TcpListener? _listener;

    /// <summary>True while a model tagged `tag` is connected.</summary>
    public bool Connected(string tag)
        => _clients.Any(c => c.tag.Equals(tag, System.StringComparison.OrdinalIgnoreCase) && c.client.Connected);

    /// <summary>True while a model for this device type is connected OR opened via
    /// <see cref="OpenDevice"/>.</summary>
    public bool DeviceOpen(string type) => _devices.Contains(type) || Connected(type);

    /// <summary>Remembers the type as open and starts the listener; a connecting model's own HELLO
    /// line supplies its tag (see Accept).</summary>
    public void OpenDevice(string type)
    {
        if (!string.IsNullOrWhiteSpace(type)) _devices.Add(type);
        Ensure();
    }

    private readonly HashSet<string> _devices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers a callback invoked (from the Pump thread) for each `VAR <name> <value>`
    /// line a model sends with the given tag.</summary>
    public void Listen(string tag, System.Action<object> callback)
    {
        Ensure();
        if (!_listen.TryGetValue(tag, out var list)) _listen[tag] = list = new();
        list.Add(callback);
    }

    /// <summary>Sends `VAR <name> <value>` to every model connected under the given tag.</summary>
    public void Publish(string tag, string name, object value)
    {
        Ensure();
        string line = $"VAR {name} {value}\n";
        foreach (var c in _clients.ToArray())
            if (c.tag.Equals(tag, System.StringComparison.OrdinalIgnoreCase))
            { try { c.writer.Write(line); c.writer.Flush(); } catch { c.client.Close(); } }
    }
    public void Command(string tag, string name) => Publish(tag, "CMD", name);

    /// <summary>Accepts any newly connecting clients and routes inbound `HELLO <tag>` / `VAR` lines;
    /// call periodically from the app's event loop.</summary>
    public void Pump()
    {
        Ensure();
        if (_listener == null) return;
        while (_listener.Pending())
        {
            var c = _listener.AcceptTcpClient();
            _clients.Add(("", c, new StreamWriter(c.GetStream(), Encoding.UTF8) { AutoFlush = true }));
        }
        // Drain complete lines without blocking: ReadLine() here would block the calling thread
        // until the model writes a newline or disconnects. Bytes are read one at a time on purpose,
        // so no reader buffers past the newline; a partial line waits in _pending for the next pump.
        foreach (var c in _clients.ToArray())
        {
            try
            {
                var s = c.client.GetStream();
                if (!_pending.TryGetValue(c.client, out var pending)) _pending[c.client] = pending = new StringBuilder();
                while (s.DataAvailable)
                {
                    int b = s.ReadByte();
                    if (b < 0) break;
                    if (b is '\n' or '\r') { if (pending.Length > 0) Accept(c, pending.ToString()); pending.Clear(); }
                    else pending.Append((char)b);
                }
            }
            catch { c.client.Close(); }
        }
        _clients.RemoveAll(c => !c.client.Connected);
    }

    private readonly Dictionary<TcpClient, StringBuilder> _pending = new();

    private void Accept((string tag, TcpClient client, StreamWriter writer) client, string line)
    {
        string[] p = line.Split(' ', 3, System.StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return;
        if (p[0].Equals("HELLO", System.StringComparison.OrdinalIgnoreCase) && p.Length > 1)
        { int i = _clients.FindIndex(c => c.client == client.client); if (i >= 0) _clients[i] = (p[1], client.client, client.writer); return; }
        string tag = _clients.Find(c => c.client == client.client).tag ?? client.tag;
        if (p[0].Equals("VAR", System.StringComparison.OrdinalIgnoreCase) && p.Length > 2
            && _listen.TryGetValue(tag, out var list))
            foreach (var cb in list) cb(p[2]);
    }

    // external protocol port; env VELTEVIK_EXT_PORT overrides (default 4720)
    private void Ensure()
    {
        if (_listener != null) return;
        lock (_listen)
        {
            if (_listener != null) return;
            int port = int.TryParse(System.Environment.GetEnvironmentVariable("VELTEVIK_EXT_PORT"), out int p) ? p : 4720;
            try
            {
                var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                listener.Start();
                _listener = listener;
            }
            catch { } // the port is unavailable: stay without a listener
        }
    }
}
