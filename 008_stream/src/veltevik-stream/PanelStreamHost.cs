/*
 * Renders a panel offscreen, encodes its frames as H.264 Annex B and streams them over a WebRTC
 * peer to viewers that connect over TCP. TryStart opens the primary encoder on its own thread and
 * waits for it before it listens, and each accepted socket is served on the thread pool. Serve
 * reads one handshake line, which is either a pair request or a hello checked against the token,
 * the pairing code or a retained resume token, then operator approval. An admitted hello becomes a
 * Session bound to an ExtraLane claimed for its viewer key, and Session.Run then carries
 * signalling and input on the same socket. The encode thread sends primary-panel frames only to a
 * connected session without a lane, and releases the primary encoder once every session owns one.
 * Stage, ExpectHello and StopViewer manage per-viewer lanes and staged panel choices, and the
 * shared lists are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InstrumentStudio.Core;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Core.Panel;

namespace Veltevik.Stream
{
    /// <summary>
    /// One pushed panel session host. This process is the WebRTC offerer: a client connects over TCP,
    /// receives one encoded video track, and sends back data-channel JSON input.
    /// </summary>
    public sealed class PanelStreamHost : IDisposable
    {
        /// <summary>
        /// The primary offscreen panel, sized to the fitted Frame; the encode thread takes its
        /// pictures, and sessions without a lane send their input to it.
        /// </summary>
        readonly OffscreenPanel _panel;
        /// <summary>
        /// The document on the primary panel. SwitchPanel replaces it, and Stage and Shows compare
        /// against it by reference, not by content.
        /// </summary>
        PanelDocument _shown;
        /// <summary>
        /// The fixed stream token; a hello that carries it is admitted without a pairing code.
        /// </summary>
        readonly string _token;
        readonly int _port;
        /// <summary>
        /// Guards _sessions, _clients, _lanes, _staged and the viewer ids. Lists are copied out
        /// under it so that lane, panel and session calls run outside it.
        /// </summary>
        readonly object _gate = new();
        /// <summary>
        /// Admitted sessions, added in Serve before their lane is claimed and removed when their
        /// run ends or they are released.
        /// </summary>
        readonly List<Session> _sessions = new();
        /// <summary>
        /// Sockets between accept and the end of Serve, kept so Dispose can close connections still
        /// in their handshake.
        /// </summary>
        readonly List<TcpClient> _clients = new();
        readonly StreamDiagnostics _diagnostics;
        TcpListener? _listener;
        Thread? _accept;
        Thread? _encode;
        /// <summary>
        /// Read without the lock by the accept, serve and encode threads; setting it ends their
        /// loops at their next check.
        /// </summary>
        volatile bool _stop;
        /// <summary>
        /// The viewer id that last paired by code or resume; resume matching and the same-viewer
        /// test on pair requests compare against it.
        /// </summary>
        string? _pairedViewer;
        /// <summary>
        /// The viewer id expected on the next hello. A non-resume hello takes it as its viewer key
        /// and clears it.
        /// </summary>
        string? _promptViewer;
        /// <summary>
        /// The primary encoder, owned by the encode thread; it is set to null once every session
        /// has its own lane.
        /// </summary>
        IPanelEncoder? _encoder;
        /// <summary>
        /// The viewer named at construction. ClaimExtra gives it the host's current panel even when
        /// another session is open.
        /// </summary>
        string? _hostViewer;
        /// <summary>
        /// The viewer bound to the primary panel; the first non-empty viewer id to claim a lane or
        /// be staged there becomes it.
        /// </summary>
        string? _primaryViewer;
        /// <summary>
        /// Counts every OpenEncoder call on this host, including failed opens.
        /// </summary>
        int _encodersOpened;
        /// <summary>
        /// Encoders alive across all hosts, changed only through NoteEncoder.
        /// </summary>
        static int _liveEncoders;
        /// <summary>
        /// Reset while a hello waits for approval and set again once it is denied or accepted; it
        /// starts set.
        /// </summary>
        public ManualResetEventSlim Quiet { get; } = new(true);

        /// <summary>
        /// Per-viewer lanes, each with its own panel and encoder.
        /// </summary>
        readonly List<ExtraLane> _lanes = new();
        /// <summary>
        /// Panel choices waiting for their viewer to connect. A non-empty viewer id has at most one
        /// entry, because each add removes the older one first.
        /// </summary>
        readonly List<LaneSpec> _staged = new();
        /// <summary>
        /// The label for the primary feed in Feeds; when it is blank the shown document's name is
        /// used.
        /// </summary>
        string _primaryLabel = "";

        public PanelStreamHost(PanelDocument document, string token, int port = 9740,
            SimBus? bus = null, int width = 1920, int height = 1080, string? streamSize = null,
            string? viewerId = null)
        {
            // Both arguments are checked before any panel or diagnostics object exists, so a bad
            // token or port allocates nothing.
            if (string.IsNullOrWhiteSpace(token) || token.IndexOf(' ') >= 0) throw new ArgumentException("The stream token is required and cannot contain spaces.");
            if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            _token = token; _port = port; _diagnostics = new StreamDiagnostics();
            // The viewer's reported decoder limits bound the encoded frame.
            var target = TabletLayout.ForViewer(document, viewerId);
            // Zero when the layout has no entry for this viewer, which turns off the fit check
            // below.
            var longEdge = target?.DecoderLong ?? 0;
            var shortEdge = target?.DecoderShort ?? 0;
            StreamSize = TabletStreamSize.Normalize(streamSize);
            // A requested size that does not fit the decoder falls back to max-fps.
            var asked = StreamFrame.Of(width, height, StreamSize, longEdge, shortEdge);
            // When both decoder edges are known and the requested size does not fit within them,
            // the size falls back to "max-fps". When either edge is zero the request stands
            // unchecked.
            if (longEdge > 0 && shortEdge > 0 && !StreamFrame.Fits(asked.Width, asked.Height, longEdge, shortEdge)) StreamSize = "max-fps";
            // Recomputed because StreamSize may have just changed; Frame and the panel both use
            // this result.
            var frame = StreamFrame.Of(width, height, StreamSize, longEdge, shortEdge);
            Frame = frame;
            StreamLog.Note(TabletStreamSize.LogLine(StreamSize, width, height, target?.DecoderLong ?? 0, target?.DecoderShort ?? 0));
            // A frame that is not scaled but differs from the requested width and height has been
            // letterboxed, and the log records both sizes.
            if (!frame.Scaled && (frame.Width != width || frame.Height != height)) StreamLog.Note($"frame {width}x{height} letterboxed to {frame.Width}x{frame.Height}");
            _shown = document;
            // The panel renders at the fitted size with the fit's scale, and shares this host's
            // diagnostics.
            _panel = new OffscreenPanel(document, bus, frame.Width, frame.Height, 30, _diagnostics, frame.Scale);
            // Rejected commands and panel notes go to the operator log.
            _panel.TouchLog = StreamLog.Note;
            _panel.Note = StreamLog.Note;
            // The construction viewer becomes the host viewer and the expected prompt, so its
            // first hello binds under that id.
            if (!string.IsNullOrWhiteSpace(viewerId)) { _hostViewer = viewerId; _promptViewer = viewerId; }
        }

        public bool Listening { get; private set; }
        public string StreamSize { get; }
        public StreamFrame.Fit Frame { get; }

        public StreamDiagnostics Diagnostics => _diagnostics;

        /// <summary>The shared keyframe pacer, armed by forced keyframe requests.</summary>
        public KeyframePace Keyframes => _keyframes;
        readonly KeyframePace _keyframes = new();

        /// <summary>Arms the keyframe pacer; false when the request is coalesced.</summary>
        public bool NoteForcedKeyframe(long nowMs)
        {
            // Session.AskKeyframe calls this and gives up on the keyframe when it returns false,
            // logging the request as coalesced.
            return _keyframes.Arm(nowMs);
        }

        /// <summary>Data-channel input enters the panel as parsed stream commands; input that does
        /// not parse is logged and dropped.</summary>
        public void DeliverInput(string text)
        {
            // A parse that reports success but yields no command is treated like a failure. The
            // reason text is logged and the panel receives nothing.
            if (!StreamCommand.TryParse(text, out var command, out var reason) || command is null)
            {
                StreamLog.Note("input ignored " + reason);
                return;
            }
            _panel.PostCommand(command);
        }

        /// <summary>
        /// Runs a single panel tick on the caller's thread.
        /// </summary>
        public void PumpForTest() => _panel.TickOnce();

        /// <summary>Panels the last mock batch was handed to, across the primary panel and every
        /// lane this host owns.</summary>
        public int MockDeliveries { get; private set; }

        /// <summary>
        /// Hands the batch to the primary panel and then to a snapshot of the lanes. For example,
        /// with two lanes MockDeliveries becomes 3.
        /// </summary>
        public void FeedMock(IReadOnlyList<KeyValuePair<string, object>> batch)
        {
            var handed = 0;
            _panel.FeedMock(batch);
            handed++;
            ExtraLane[] lanes;
            // Copied under the lock so lane panels are fed without holding it.
            lock (_gate) lanes = _lanes.ToArray();
            foreach (var lane in lanes) { lane.Panel.FeedMock(batch); handed++; }
            MockDeliveries = handed;
        }

        /// <summary>
        /// Clears the primary panel, then a snapshot of the lanes, in the same order FeedMock feeds
        /// them.
        /// </summary>
        public void ClearMock()
        {
            _panel.ClearMock();
            ExtraLane[] lanes;
            lock (_gate) lanes = _lanes.ToArray();
            foreach (var lane in lanes) lane.ClearMock();
        }

        /// <summary>Mirrors the panel's touches into the operator log.</summary>
        public Action<string>? TouchLog { get => _panel.TouchLog; set => _panel.TouchLog = value; }

        public int Port => _port;

        public string? EncoderName => _encoder?.Identity.Name;

        /// <summary>A pairing code, if one was issued. The code never appears in the log.</summary>
        public PairCode? Code { get; set; }

        /// <summary>Asks the operator whether an authenticated client may stream. Null keeps the
        /// previous code-only behaviour. A returned reason denies the client.</summary>
        public Func<string, Func<bool>?, string?>? Approve { get; set; }

        /// <summary>
        /// Set when a hello pairs by code with a viewer key or resumes; ResumeMatches accepts a
        /// later hello that carries this value.
        /// </summary>
        public string? ResumeToken { get; set; }
        /// <summary>
        /// When set, a resume hello must come from this address; when null, any address passes.
        /// </summary>
        public IPAddress? ResumePeer { get; set; }

        /// <summary>
        /// True while any session is in _sessions, admitted or not yet connected.
        /// </summary>
        public bool HasSession => SessionOwned();
        /// <summary>
        /// Set after the OK reply and cleared when the last session leaves through Release or the
        /// end of Serve.
        /// </summary>
        public bool HelloAccepted { get; private set; }

        public PanelDocument StreamingDocument => _shown;

        /// <summary>Swaps which panel is shown without tearing the session down, and asks for a
        /// keyframe so the viewer picks up the new content.</summary>
        public void SwitchPanel(PanelDocument document)
        {
            // Only the first session in the list gets its keyframe flag set, and RequestFrame
            // renders a new frame so the keyframe does not wait for the panel to change.
            if (document is null) throw new ArgumentNullException(nameof(document));
            _shown = document;
            _panel.ReplaceDocument(document);
            Session? session;
            lock (_gate) session = _sessions.FirstOrDefault();
            session?.ForceKeyframe();
            _panel.RequestFrame();
            StreamLog.Note("panel switched");
        }

        /// <summary>
        /// Holds the lock for the whole start, so a second caller waits and then returns null. The
        /// encoder must open within 20 seconds before the listener starts, so no client is accepted
        /// without one. It returns null on success or when already listening, and otherwise returns
        /// the error after setting the stop flag.
        /// </summary>
        public string? TryStart()
        {
            lock (_gate)
            {
                if (Listening) return null;
                _stop = false;
                var ready = new TaskCompletionSource<string?>();
                _encode = new Thread(() => EncodeLoop(ready)) { IsBackground = true, Name = "veltevik-stream-encode" };
                _encode.Start();
                if (!ready.Task.Wait(TimeSpan.FromSeconds(20)))
                {
                    _stop = true;
                    _diagnostics.EncoderError = "The hardware encoder did not open in time.";
                    return _diagnostics.EncoderError;
                }
                var error = ready.Task.Result;
                if (error is not null) { _stop = true; return error; }
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                Listening = true;
                // The trace and the panel start only after the listener is up, so a failed encoder
                // open leaves the panel unstarted.
                EventTrace.Start();
                _panel.Start();
                _accept = new Thread(AcceptLoop) { IsBackground = true, Name = "veltevik-stream-accept" };
                _accept.Start();
                // Logs one diagnostics line at start, plus an idle note when the snapshot has one.
                var diag = _diagnostics.Snapshot();
                StreamLog.Note(diag.Line());
                string? idleNote = diag.IdleNote();
                if (idleNote is not null) StreamLog.Note(idleNote);
                return null;
            }
        }

        /// <summary>
        /// Every accepted client is served on the thread pool so a slow handshake does not block
        /// accepting. An accept failure ends the loop only when stopping (Dispose stops the
        /// listener), and otherwise accepting is retried.
        /// </summary>
        void AcceptLoop()
        {
            while (!_stop && _listener is not null)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { if (_stop) break; continue; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Serve(client); }
                    catch (Exception ex) { StreamLog.Note($"serve {ex.GetType().Name} {ex.Message}"); }
                });
            }
        }

        /// <summary>
        /// Reads the client count under the lock.
        /// </summary>
        internal int DebugClientCount { get { lock (_gate) return _clients.Count; } }
        internal void DebugServe(TcpClient client) => Serve(client);

        /// <summary>
        /// Registers the client under the lock unless the host is stopping, so Dispose either sees
        /// it in _clients or Serve closes it itself.
        /// </summary>
        void Serve(TcpClient client)
        {
            lock (_gate)
            {
                if (_stop) { try { client.Close(); } catch { } return; }
                _clients.Add(client);
            }
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // The handshake line must arrive within 5 seconds and fit in 1024 bytes. A
                    // timeout or read error drops the client without a reply.
                    stream.ReadTimeout = 5000;
                    string? line;
                    try { line = ReadLine(stream, 1024); }
                    catch { return; }
                    if (_stop) return;
                    // Null when the socket has no remote endpoint; the resume address check then
                    // passes.
                    var peer = ((IPEndPoint?)client.Client.RemoteEndPoint)?.Address;
                    // Pair requests get one reply line and the socket closes. A "code" reply
                    // records the requester as the expected viewer and raises the code window, and
                    // "busy" is answered with the BUSY line.
                    if (TrayPairing.IsRequest(line))
                    {
                        var parsed = TrayPairing.TryParse(line, peer, out var request);
                        var same = parsed && PairPrompt.SameViewer(request.ViewerId, _pairedViewer, ResumeToken);
                        var reply = PairPrompt.RequestReply(parsed && ViewerLive(request.ViewerId), same,
                            parsed && request.Resume);
                        if (reply == "code" && parsed)
                        {
                            _promptViewer = request.ViewerId;
                            TrayPairing.ShowCodeWindow?.Invoke(request);
                        }
                        StreamLog.Note($"pair request {reply}");
                        WriteLine(stream, reply == "busy" ? "VELTEVIK-STREAM/1 BUSY" : TrayPairing.ReplyLine(reply));
                        return;
                    }
                    // A line that is not a hello with a token is denied as a mismatch.
                    if (line is null || !StreamPairing.TryToken(line, out var pair))
                    { StreamLog.Note($"hello mismatch from {peer}"); Deny(stream, "mismatch"); return; }
                    // Read once, so the match below and the Consume after admission act on the
                    // same code object.
                    var prompt = Code;
                    var tokenOk = StreamPairing.TokenMatches(_token, pair);
                    var attemptOk = false;
                    // Credentials are tried in order: the fixed token, then the pairing code
                    // (which can report a cooldown), then the resume token with its address check.
                    // The client is denied only when all three fail.
                    if (!tokenOk)
                    {
                        var cooldown = "";
                        attemptOk = prompt is not null && prompt.Matches(pair, DateTime.UtcNow, out cooldown);
                        if (!attemptOk)
                        {
                            var resuming = !tokenOk && !attemptOk && ResumeMatches(pair, peer);
                            if (!resuming)
                            {
                            // With no code issued the reason is fixed text; otherwise it is the
                            // cooldown text set by Matches.
                            var why = PairDeny.Word(prompt is null ? "The code does not match." : cooldown);
                            StreamLog.Note($"hello rejected {why} from {peer}");
                            Deny(stream, why);
                            return;
                            }
                        }
                    }
                    // Approval may wait on the operator, and Quiet stays reset for that time.
                    Quiet.Reset();
                    // The method recorded for the hello: token wins, then resume, then code. A
                    // hello that matches both the code and the resume token is labelled resume.
                    var method = tokenOk ? "token" : ResumeMatches(pair, peer) ? "resume" : "code";
                    StreamLog.Note($"hello {method} from {peer}");
                    string? approveReason = null;
                    var approvalFailed = false;
                    try
                    {
                        // The approver receives the method and a probe that turns true once the
                        // client has closed or the host is stopping.
                        approveReason = Approve?.Invoke(method, () => StreamAdmit.PeerClosed(client.Client) || _stop);
                        StreamLog.Note($"hello approval {(string.IsNullOrEmpty(approveReason) ? "ok" : approveReason)}");
                    }
                    catch (Exception ex)
                    {
                        approvalFailed = true;
                        approveReason = "denied";
                        StreamLog.Note($"hello approval failed {ex.GetType().Name} {ex.Message}");
                    }
                    // With no approver, any matching credential admits. With one, its reason must
                    // be null or empty, and credentials have already passed above.
                    var authOk = !approvalFailed && (Approve is null ? tokenOk || attemptOk || ResumeMatches(pair, peer)
                        : string.IsNullOrEmpty(approveReason));
                    if (!authOk)
                    {
                        var denyReason = string.IsNullOrEmpty(approveReason) ? "denied" : approveReason;
                        StreamLog.Note($"hello reply DENY {denyReason}");
                        Deny(stream, denyReason);
                        // Quiet is set again on the denial path too, so waiters are released
                        // whether or not the client gets in.
                        Quiet.Set();
                        return;
                    }
                    Quiet.Set();
                    if (_stop) { StreamLog.Note("hello reply DENY denied"); Deny(stream, "denied"); return; }
                    // The busy flag is true only for a token hello while another session exists. A
                    // closed peer or a stopping host counts as closed.
                    var admit = StreamAdmit.Choose(authOk, StreamAdmit.PeerClosed(client.Client) || _stop, SessionOwned() && method == "token");
                    StreamLog.Note($"hello decision {admit}");
                    if (admit == StreamAdmit.Decision.Drop) { StreamLog.Note("hello dropped"); return; }
                    if (admit == StreamAdmit.Decision.Deny) { var taken = string.IsNullOrEmpty(approveReason) ? "denied" : approveReason; StreamLog.Note($"hello reply DENY {taken}"); Deny(stream, taken); return; }
                    if (admit == StreamAdmit.Decision.Busy) { StreamLog.Note("hello reply BUSY"); WriteLine(stream, "VELTEVIK-STREAM/1 BUSY"); return; }
                    string viewerKey;
                    Session session;
                    ExtraLane? lane;
                    lock (_gate)
                    {
                        // The lane is keyed by the viewer id, never by the transport name.
                        viewerKey = method == "resume" ? pair! : _promptViewer ?? "";
                        if (method != "resume") _promptViewer = null;
                        // Added before its lane is claimed, so ClaimExtra sees this session and
                        // excludes it when checking for other owners.
                        session = new Session(this) { Admitted = true, ViewerId = viewerKey };
                        _sessions.Add(session);
                        lane = ClaimExtra(session, viewerKey);
                    }
                    StreamLog.Note($"hello bind viewer={(viewerKey.Length == 0 ? "-" : viewerKey)} lane={(lane is null ? "no" : "yes")} frame={(lane is null ? $"{_panel.Width}x{_panel.Height}" : $"{lane.FrameWidth}x{lane.FrameHeight}")}");
                    if (lane is not null)
                    {
                        // The session holds its lane before the lane attaches it and starts, so
                        // input and keyframe requests go to the lane's panel and encoder.
                        session.BindLane(lane);
                        lane.Attach(session);
                        lane.Start();
                        StreamLog.Note($"hello encoder viewer={(viewerKey.Length == 0 ? "-" : viewerKey)} frame={lane.FrameWidth}x{lane.FrameHeight} {ResourceLine()}");
                    }
                    // A client that already went away is released without spending the code.
                    if (StreamAdmit.PeerClosed(client.Client)) { Release(session); return; }
                    try
                    {
                        // The code is spent only here, after admission and after the client was
                        // seen still open. Token hellos leave the pairing and resume state
                        // unchanged.
                        if (attemptOk) prompt!.Consume();
                        if (method == "resume") { _pairedViewer = pair!; ResumeToken = pair!; }
                        else if (attemptOk && !string.IsNullOrEmpty(viewerKey))
                        {
                            _pairedViewer = viewerKey;
                            ResumeToken = viewerKey;
                        }
                    }
                    catch (Exception ex) { StreamLog.Note($"hello reply DENY denied after {ex.GetType().Name}"); Deny(stream, "denied"); Release(session); return; }
                    StreamLog.Note("hello reply OK");
                    HelloAccepted = true;
                    // The OK line is the last handshake write; after it the socket carries
                    // signalling.
                    try { WriteLine(stream, "VELTEVIK-STREAM/1 OK"); } catch { Release(session); return; }
                    // The timeout is removed because signalling reads wait for as long as the
                    // session lasts.
                    stream.ReadTimeout = Timeout.Infinite;
                    // Run returns when the socket's lines end. The finally records peer state 5,
                    // closes the session (which drops and disposes its lane), removes it, and
                    // clears HelloAccepted when no session is left.
                    try { session.Run(stream); }
                    finally
                    {
                        _diagnostics.NotePeer(5);
                        session.Close();
                        lock (_gate) _sessions.Remove(session);
                        if (!SessionOwned()) HelloAccepted = false;
                    }
                }
            }
            catch (Exception ex)
            {
                StreamLog.Note($"serve {ex.GetType().Name} {ex.Message}");
            }
            finally { lock (_gate) _clients.Remove(client); }
        }

        /// <summary>
        /// The address check passes when either side is unknown, and the token check itself is done
        /// by PairPrompt.ResumeHello.
        /// </summary>
        bool ResumeMatches(string? token, IPAddress? peer)
        {
            // The retained resume token is paired with the client address that accepted it.
            var host = ResumePeer is null || peer is null || ResumePeer.Equals(peer);
            return PairPrompt.ResumeHello(token, _pairedViewer, ResumeToken, host);
        }
        bool SessionOwned() { lock (_gate) return _sessions.Count > 0; }
        bool ViewerLive(string viewerId) { lock (_gate) return _sessions.Any(s => s.Live && string.Equals(s.ViewerId, viewerId, StringComparison.Ordinal)); }

        /// <summary>
        /// The same cleanup as the end of Serve, without recording a peer state; used when a client
        /// is dropped after its session was created.
        /// </summary>
        void Release(Session session)
        {
            session.Close();
            lock (_gate) _sessions.Remove(session);
            if (!SessionOwned()) HelloAccepted = false;
        }

        /// <summary>
        /// Every denial counts as an authentication failure and logs the attempts left on the code,
        /// or "-" when none is issued. The code itself is never written to the log.
        /// </summary>
        void Deny(NetworkStream stream, string reason)
        {
            _diagnostics.NoteAuthFailure();
            StreamLog.Note($"hello denied {reason} attempts={Code?.AttemptsLeft.ToString() ?? "-"}");
            WriteLine(stream, PairDeny.Line(reason));
        }

        /// <summary>
        /// Builds the encoder line kept in diagnostics and the session log. The input path is added
        /// only for the Media Foundation encoder, and a note is added when keyframe control reports
        /// a negative status.
        /// </summary>
        static string Describe(IPanelEncoder encoder)
        {
            var id = encoder.Identity;
            var kind = id.Hardware ? "hardware" : "software";
            var tap = encoder is MediaFoundationH264Encoder mf ? " input=" + mf.InputPath : "";
            var endpoint = id.DeviceUrl.Length > 0 ? " url=" + id.DeviceUrl : "";
            var nok = encoder.KeyframeControlStatus < 0 ? " [no ICodecAPI keyframe control]" : "";
            return $"{kind} vendor={InstrumentStudio.Core.PanelStream.EncoderFallback.Vendor(id.Name)} name={id.Name} backend={id.Backend}{tap}{endpoint}{nok}";
        }

        /// <summary>
        /// Any exception stops the host and marks it not listening. TrySetResult also unblocks
        /// TryStart if the encoder had not yet reported, and does nothing if it already had.
        /// </summary>
        void EncodeLoop(TaskCompletionSource<string?> ready)
        {
            try { EncodeLoopCore(ready); }
            catch (Exception ex)
            {
                _diagnostics.EncoderError = ex.Message;
                StreamLog.Note($"primary encoder loop ended {ex.GetType().Name} {ex.Message}");
                _stop = true;
                lock (_gate) Listening = false;
                ready.TrySetResult(ex.Message);
            }
        }

        /// <summary>
        /// The encoder opens at the primary panel's size. A hardware encoder can still be rejected
        /// by policy and disposed, and the ready signal gets null only after an encoder is kept.
        /// </summary>
        void EncodeLoopCore(TaskCompletionSource<string?> ready)
        {
            Nv12Picture? picture = null;
            var opened = OpenEncoder(_panel.Width, _panel.Height);
            if (opened.Encoder is null)
            {
                _diagnostics.EncoderError = opened.Error ?? "No encoder.";
                StreamSessionLog.Line("encoder-error", _diagnostics.EncoderError);
                ready.TrySetResult(_diagnostics.EncoderError);
                return;
            }
            if (opened.Encoder.Identity.Hardware)
            {
                var load = HardwareEncoderPolicy.Reject(opened.Encoder.Identity);
                if (load is not null)
                {
                    opened.Encoder.Dispose();
                    _diagnostics.EncoderError = load;
                    StreamSessionLog.Line("encoder-error", load);
                    ready.TrySetResult(load);
                    return;
                }
            }
            _encoder = opened.Encoder;
            NoteEncoder(+1);
            // Told when the opened encoder is already software; its Fail result decides below
            // whether a failure switches to software.
            var encoderChoice = new EncoderChoice(); if (!_encoder.Identity.Hardware) encoderChoice.UseSoftware();
            _diagnostics.EncoderName = Describe(_encoder); _diagnostics.EncoderError = "";
            StreamSessionLog.Line("encoder-choice", _diagnostics.EncoderName);
            ready.TrySetResult(null);
            // The timestamp advances by 3000 for each unit handed to a session, and stats and the
            // held-encoder note are each limited to one line per 60 seconds.
            uint timestamp = 0; var stats = DateTime.UtcNow; var staleNote = DateTime.MinValue;
            while (!_stop)
            {
                if (DateTime.UtcNow - stats > TimeSpan.FromSeconds(60))
                {
                    stats = DateTime.UtcNow;
                    var diag = _diagnostics.Snapshot();
                    StreamLog.Stats($"{diag.Line()} {StreamResources.Line()} {EncoderCounts.Line()}");
                    try { CaptureTrace.Note("stream", diag.Line()); } catch { }
                    string? idleAll = diag.IdleNote();
                    if (idleAll is not null) StreamLog.Note(idleAll);
                }
                Session[] sessions;
                lock (_gate) sessions = _sessions.ToArray();
                // The primary encoder is released once every connected session has its own lane.
                if (_encoder is not null && sessions.Length > 0 && sessions.All(s => s.OwnsLane))
                {
                    // Nothing in this loop reopens the primary encoder; once it is released, the
                    // loop only sleeps until stopped.
                    var released = _encoder; _encoder = null; NoteEncoder(-1);
                    try { released.Dispose(); } catch { }
                    StreamLog.Note("primary encoder released " + ResourceLine());
                    continue;
                }
                if (_encoder is not null && (sessions.Length > 0 || _lanes.Count > 0) && DateTime.UtcNow - staleNote > TimeSpan.FromSeconds(60))
                {
                    staleNote = DateTime.UtcNow;
                    var others = string.Join(",", sessions.Where(s => !s.OwnsLane).Select(s => s.ViewerId.Length == 0 ? "-" : s.ViewerId));
                    StreamLog.Note($"primary encoder held sessions={sessions.Length} unlaned={(others.Length == 0 ? "none" : others)} {ResourceLine()}");
                }
                // Only the first connected session without a lane receives primary frames.
                var session = sessions.FirstOrDefault(s => s.Connected && !s.OwnsLane);
                if (session is null || _encoder is null) { Thread.Sleep(10); continue; }
                // TryTake reuses the picture buffer through the ref, and the finally returns it to
                // the panel even when encoding fails or the loop continues.
                if (!_panel.Frames.TryTake(ref picture) || picture is null) { Thread.Sleep(2); continue; }
                // A keyframe is requested from the encoder when the session's flag or the shared
                // pacer calls for one.
                if (session.PollKeyframe(Environment.TickCount64)) _encoder.RequestKeyframe();
                var encodeClock = Stopwatch.StartNew();
                EncodedAccessUnit? unit = null;
                string? reason = null;
                try
                {
                var encoded = _encoder.TryEncode(picture.Nv12, picture.Width, picture.Height, out unit, out reason);
                encodeClock.Stop();
                if (!encoded)
                {
                    var message = reason ?? "encode failed";
                    if (!string.Equals(_diagnostics.EncoderError, message, StringComparison.Ordinal)) StreamSessionLog.Line("encoder-error", $"{message} encoded={_diagnostics.Encoded} sent={_diagnostics.Sent} encoder={_diagnostics.EncoderName}");
                    _diagnostics.EncoderError = message;
                    // When the failure warrants it, a software encoder is opened with the same
                    // size, rate 30 and 12,000,000 bitrate, and the same picture is encoded again.
                    // If the software open fails, this frame is skipped and the old encoder stays.
                    if (_encoder is not null && encoderChoice.Fail(message))
                    {
                        // After a hardware failure, continue on the software encoder with the same
                        // size, rate and bitrate, and retry the same frame.
                        var fallback = PanelEncoders.OpenSoftware(_panel.Width, _panel.Height, 30, 12_000_000);
                        if (fallback.Encoder is null) { _diagnostics.EncoderError = "Software encoder fallback failed: " + (fallback.Error ?? "unavailable") + " after " + message; StreamSessionLog.Line("encoder-fallback", _diagnostics.EncoderError); continue; }
                        var old = _encoder;
                        _encoder = fallback.Encoder;
                        try { old.Dispose(); } catch { }
                        _diagnostics.EncoderName = Describe(_encoder); _diagnostics.EncoderError = "";
                        StreamSessionLog.Line("encoder-fallback", _diagnostics.EncoderName + " after " + message);
                        encoded = _encoder.TryEncode(picture.Nv12, picture.Width, picture.Height, out unit, out reason);
                        if (!encoded) { _diagnostics.EncoderError = reason ?? "software encode failed"; StreamSessionLog.Line("encoder-error", _diagnostics.EncoderError + " encoded=" + _diagnostics.Encoded + " sent=" + _diagnostics.Sent); }
                    }
                    // A failed encode skips sending; the finally still recycles the picture.
                    if (!encoded) continue;
                }
                }
                finally { _panel.Recycle(picture); }
                // The unit can be null after a successful call when the encoder returned no output
                // for this picture; then nothing is sent and the timestamp does not advance.
                if (unit is not null)
                {
                _diagnostics.NoteEncode(encodeClock.Elapsed.TotalMilliseconds);
                _diagnostics.EncoderError = "";
                var sendClock = Stopwatch.StartNew();
                // A negative result (-1 when the session has no peer) is recorded as a send
                // failure instead of a send time.
                var sent = session.SendCode(unit.AnnexB, timestamp);
                sendClock.Stop();
                if (sent >= 0) _diagnostics.NoteSend(sendClock.Elapsed.TotalMilliseconds);
                else _diagnostics.NoteSendFailure(sent);
                session.Admitted = true;
                timestamp += 3000;
                }
            }
        }

        /// <summary>
        /// Order matters: the stop flag and listener stop end the accept loop, and sessions close
        /// before lanes are disposed. Clients are closed outside the lock, and each thread gets at
        /// most one second to exit before the panel and encoder go. The live encoder count drops
        /// only if the primary encoder is still held.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            TcpClient[] pending;
            lock (_gate)
            {
                try { _listener?.Stop(); } catch { }
                Listening = false;
                Session[] active;
                ExtraLane[] lanes;
                lock (_gate) { active = _sessions.ToArray(); _sessions.Clear(); }
                foreach (var session in active) session.Close();
                lock (_gate) { lanes = _lanes.ToArray(); _lanes.Clear(); _staged.Clear(); }
                foreach (var lane in lanes) lane.Dispose();
                pending = _clients.ToArray();
            }
            foreach (var client in pending) { try { client.Close(); } catch { } }
            _accept?.Join(TimeSpan.FromSeconds(1));
            _encode?.Join(TimeSpan.FromSeconds(1));
            _panel.ReleaseHeldInput();
            _panel.Dispose();
            if (_encoder is not null) NoteEncoder(-1);
            _encoder?.Dispose();
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the newline is consumed, because the same
        /// stream carries signalling afterwards. Only LF ends a line, so "OK\r\n" returns "OK\r".
        /// End of stream returns the bytes so far, or null if none; reaching max bytes with no
        /// newline returns null.
        /// </summary>
        static string? ReadLine(NetworkStream stream, int max)
        {
            var bytes = new List<byte>(128);
            var one = new byte[1];
            while (bytes.Count < max)
            {
                var n = stream.Read(one, 0, 1);
                if (n == 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (one[0] == 10) return Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Add(one[0]);
            }
            return null;
        }

        /// <summary>
        /// Write errors are logged and swallowed, so a caller never sees them.
        /// </summary>
        static void WriteLine(NetworkStream stream, string text)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text + "\n");
                stream.Write(bytes, 0, bytes.Length); stream.Flush();
            }
            catch (Exception ex) { StreamLog.Note($"write {ex.GetType().Name}"); }
        }

        /// <summary>
        /// A test hook that receives width, height, rate 30 and bitrate 12,000,000; a null result
        /// falls through to PanelEncoders.Open.
        /// </summary>
        internal Func<int, int, int, int, EncoderOpenResult>? EncoderOverride { get; set; }
        internal EncoderOpenResult OpenEncoder(int width, int height)
        {
            // Counted before the open, so failed opens are included.
            Interlocked.Increment(ref _encodersOpened);
            return EncoderOverride?.Invoke(width, height, 30, 12_000_000)
                ?? PanelEncoders.Open(width, height, 30, 12_000_000);
        }
        internal int EncodersOpened => _encodersOpened;
        public static int LiveEncoders => Volatile.Read(ref _liveEncoders);
        internal static void NoteEncoder(int delta) => Interlocked.Add(ref _liveEncoders, delta);
        /// <summary>
        /// One line of resource counts for the log, read without the lock.
        /// </summary>
        internal string ResourceLine() => $"events={HandleTypes.Count("Event")} encoders={LiveEncoders} peers={WebRtcPeer.OpenCount} lanes={_lanes.Count} captures={PopoutCaptureHub.SessionCount}";

        internal string? DebugPromptViewer { get { lock (_gate) return _promptViewer; } }

        /// <summary>Expects a HELLO from a viewer other than the primary one, so that it is
        /// prompted for and can be bound to its own lane.</summary>
        public void ExpectHello(string viewerId)
        {
            // Blank ids, the primary viewer and viewers that already have a lane are ignored.
            // Otherwise the id replaces any earlier expected viewer, so only one hello is awaited
            // at a time.
            if (string.IsNullOrWhiteSpace(viewerId)) return;
            lock (_gate)
            {
                if (string.Equals(viewerId, _primaryViewer, StringComparison.Ordinal)) return;
                if (_lanes.Any(l => l.ViewerId == viewerId)) return;
                _promptViewer = viewerId;
            }
        }

        /// <summary>Stages the panel one client last chose, for when it next connects. This belongs
        /// with the lane map: a viewer's panel is that client's, not the host's.</summary>
        public void Stage(string viewerId, PanelDocument document, int width, int height, string size, string label)
        {
            // Decides under the lock whether to switch the primary panel in place, retarget an
            // existing lane, start a lane for a live session, or stage the spec for the viewer's
            // next connection. Retarget and Start run after the lock is released.
            if (document is null) throw new ArgumentNullException(nameof(document));
            var id = viewerId ?? "";
            var spec = new LaneSpec(
                id,
                document,
                width,
                height,
                TabletStreamSize.Normalize(size),
                label ?? document.Name ?? "");
            ExtraLane? retarget = null;
            ExtraLane? startLane = null;
            lock (_gate)
            {
                // A tablet already connected on the primary lane without a viewer id takes the
                // chosen panel in place, without rebinding its open encoder.
                if (id.Length > 0 && string.IsNullOrEmpty(_primaryViewer) && _lanes.Count == 0)
                {
                    var current = _sessions.FirstOrDefault(s => s.Live && !s.OwnsLane && string.IsNullOrEmpty(s.ViewerId));
                    if (current is not null)
                    {
                        current.ViewerId = id; _primaryViewer = id; _primaryLabel = spec.Label;
                        SwitchPanel(document);
                        StreamLog.Note($"stage viewer={id} primary={id} action=switch-open");
                        return;
                    }
                }
                // True when the chosen document is not the exact object already shown.
                var routeChange = !ReferenceEquals(document, _shown);
                // A non-primary viewer gets its own lane when it asks for a different document, or
                // when a primary viewer already exists.
                if (id.Length > 0 && id != (_primaryViewer ?? "") && (routeChange || _primaryViewer is not null))
                {
                    var existing = _lanes.FirstOrDefault(l => l.ViewerId == id);
                    if (existing is not null)
                    {
                        StreamLog.Note($"stage viewer={id} primary={_primaryViewer ?? "-"} action=own-encoder");
                        retarget = existing;
                    }
                    else
                    {
                        var live = _sessions.FirstOrDefault(s => s.Live && s.ViewerId == id);
                        if (live is not null)
                        {
                            var lane = new ExtraLane(this, spec);
                            // The lane is bound to the already-live session and started after the
                            // lock.
                            _lanes.Add(lane); live.BindLane(lane); lane.Attach(live); startLane = lane;
                            StreamLog.Note($"stage viewer={id} primary={_primaryViewer ?? "-"} action=own-encoder");
                        }
                        else
                        {
                            _staged.RemoveAll(s => s.ViewerId == id);
                            _staged.Add(spec);
                            // Staged viewers also become the expected prompt, so their next hello
                            // is bound to this spec.
                            _promptViewer = id;
                            StreamLog.Note($"stage viewer={id} primary={_primaryViewer ?? "-"} action=own-encoder");
                        }
                    }
                }
                else if (id.Length > 0 && _lanes.FirstOrDefault(l => l.ViewerId == id) is { } laned)
                {
                    StreamLog.Note($"stage viewer={id} primary={_primaryViewer ?? "-"} action=own-encoder");
                    retarget = laned;
                }
                else if (id.Length > 0 && id == _primaryViewer)
                {
                    var live = _sessions.FirstOrDefault(s => s.Live && !s.OwnsLane && s.ViewerId == id);
                    if (live is not null)
                    {
                        var lane = new ExtraLane(this, spec);
                        _lanes.Add(lane); live.BindLane(lane); lane.Attach(live); startLane = lane;
                        _primaryLabel = spec.Label;
                        StreamLog.Note($"stage viewer={id} primary={id} action=own-encoder");
                    }
                    else
                    {
                        _staged.RemoveAll(s => s.ViewerId == id);
                        _staged.Add(spec);
                        _promptViewer = id; _primaryLabel = spec.Label;
                        StreamLog.Note($"stage viewer={id} primary={id} action=own-encoder");
                    }
                }
                else if (_lanes.Count == 0 && _sessions.Any(s => !s.OwnsLane)
                    && (id.Length == 0 || string.IsNullOrEmpty(_primaryViewer) || id == _primaryViewer))
                {
                    if (string.IsNullOrEmpty(_primaryViewer) && id.Length > 0) _primaryViewer = id;
                    _primaryLabel = spec.Label;
                    SwitchPanel(document);
                    StreamLog.Note($"stage viewer={(id.Length == 0 ? "-" : id)} primary={_primaryViewer ?? "-"} action=switch-open");
                }
                else
                {
                    // Specs with an empty id are not replaced here and can accumulate; TakeSpec
                    // never takes them.
                    _staged.RemoveAll(s => s.ViewerId == id && id.Length > 0);
                    _staged.Add(spec);
                    if (id.Length > 0) _promptViewer = id;
                    StreamLog.Note($"stage viewer={(id.Length == 0 ? "-" : id)} primary={_primaryViewer ?? "-"} action=own-encoder");
                }
            }
            // The event handle count before binding, logged next to the count after.
            var events = HandleTypes.Count("Event");
            retarget?.Retarget(document, width, height, size, label);
            startLane?.Start();
            if (retarget is not null || startLane is not null)
                StreamLog.Note($"stage bound viewer={(id.Length == 0 ? "-" : id)} {ResourceLine()} eventsBefore={events}");
        }

        /// <summary>A catalogue of the panels on offer: the primary session's plus one per lane,
        /// each with the frame size of its live stream.</summary>
        public IReadOnlyList<TabletFeed> Feeds()
        {
            // The primary entry appears only while a live, showing session without a lane exists;
            // each lane adds its own feed.
            lock (_gate)
            {
                var output = new List<TabletFeed>();
                var bound = _sessions.FirstOrDefault(s => s.Showing && !s.OwnsLane && s.Live);
                if (bound is not null)
                    output.Add(new TabletFeed(_primaryViewer ?? "", !string.IsNullOrWhiteSpace(_primaryLabel) ? _primaryLabel : (_shown.Name ?? ""), bound.Live, Frame.Width, Frame.Height));
                foreach (var lane in _lanes) output.Add(lane.Feed());
                return output;
            }
        }

        /// <summary>Whether this host is already broadcasting a given panel to this viewer. Lets the
        /// picker skip re-binding a session that is already live on the chosen panel.</summary>
        public bool Shows(string viewerId, PanelDocument document)
        {
            // A viewer's lane answers first. The primary viewer compares the shown document by
            // reference, and any other viewer gets false.
            lock (_gate)
            {
                var lane = _lanes.FirstOrDefault(l => l.ViewerId == viewerId);
                if (lane is not null) return lane.Shows(document);
                if (!string.IsNullOrEmpty(viewerId) && viewerId == _primaryViewer) return ReferenceEquals(_shown, document);
                return false;
            }
        }

        /// <summary>
        /// Removes the viewer's staged spec and either detaches its lane or, for the primary
        /// viewer, closes the first session without a lane. A detached lane's session stays open
        /// with Showing false. Dispose and Close run outside the lock.
        /// </summary>
        public void StopViewer(string viewerId)
        {
            ExtraLane? lane = null;
            Session? primary = null;
            lock (_gate)
            {
                _staged.RemoveAll(s => s.ViewerId == viewerId);
                lane = _lanes.FirstOrDefault(l => l.ViewerId == viewerId);
                if (lane is not null)
                {
                    _lanes.Remove(lane);
                    var owner = _sessions.FirstOrDefault(s => s.Lane == lane);
                    owner?.UnbindLane();
                }
                else if (!string.IsNullOrEmpty(viewerId) && viewerId == _primaryViewer)
                {
                    primary = _sessions.FirstOrDefault(s => !s.OwnsLane);
                }
            }
            lane?.Dispose();
            primary?.Close();
        }

        /// <summary>Test-only entry: admits a viewer and binds it to a real offscreen lane without
        /// WebRTC or TCP, returning its panel.</summary>
        internal OffscreenPanel DebugAdmit(string viewerId)
        {
            // Marked connected without a peer or socket. Because ClaimExtra returns a new lane,
            // the lane's panel is returned.
            var session = new Session(this) { Connected = true };
            ExtraLane? lane;
            lock (_gate)
            {
                session.ViewerId = viewerId;
                _sessions.Add(session);
                lane = ClaimExtra(session, viewerId);
            }
            if (lane is null) return _panel;
            session.BindLane(lane); lane.Attach(session); lane.Start();
            return lane.Panel;
        }

        /// <summary>
        /// Called from Session.Close so a closed session's lane leaves the list before it is
        /// disposed.
        /// </summary>
        internal void DropLane(ExtraLane lane) { lock (_gate) _lanes.Remove(lane); }

        /// <summary>
        /// Always creates and records a new lane. The first non-empty viewer id to claim one
        /// becomes the primary viewer.
        /// </summary>
        ExtraLane? ClaimExtra(Session self, string viewerId)
        {
            lock (_gate)
            {
                // The staged choice is consumed once its tablet connects. Without one, a viewer
                // joining next to another session gets a blank panel; otherwise it shows the
                // host's current panel.
                var chosen = TakeSpec(viewerId);
                if (string.IsNullOrEmpty(_primaryViewer) && viewerId.Length > 0) _primaryViewer = viewerId;
                // The calling session is already in _sessions, so it is excluded.
                bool hasOtherOwner = _sessions.Any(s => !ReferenceEquals(s, self));
                // Example: a host built for viewer A has A connected; B joins with nothing staged
                // and gets a blank panel. If A reconnects while B is open, A gets the host's
                // current panel because it is the host viewer.
                var spec = chosen ?? (hasOtherOwner && (string.IsNullOrEmpty(viewerId) || viewerId != _hostViewer)
                    ? BlankFor(viewerId)
                    : new LaneSpec(viewerId, _shown, _panel.Width, _panel.Height, StreamSize, !string.IsNullOrWhiteSpace(_primaryLabel) ? _primaryLabel : (_shown.Name ?? "")));
                var lane = new ExtraLane(this, spec);
                _lanes.Add(lane);
                return lane;
            }
        }

        /// <summary>
        /// Removes and returns the viewer's staged spec, so it is used once. An empty id never
        /// matches.
        /// </summary>
        LaneSpec? TakeSpec(string viewerId)
        {
            var index = string.IsNullOrEmpty(viewerId) ? -1 : _staged.FindIndex(s => s.ViewerId == viewerId);
            if (index < 0) return null;
            var spec = _staged[index];
            _staged.RemoveAt(index);
            return spec;
        }

        /// <summary>
        /// The layout's size is used only when both edges exceed 1; otherwise the primary panel's
        /// size is used. The stream size comes from the layout when one exists.
        /// </summary>
        LaneSpec BlankFor(string viewerId)
        {
            var target = TabletLayout.ForViewer(_shown, viewerId);
            var width = target is not null && target.Width > 1 ? target.Width : _panel.Width;
            var height = target is not null && target.Height > 1 ? target.Height : _panel.Height;
            var size = target is not null ? TabletStreamSize.For(target) : StreamSize;
            return new LaneSpec(viewerId, new PanelDocument { Name = "New panel" }, width, height, size, target?.Name is { Length: > 0 } name ? name : "New panel");
        }

        /// <summary>
        /// One connected viewer: its WebRTC peer, signalling socket, keyframe flag and optional
        /// lane.
        /// </summary>
        internal sealed class Session
        {
            readonly PanelStreamHost _host;
            ExtraLane? _lane;
            WebRtcPeer? _peer;
            NetworkStream? _socket;
            /// <summary>
            /// Set once with Interlocked so Close runs its cleanup only once.
            /// </summary>
            int _closed;
            /// <summary>
            /// Starts set, so the first picture encoded for this session asks for a keyframe.
            /// </summary>
            int _keyframe = 1;
            /// <summary>
            /// Failure states end the session only after the peer has reached state 2 once.
            /// </summary>
            bool _sawPeer;
            public bool Connected { get; internal set; }
            public bool Admitted { get; internal set; }
            /// <summary>
            /// The policy combines connected, admitted and closed.
            /// </summary>
            public bool Live => TabletPairPolicy.LiveSession(Connected, Admitted, _closed != 0);
            public string ViewerId { get; internal set; } = "";
            public bool OwnsLane => _lane is not null;
            public bool Showing { get; private set; } = true;
            /// <summary>
            /// Binding and unbinding also set Showing, which Feeds uses to list the primary entry.
            /// </summary>
            public void BindLane(ExtraLane lane) { _lane = lane; Showing = true; }
            public void UnbindLane() { _lane = null; Showing = false; }

            public Session(PanelStreamHost host) => _host = host;

            /// <summary>
            /// Atomically reads and clears the flag, so one request yields one keyframe.
            /// </summary>
            public bool TakeKeyframe() => Interlocked.Exchange(ref _keyframe, 0) == 1;
            public void ForceKeyframe() => Interlocked.Exchange(ref _keyframe, 1);

            /// <summary>The render loop's half of the pacer's contract: consume a keyframe the
            /// viewer or the encoder asked for, at a cadence the pacer decides.</summary>
            public bool PollKeyframe(long nowMs)
            {
                // The pacer can raise the flag by itself. Marking the time only when a keyframe is
                // actually sent lets the pacer space them out.
                if (_host._keyframes.Poll(nowMs)) Interlocked.Exchange(ref _keyframe, 1);
                var send = TakeKeyframe();
                if (send) _host._keyframes.Mark(nowMs);
                return send;
            }

            /// <summary>
            /// Requests the pacer rejects are only logged; accepted ones set the flag, render a
            /// fresh frame and ask the session's encoder (lane first, then primary) for a keyframe.
            /// </summary>
            void AskKeyframe(string why)
            {
                if (!_host.NoteForcedKeyframe(Environment.TickCount64)) { StreamLog.Note(why + " coalesced"); return; }
                Interlocked.Exchange(ref _keyframe, 1);
                // Render a fresh frame so the keyframe does not wait for the panel to change.
                (_lane?.Panel ?? _host._panel).RequestFrame();
                (_lane?.Encoder ?? _host._encoder)?.RequestKeyframe();
                StreamLog.Note(why);
            }

            /// <summary>
            /// Returns -1 before Run has created the peer or after Close has dropped it.
            /// </summary>
            public int SendCode(byte[] annexB, uint timestamp)
            {
                return _peer is null ? -1 : _peer.SendAnnexB(annexB, timestamp);
            }

            /// <summary>
            /// This side offers: it creates the peer, wires its events to the socket and to
            /// diagnostics, and starts the offer. It then reads signalling lines until the socket
            /// ends.
            /// </summary>
            public void Run(NetworkStream socket)
            {
                _socket = socket;
                _peer = new WebRtcPeer(true, null);
                _peer.LocalDescription += (sdp, type) => Guard(() =>
                {
                    if (type == "offer" && sdp.Length > 0) WriteSession(socket, StreamSignal.Line("offer", sdp, null, null));
                });
                _peer.LocalCandidate += (cand, mid) => Guard(() =>
                {
                    if (cand.Length > 0) WriteSession(socket, StreamSignal.Line("candidate", null, cand, mid));
                });
                _peer.StateChanged += state => Guard(() =>
                {
                    _host._diagnostics.NotePeer(state);
                    StreamLog.Note($"peer={state}");
                    // Only state 2 counts as connected; after that, states 3, 4 or 5 close the
                    // socket, which ends the read loop below.
                    Connected = state == 2;
                    if (Connected) _sawPeer = true;
                    if (_sawPeer && state is 3 or 4 or 5)
                    {
                        Connected = false; Admitted = false;
                        var cut = StreamDrop.AfterPicture(state, _host._diagnostics.Snapshot().Sent);
                        if (cut is not null) StreamLog.Note(cut);
                        StreamLog.Note($"session ended peer={state}");
                        try { _socket?.Close(); } catch { }
                    }
                });
                _peer.InputText += text => Guard(() => Deliver(text));
                _peer.PictureLoss += () => Guard(() => { _host._diagnostics.NoteKeyframe(); AskKeyframe("pli"); });
                _peer.ReceiverBitrate += bits => Guard(() =>
                {
                    // The bitrate is clamped to int before it is recorded and applied to the
                    // encoder.
                    var clamped = (int)Math.Min(int.MaxValue, bits);
                    _host._diagnostics.NoteBitrate(clamped);
                    // The lane's own encoder when it has one.
                    (_lane?.Encoder ?? _host._encoder)?.SetBitrate(clamped);
                });
                _peer.StartOffer();
                var local = _peer.ReadLocalDescription();
                // The offer is also written when a local description is already available right
                // after StartOffer.
                if (local.Length > 0) WriteSession(socket, StreamSignal.Line("offer", local, null, null));
                while (true)
                {
                    // Lines may be up to 1 MiB; a longer line or the end of the stream returns
                    // null and ends the run.
                    var line = ReadLine(socket, 1_048_576);
                    if (line is null) break;
                    // Pointer and release input may also arrive over the signalling socket.
                    if (StreamCommand.TryParse(line, out var rel, out _) && rel is { Kind: "pointer" or "release" }) Deliver(line);
                    else if (StreamSignal.TryParse(line, out var kind, out var sdp, out var cand, out var mid, out _))
                    {
                        if (kind == "decoder")
                            StreamLog.Note($"viewer-decoder {mid}" + (sdp.Length > 0 ? $" error={sdp}" : ""));
                        else if (kind == "key")
                            AskKeyframe("viewer-keyframe");
                        else if (kind == "answer" && sdp.Length > 0)
                        {
                            // After the answer, the keyframe flag is set and a frame rendered so
                            // the viewer's first picture can be decoded.
                            _peer!.AcceptAnswer(sdp);
                            Interlocked.Exchange(ref _keyframe, 1);
                            (_lane?.Panel ?? _host._panel).RequestFrame();
                            StreamLog.Note("answer accepted");
                        }
                        else if (kind == "candidate" && cand.Length > 0) _peer!.AddRemoteCandidate(cand, mid);
                    }
                }
            }

            // One socket carries writes from several threads.
            readonly object _write = new();
            /// <summary>
            /// The lock keeps lines from different threads from interleaving; failures are logged,
            /// not thrown.
            /// </summary>
            void WriteSession(NetworkStream socket, string text)
            {
                try
                {
                    var bytes=Encoding.UTF8.GetBytes(text + "\n");
                    lock(_write){socket.Write(bytes,0,bytes.Length);socket.Flush();}
                }
                catch (Exception ex) { StreamLog.Note($"write {ex.GetType().Name}"); }
            }

            // WebRTC raises these events on its own native thread.
            static void Guard(Action work) { try { work(); } catch (Exception ex) { StreamLog.Note($"peer {ex.GetType().Name}"); } }

            /// <summary>
            /// Order: mark closed, drop the peer and socket, release held input on whichever panel
            /// this session drove, then remove and dispose its lane.
            /// </summary>
            public void Close()
            {
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                Connected = false; Admitted = false;
                try { _peer?.Dispose(); } catch { }
                _peer = null;
                try { _socket?.Close(); } catch { }
                _socket = null;
                // Held input must not outlive the peer that started it.
                try { (_lane?.Panel ?? _host._panel).ReleaseHeldInput(); } catch { }
                var lane = _lane;
                _lane = null;
                if (lane is not null)
                {
                    _host.DropLane(lane);
                    lane.Dispose();
                }
            }

            /// <summary>
            /// The bound lane, or null; StopViewer uses it to find a lane's owner.
            /// </summary>
            internal ExtraLane? Lane => _lane;

            /// <summary>
            /// Input goes to the lane's panel when bound, otherwise to the host's primary panel
            /// through DeliverInput.
            /// </summary>
            void Deliver(string text)
            {
                var lane = _lane;
                if (lane is not null) lane.Deliver(text);
                else _host.DeliverInput(text);
            }
        }
    }
}
