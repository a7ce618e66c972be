using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using PanelDoc = InstrumentStudio.Core.Panel.PanelDocument;

namespace Veltevik.Stream;

/// <summary>
/// What one extra lane is built from: the viewer, the document it shows, the requested
/// frame size, the stream size setting and the label shown for it.
/// </summary>
internal readonly record struct LaneSpec(string ViewerId, PanelDoc Document, int Width, int Height,
  string Size, string Label);

/// <summary>
/// One panel drawn, encoded and sent for one viewer, beside the primary stream. Each lane
/// has its own offscreen panel, its own encoder and its own encode thread, and sends its
/// access units through the session it is attached to.
/// </summary>
internal sealed class ExtraLane : IDisposable
{
  private readonly PanelStreamHost _host;
  private PanelStreamHost.Session? _session;
  private Thread? _thread;
  private volatile bool _stop;
  private int _gone;
  private readonly object _gate = new();

  public ExtraLane(PanelStreamHost host, LaneSpec spec)
  {
    _host = host;
    ViewerId = spec.ViewerId;
    // Apply only builds the panel; nothing is encoded until Start opens the encoder.
    Apply(spec);
  }

  public string ViewerId { get; }
  public PanelDoc Document { get; private set; } = new();
  public string Label { get; private set; } = "";
  public OffscreenPanel? Panel { get; private set; }
  public IPanelEncoder? Encoder { get; private set; }
  public int FrameWidth { get; private set; }
  public int FrameHeight { get; private set; }

  public void Attach(PanelStreamHost.Session session) => _session = session;

  public void Apply(LaneSpec spec)
  {
    var target = TabletLayout.ForViewer(spec.Document, ViewerId);
    string size = TabletStreamSize.Normalize(spec.Size);
    var fit = StreamFrame.Of(spec.Width, spec.Height, size,
      target?.DecoderLong ?? 0, target?.DecoderShort ?? 0);
    // A requested size the viewer's decoder cannot take falls back to max-fps.
    if (target is not null && target.DecoderLong > 0 && target.DecoderShort > 0
      && !StreamFrame.Fits(fit.Width, fit.Height, target.DecoderLong, target.DecoderShort))
      size = "max-fps";
    fit = StreamFrame.Of(spec.Width, spec.Height, size, target?.DecoderLong ?? 0, target?.DecoderShort ?? 0);
    Document = spec.Document;
    Label = !string.IsNullOrWhiteSpace(spec.Label) ? spec.Label : (spec.Document.Name ?? "");
    FrameWidth = fit.Width;
    FrameHeight = fit.Height;
    Panel = new OffscreenPanel(spec.Document, null, fit.Width, fit.Height, 30, null, fit.Scale)
    {
      Note = StreamLog.Note,
    };
  }

  public void Start()
  {
    var opened = _host.OpenEncoder(Panel!.Width, Panel.Height);
    Encoder = opened.Encoder;
    if (Encoder is null)
    {
      StreamLog.Note($"lane encoder {opened.Error ?? "unavailable"}");
      return;
    }
    PanelStreamHost.NoteEncoder(1);
    Panel.Start();
    _stop = false;
    _thread = new Thread(Loop) { IsBackground = true, Name = "veltevik-stream-lane" };
    _thread.Start();
  }

  /// <summary>
  /// Switches the lane to another document. When the frame size stays the same, the
  /// document is swapped into the running panel and a keyframe is requested. Otherwise the
  /// loop is stopped, the encoder and panel are released, and the lane starts again at the
  /// new size.
  /// </summary>
  public void Retarget(PanelDoc document, int width, int height, string size, string label)
  {
    var next = new LaneSpec(ViewerId, document, width, height, size ?? "max-resolution",
      label ?? document.Name ?? "");
    var target = TabletLayout.ForViewer(document, ViewerId);
    var fit = StreamFrame.Of(width, height, TabletStreamSize.Normalize(size),
      target?.DecoderLong ?? 0, target?.DecoderShort ?? 0);
    if (fit.Width == Panel!.Width && fit.Height == Panel.Height && Encoder is not null)
    {
      Document = document;
      Label = next.Label;
      Panel.ReplaceDocument(document);
      _session?.ForceKeyframe();
      return;
    }

    lock (_gate)
    {
      _stop = true;
    }
    var encoder = Encoder;
    var panel = Panel;
    Encoder = null;
    if (encoder is not null) PanelStreamHost.NoteEncoder(-1);
    _thread?.Join(TimeSpan.FromSeconds(3));
    try { encoder?.Dispose(); } catch { }
    try { panel?.Dispose(); } catch { }
    _thread = null;
    Apply(next);
    Start();
  }

  /// <summary>Clears the mock state of this lane's panel.</summary>
  public void ClearMock() => Panel!.ClearMock();

  /// <summary>
  /// One command frame from one viewer. It lands on this lane's own panel, because that is the
  /// document the viewer is looking at.
  /// </summary>
  public void Deliver(string text)
  {
    if (!StreamCommand.TryParse(text, out var command, out _) || command is null) return;
    Panel!.PostCommand(command);
  }

  /// <summary>
  /// What this lane shows: the viewer, the label (or the document's name), whether the
  /// session is live, and the frame size.
  /// </summary>
  public TabletFeed Feed() => new(ViewerId,
    !string.IsNullOrWhiteSpace(Label) ? Label : (Document.Name ?? ""),
    _session?.Live == true, FrameWidth, FrameHeight);

  /// <summary>Whether this lane is drawing the given document.</summary>
  public bool Shows(PanelDoc document) => ReferenceEquals(Document, document);

  private void Loop()
  {
    uint rtpTs = 0;
    Nv12Picture? nv12 = null;
    while (!_stop)
    {
      var session = _session;
      var ae = Encoder;
      if (session is not null && !session.Connected)
      { Thread.Sleep(5); continue; }
      if (ae is null || !Panel!.Frames.TryTake(ref nv12) || nv12 is null)
      { Thread.Sleep(5); continue; }
      if (session is not null && session.PollKeyframe(Environment.TickCount64)) ae.RequestKeyframe();
      bool ok;
      EncodedAccessUnit? unit;
      try
      {
        ok = ae.TryEncode(nv12.Nv12, (int)nv12.Width, (int)nv12.Height, out unit, out _);
      }
      finally
      {
        Panel.Recycle(nv12);
      }
      if (!ok) { Thread.Sleep(5); continue; }
      if (unit is not null)
      {
        int err = session?.SendCode(unit.AnnexB, rtpTs) ?? -1;
        if (err >= 0) _host.Diagnostics.NoteSend(0);
        else _host.Diagnostics.NoteSendFailure(err);
        _host.Diagnostics.NoteEncode(0);
        rtpTs += 3000; // 90 kHz at 30 fps.
      }
    }
  }

  public void Dispose()
  {
    // Only the first caller disposes; any later call returns at once.
    if (Interlocked.Exchange(ref _gone, 1) != 0) return;
    _stop = true;
    _thread?.Join(TimeSpan.FromSeconds(3));
    // Release any input the viewer still holds down before the panel goes away.
    try { Panel!.ReleaseHeldInput(); } catch { }
    var encoder = Encoder;
    Encoder = null;
    if (encoder is not null) PanelStreamHost.NoteEncoder(-1);
    try { encoder?.Dispose(); } catch { }
    try { Panel!.Dispose(); } catch { }
  }
}
