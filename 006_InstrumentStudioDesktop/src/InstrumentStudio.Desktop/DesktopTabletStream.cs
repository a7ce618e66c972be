namespace InstrumentStudio.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using Veltevik.Stream;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;

/// <summary>
/// Explicit stream start, not an automatic beacon. The user chooses this Mac/network; other devices see
/// it in discovery and connect. No silent phone pairing.
/// </summary>
public sealed class DesktopTabletStream : ITabletStream
{
    /// <summary>Which viewer the next start is staged for, and the label to show it under. Null viewer follows the open document.</summary>
    public void Aim(string viewerId, string panelName)
    {
        _aimViewer = string.IsNullOrWhiteSpace(viewerId) ? null : viewerId;
        _aimLabel = panelName;
    }

    /// <summary>The open feeds, oldest first, for trays, diagnostics and localization.</summary>
    public IReadOnlyList<TabletFeed> Feeds => _host?.Feeds() ?? Array.Empty<TabletFeed>();

    public bool Shows(string viewerId, PanelDocument document) => _host?.Shows(viewerId, document) ?? false;

    /// <summary>Tear down one device's feed without touching the others. Operator action, Mac-side. (H13)</summary>
    public void StopViewer(string viewerId)
    {
        _host?.StopViewer(viewerId);
    }

    private string? _aimViewer;
    private string? _aimLabel;

    public bool Running => _host?.Listening ?? false;

    public bool SessionOpen => _host?.HasSession ?? false;

    public PanelDocument? StreamingDocument => _host?.StreamingDocument;

    public string Token { get; private set; }
    public int Port { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Pair code for typed entry fallback (H2e). Generated per run; null when stopped.</summary>
    public string? PairCode { get; private set; }

    /// <summary>When the shown pair code lapses, in UTC, for the screen to count down off its last response.</summary>
    public DateTime? CodeExpiresUtc => _host?.Code?.ExpiresUtc;

    /// <summary>One human line from the same counters diagnostics export reads.</summary>
    public string StatusLine
    {
        get
        {
            var diag = _host?.Diagnostics;
            if (diag is null)
                return string.IsNullOrEmpty(LastError) ? "Not started." : "The picture did not start. " + LastError;
            var line = StreamStatus.Line(diag.PeerState, diag.Sent, diag.EncoderError, Running, LastError);
            return diag.ScriptError.Length > 0 ? line + " " + diag.ScriptError : line;
        }
    }

    /// <summary>Whether the viewer has said hello this session (vs only a connected transport).</summary>
    public bool HelloAccepted => _host?.HelloAccepted ?? false;

    /// <summary>Frames actually leaving, measured, not a label saying a stream is running.</summary>
    public bool PictureFlowing
    {
        get
        {
            var diag = _host?.Diagnostics;
            if (!Running || diag is null || diag.EncoderError.Length > 0) return false;
            return diag.PeerState == StreamStatus.PeerConnected || Feeds.Any(f => f.Connected);
        }
    }

    /// <summary>Whether the current pair code has already been used. False when none is held.</summary>
    public bool CodeUsed => _host?.Code?.Used ?? false;

    /// <summary>Allow a returning viewer to recover its feed without retyping code (H13/H15). Null id clears it.</summary>
    public void UseResume(string? viewerId, System.Net.IPAddress? peer)
    {
        _resumeId = viewerId;
        _resumePeer = peer;
    }
    private string? _resumeId;
    private System.Net.IPAddress? _resumePeer;

    /// <summary>
    /// Let an unmatched connection be approved by the operator instead of being refused outright.
    /// The string says how it was decided, for the log; null refuses.
    /// </summary>
    public void UseApproval(Func<string, Func<bool>, string?> approve)
    {
        _approve = approve;
        if (_host != null) _host.Approve = approve;
    }
    private Func<string, Func<bool>, string?>? _approve;

    private PanelStreamHost? _host;

    /// <summary>Hand the latest values to the running host, if any.</summary>
    public void FeedMock(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, object>> batch) => _host?.FeedMock(batch);

    /// <summary>Retire the values the host holds.</summary>
    public void ClearMock() => _host?.ClearMock();

    /// <summary>Fresh pair code (rotated while the port stays open, e.g. after code used or slot free). (H15)</summary>
    public string? RefreshCode()
    {
        if (_host is null) return null;
        PairCode = InstrumentStudio.Core.PanelStream.PairCode.CreateDigits();
        _host.Code = new InstrumentStudio.Core.PanelStream.PairCode(PairCode, DateTime.UtcNow.AddMinutes(2));
        return PairCode;
    }

    /// <summary>
    /// Start streaming a document. A stream already listening is repointed rather than restarted, so
    /// nobody at the viewer loses their connection (H13). Returns an error string, or null on success.
    /// </summary>
    public string? Start(PanelDocument document, int width, int height, string token, int port)
    {
        if ((_host is { Listening: true }) || (_host is { HasSession: true }))
        {
            Token = token;
            _host.Approve = _approve;
            _host.ResumeToken = _resumeId;
            _host.ResumePeer = _resumePeer;
            if (_presetCode != null)
            {
                PairCode = _presetCode;
                _host.Code = new InstrumentStudio.Core.PanelStream.PairCode(PairCode, DateTime.UtcNow.AddMinutes(2));
                _presetCode = null;
            }
            _host.ExpectHello(_aimViewer);
            _host.Stage(_aimViewer, document, width, height, TabletStreamSize.For(TabletLayout.ForViewer(document, _aimViewer)), _aimLabel ?? document.Name);
            LastError = null;
            return null;
        }
        Stop();
        StudioBeacon.YieldPort();
        Token = token;
        Port = port;
        // Keep a preset code if one was given; otherwise a fresh one per start.
        PairCode = _presetCode ?? InstrumentStudio.Core.PanelStream.PairCode.CreateDigits();
        _presetCode = null;
        try
        {
            _host = new PanelStreamHost(document, token, port, null, width, height, TabletStreamSize.For(TabletLayout.ForViewer(document, _aimViewer)), _aimViewer);
            _host.Code = new InstrumentStudio.Core.PanelStream.PairCode(PairCode, DateTime.UtcNow.AddMinutes(2));
            _host.ResumeToken = _resumeId;
            _host.ResumePeer = _resumePeer;
            _host.Approve = _approve;
            LastError = _host.TryStart();
            if (LastError != null)
            {
                _host.Dispose();
                _host = null;
                StudioBeacon.Resume();
            }
            else
            {
                // Announce this Mac on the network (H2e).
                _announce = new InstrumentStudio.Core.Panel.HostAnnouncer(
                    InstrumentStudio.Core.Panel.HostIdentity.DisplayName(),
                    port,
                    () => InstrumentStudio.Core.Panel.TabletLayout.Active(document)?.Address,
                    StreamLog.Note);
                TabletStreams.RaiseHostReady();
            }
            return LastError;
        }
        catch (Exception ex)
        {
            _host?.Dispose();
            _host = null;
            LastError = ex.Message;
            StudioBeacon.Resume();
            return LastError;
        }
    }

    /// <summary>
    /// Hold this pair code for the next Start (pair-code fallback).
    /// </summary>
    public void UsePairCode(string? code) => _presetCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
    private string? _presetCode;

    /// <summary>
    /// Wait for the host to signal that the viewer-side flow has settled, or for the limit to lapse (H13).
    /// </summary>
    public void WaitQuiet(int milliseconds) => _host?.Quiet.Wait(milliseconds);

    private InstrumentStudio.Core.Panel.HostAnnouncer? _announce;

    public void Stop()
    {
        try { _announce?.Dispose(); } catch { }
        _announce = null;
        try { _host?.Dispose(); } catch { }
        _host = null;
        StudioBeacon.Resume();
    }
}
