using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using Veltevik.Stream;

namespace InstrumentStudio.Desktop;

/// <summary>
/// Announces a running Studio on TCP 9740 for the tray's launch wait
/// (<see cref="HostAnnouncer"/>), and answers probes on that port.
/// </summary>
internal static class StudioBeacon
{
    static readonly object Gate = new();
    static HostAnnouncer? _announcer;
    static Standby? _standby;
    static bool _allowed;

    /// <summary>Called once at startup, before any window opens: only a mode that
    /// listens announces itself.</summary>
    public static void Arm(StartupMode mode)
    {
        _allowed = StudioPort.ListenIn(mode);
        TabletStreams.PrepareListen = () => { if (_allowed) Start(); };
        if (_allowed) Start();
    }

    /// <summary>Start the announcer once and take the port if it should be bound.</summary>
    public static void Start()
    {
        if (!_allowed) return;
        lock (Gate)
        {
            _announcer ??= new HostAnnouncer(HostIdentity.DisplayName(), 9740,
                () => null, StreamLog.Note);
            TryStandby();
        }
    }

    /// <summary>A real <c>bt://</c> stream is about to try to bind this port, so the
    /// in-process hello server steps out of the way. The beacon stays up — the
    /// tray still needs to find the Studio.</summary>
    public static void YieldPort()
    {
        lock (Gate) { _standby?.Dispose(); _standby = null; }
    }

    /// <summary>The stream is gone (run stopped, or its offer declined) but the
    /// process is still here: take the port back.</summary>
    public static void Resume()
    {
        lock (Gate)
        {
            if (_announcer is null) return;
            TryStandby();
        }
    }

    static void TryStandby()
    {
        var streaming = TabletStreams.Current?.Running ?? false;
        if (!StudioPort.ShouldBind(_standby is not null, streaming))
        {
            if (streaming) StreamLog.Note("studio-port 9740 already listening");
            return;
        }
        var listener = StudioPort.TryListen(9740, out var why);
        if (listener is null)
        {
            StreamLog.Note($"studio-port 9740 not bound: {why}");
            return;
        }
        _standby = new Standby(listener);
    }

    /// <summary>
    /// The listener's accept loop, as its own <see cref="IDisposable"/> so the
    /// port can be given up and taken back.
    /// </summary>
    private sealed class Standby : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cancel = new();

        public Standby(TcpListener listener)
        {
            _listener = listener;
            _ = Task.Run(() => Accept(_cancel.Token));
        }

        private async Task Accept(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(cancel); }
                catch { break; }   // listener stopped or cancelled: nothing left to serve
                _ = Task.Run(() => Reply(client));
            }
        }

        /// <summary>One probe, answered. The client speaks first: a tray pair request
        /// is put to the user, anything else gets the plain studio reply.</summary>
        private static void Reply(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = 5_000;
                    var hello = ReadHello(stream);
                    string reply = "studio";
                    if (TrayPairing.TryParse(hello, (client.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address,
                                             out var request))
                    {
                        StreamLog.Note($"tray pair request from {request.Peer} id={request.ViewerId}");
                        reply = TrayPairing.Ask(request, () => StreamAdmit.PeerClosed(client.Client));
                        StreamLog.Note($"tray pair reply {reply}");
                    }
                    var bytes = Encoding.ASCII.GetBytes(TrayPairing.ReplyLine(reply) + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch { }
        }

        private static string ReadHello(NetworkStream stream)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            try
            {
                while (bytes.Count < 1024)
                {
                    var b = stream.ReadByte();
                    if (b < 0 || b == '\n') break;
                    bytes.Add((byte)b);
                }
            }
            catch { }
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        public void Dispose()
        {
            _cancel.Cancel();
            try { _listener.Stop(); } catch { }
        }
    }
}
