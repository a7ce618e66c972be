using Avalonia.Controls;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;

namespace SimulationPanel.Desktop;

/// <summary>
/// Decides what the tray's touch-pairing hook does. The tray drives its own panel: no
/// topmost window appears until the device actually asks for a picture, and the picture
/// joins the pairing the window is already showing rather than starting a second one.
/// Managed stand-ins and tests ride <c>TrayPairing.ShowCodeWindow</c> instead, and are
/// left untouched.
/// </summary>
public static class TabletTrayPairing
{
    /// <summary>Serializes three-way begins so one hello never opens two choice windows.</summary>
    static readonly TrayPairGate Gate = new();
    static bool _installed;
    static DispatcherTimer? _watch;
    /// <summary>The stream this module started. Codes are offered off the session's own stream,
    /// which is the only one that bound — so ownership is checked against it.</summary>
    static string? _owned;

    /// <summary>Which viewer the shown code belongs to. The stream's code is one per run, so the
    /// refresh may only replace it for the same tablet.</summary>
    static string? _codeViewer;

    /// <summary>Set when this viewer's broadcast ended for good. A code already up keeps resuming
    /// the tablet that owns it; a second device gets nothing.</summary>
    static int _codesOff;

    /// <summary>
    /// The broadcast has ended, for every socket. A code stays valid for a minute, and the
    /// open window otherwise keeps offering it against a stream that is gone — the window
    /// must close with the stream.
    /// </summary>
    public static void StopOfferingCodes()
    {
        Interlocked.Exchange(ref _codesOff, 1);
        try { if (TabletPairWindow.IsOpen) TabletPairWindow.Dismiss(); }
        catch { }
    }

    /// <summary>Codes may be offered again.</summary>
    public static void AllowCodes() => Interlocked.Exchange(ref _codesOff, 0);

    /// <summary>Notice shown when the device has no panel to receive yet.</summary>
    public const string NoPanelText =
        "Simulation Instruments Studio has not sent a panel to this device yet. Open the " +
        "panel in Simulation Instruments Studio and use Connect Device once; after that " +
        "the device can connect from here.";

    /// <summary>Whether this viewer is actually streaming: one of the current stream's feeds
    /// is connected for it.</summary>
    static bool ViewerStreaming(string viewerId)
    {
        ITabletStream? stream = TabletStreams.Current;
        return stream is not null &&
               stream.Feeds.Any(f => f.Connected &&
                                     string.Equals(f.ViewerId, viewerId, StringComparison.Ordinal));
    }

    /// <summary>What this release did with the hello. The hook returns only a word, so without
    /// this a device sitting at the wrong place showed the owner nothing.</summary>
    static void NoteSession(TrayPairRequest request, ITabletStream? stream, bool live)
    {
        string line = "pair session viewer=" + request.ViewerId + " " +
                      TabletPairPolicy.SessionLine(live, stream?.PictureFlowing ?? false,
                          stream?.HelloAccepted ?? false, stream?.SessionOpen ?? false,
                          stream?.Feeds?.Count ?? 0);
        try { TabletPairWindow.Log?.Invoke(line); } catch { }
    }

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        TrayPairing.Handler = Handle;
        TrayPairing.ShowCodeWindow = ShowCodeWindow;
    }

    /// <summary>The panel this device is saved to: its own memory first, then any saved panel
    /// whose active target is this device. Nothing more is guessed.</summary>
    public static string? PanelFor(string viewerId)
    {
        string? remembered = TabletPanelMemory.Find(viewerId);
        if (remembered is not null) return remembered;
        try
        {
            foreach (string path in AutoLaunchSettings.Load().Panels.Where(File.Exists))
            {
                try
                {
                    var doc = PanelDocumentIO.Load(path);
                    if (string.Equals(TabletLayout.Active(doc)?.ViewerId, viewerId, StringComparison.Ordinal))
                        return path;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>What the picture is. The first answer does the work — hello fires twice per
    /// connection and the viewer retries — and later answers re-read whatever it produced
    /// (or what an earlier run left), because owning the stream is how the gate knows a
    /// later sender is the same device and is let through.</summary>
    static string? Handle(TrayPairRequest request, Func<bool> peerGone)
    {
        ITabletStream? stream = TabletStreams.Current;
        if (stream is null) return "studio";   // managed stand-ins / tests ride the window hook.
        bool live = ViewerStreaming(request.ViewerId);
        NoteSession(request, stream, live);
        if (!TabletPairPolicy.OfferCode(_codesOff != 0, live))
        {
            try { TabletPairWindow.Log?.Invoke("pair code dismissed: " + (live ? "live session" : "shutting down")); }
            catch { }
            return live ? "resume" : "denied";
        }
        // One attempt at a time — a hello, its retry, and a result sent twice would
        // otherwise each build a window.
        if (!Gate.TryOpen(out long attempt)) return "busy";
        bool accepted = false;
        try
        {
            var tier = StudioLicense.Current();
            string? panel = PanelFor(request.ViewerId);
            bool trusted = TabletTrust.IsTrusted(request.ViewerId, tier);
            bool inSession = TabletTrust.InSession(request.ViewerId);

            var decision = TabletPairPolicy.Decide(
                entry: TabletPairPolicy.Entry.TrayAutomatic,
                tier: tier,
                trusted: trusted,
                resume: request.Resume || inSession,
                ask: false,
                havePanel: panel is not null,
                panelIsPlaceholder: inSession);   // the screen already shown

            if (!decision.ShowWindow && !decision.Silent)
            {
                // No window is opened; the owner is told plainly that no panel has been sent.
                Dispatcher.UIThread.Post(() => TabletPairWindow.ShowNotice(request.Name, NoPanelText));
                return decision.Reply;
            }

            PanelDocument? prepared = null;
            string? code = null, openPath = null, openNote = null;
            bool pickAfterCode = false;

            // A fresh handoff gets its window immediately, while the viewer is still
            // retrying. Resume and refresh stay silent.
            bool openNow = decision.ShowWindow && (!decision.Silent ||
                                                   !stream.SessionOpen || !request.Resume);
            if (openNow)
            {
                code = PairCode.CreateDigits();
                ShowCodeNow(request, code, decision.BasicNote);
                // A window that opened for any reason leaves silence behind: once a window
                // is up the device must be able to identify itself normally.
                if (decision.Silent) decision = decision with { Silent = false };
            }

            if (!decision.Silent)
            {
                // What the tray's own window offers on a first connect.
                if (code is null) code = PairCode.CreateDigits();
                prepared = Placeholder(request);
                pickAfterCode = true;
            }
            else if (decision.PickPanel)
            {
                // Basic: the stream needs a panel document, so it starts on a placeholder;
                // the choice swaps the document in mid-flight.
                if (code is null) code = PairCode.CreateDigits();
                prepared = Placeholder(request);
                pickAfterCode = true;
            }

            var started = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            PanelDocument? document = prepared;
            string? ownedBefore = _owned;
            string? prefixedPath = openPath;
            string? prefixedNote = openNote;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { started.TrySetResult(StartStream(stream, request, panel!, document, prefixedPath, prefixedNote, attempt, decision, code, pickAfterCode)); }
                catch (Exception e) { started.TrySetResult(e.Message); }
            });
            if (!started.Task.Wait(TimeSpan.FromSeconds(30)) || started.Task.Result is not null)
            {
                // A stream that started after the refusal would be invisible to the viewer,
                // so the owned stream is stopped and the reason shown.
                string? why = started.Task.IsCompleted ? started.Task.Result : "Simulation Instruments Studio did not start the stream in time.";
                Dispatcher.UIThread.Post(() =>
                {
                    string? owned = _owned;
                    if (owned is not null && owned != ownedBefore && stream.Token == owned)
                    {
                        stream.UseApproval(null);
                        stream.UseResume(null, null);
                        stream.Stop();
                    }
                    TabletPairWindow.ShowNotice(request.Name,
                        "The picture did not start. " + why);
                });
                return "nostart";
            }

            accepted = true;
            // A window opened for this attempt that has since closed is shown again.
            if (openNow && !TabletPairWindow.IsOpen)
                ShowCodeNow(request, code ?? stream.PairCode ?? "", decision.BasicNote);
            // A window that opened replies "code"; otherwise the decision's own reply.
            return openNow ? "code" : decision.Reply;
        }
        finally
        {
            if (!accepted) Gate.Close(attempt);
        }
    }

    static void ShowCodeNow(TrayPairRequest request, string code, bool basicNote)
    {
        if (string.IsNullOrEmpty(code)) return;
        if (Dispatcher.UIThread.CheckAccess()) Present();
        else Dispatcher.UIThread.Invoke(Present);

        void Present()
        {
            TabletPairWindow.PairingViewer = request.ViewerId;
            if (TabletPairWindow.IsOpen) { TabletPairWindow.SetCode(code); TabletPairWindow.BringForward(); return; }
            TabletPairWindow.Open(new TabletPairPrompt
            {
                ViewerId = request.ViewerId,
                TabletName = string.IsNullOrWhiteSpace(request.Name) ? "Tablet" : request.Name,
                Code = code,
                Computer = HostIdentity.DisplayName(),
                Network = TabletPairCopy.ThisNetwork(),
                BasicNote = basicNote,
            }, () => { }, () => { });
            TabletPairWindow.BringForward();
        }
    }

    /// <summary>The screen a fresh stream is given before a panel exists: on the device's
    /// own size, with the single tablet target already aimed.</summary>
    static PanelDocument Placeholder(TrayPairRequest request)
    {
        var doc = new PanelDocument { Name = "New panel", Author = "Simulation Instruments" };
        doc.Tablets = new List<TabletTarget>();
        var s = request.Screen;
        if (s is not null && s.HasSize)
        {
            var stub = TabletLayout.FromSight(s.ToSight(request.ViewerId, request.Name));
            doc.Tablets.Add(stub);
            doc.ActiveTabletId = stub.Id;
            doc.Display.Placement = "tablet";
            doc.Display.Width = stub.Width;
            doc.Display.Height = stub.Height;
        }
        return doc;
    }

    /// <summary>The panel the device is handed, read and prepared off the UI thread: the
    /// answer is awaited there and the reply has to go back first.</summary>
    readonly record struct PanelPick(PanelDocument? Document, string? Code, string? Path, string? Note, string? Error);

    /// <summary>Basic's panel step: the choice window offers the saved panels and a blank
    /// one, and the chosen panel is prepared for this device.</summary>
    static PanelPick ChoosePanel(TrayPairRequest request, TabletPairPolicy.Decision decision, Func<bool> peerGone)
    {
        var offers = TabletPanelChoice.Offers(SavedPanels(), request.Screen?.HasSize == true);
        var outcome = TabletPanelChoiceWindow.Wait(request.Name, offers, peerGone, TrayPairing.AskFor);
        if (outcome.TimedOut) return new(null, null, null, null, "timeout");
        var chosen = outcome.Offer;
        if (chosen is null) return new(null, null, null, null, "denied");

        string code = PairCode.CreateDigits();
        try
        {
            PanelDocument doc;
            string? keepAt = null, openNote = null;
            bool canSave = StudioLicense.CanSavePanel(StudioLicense.Current());
            if (chosen.Blank)
            {
                var screen = request.Screen;
                if (screen is null || !screen.HasSize) return new(null, null, null, null, "nopanel");
                doc = TabletPanelChoice.Blank(request.Name, request.ViewerId, screen);
                // Saving is the paid part — it needs Builder ($4/month or $39/year) — so the
                // window says what this one will do instead of asking.
                if (!canSave)
                    openNote = "New panel. Basic is free for sim pilots: arrange and launch it " +
                               "any time. Saving needs Builder ($4/month or $39/year) (Account > Studio tier on this computer).";
            }
            else
            {
                doc = PanelDocumentIO.Load(chosen.Key);
                TabletPanelChoice.Assign(doc, request.ViewerId, request.Name, request.Screen);
                keepAt = chosen.Key;
            }

            var prepared = TrayPairTarget.Prepare(doc, request.ViewerId, request.Name, request.Screen, out _);
            if (prepared is not null) return new(null, null, null, null, prepared);

            if (canSave)
            {
                if (keepAt is null) keepAt = TabletPanelChoice.Save(doc, canSave, PanelsFolder.Current());
                else PanelDocumentIO.Save(keepAt, doc);   // a saved panel keeps layout, aim, and window size
            }
            if (keepAt is not null) TabletPanelMemory.Remember(request.ViewerId, keepAt);

            // Remembered only when the reported screen is a windowed size.
            if (request.Screen is { HasSize: true } live && TabletUsableSize.IsWindowed(live.ToSight(request.ViewerId, request.Name)))
                TabletUsableSize.Remember(live.ToSight(request.ViewerId, request.Name));

            return new(doc, code, keepAt, openNote, null);
        }
        catch (Exception e)
        {
            return new(null, null, null, null, e.Message);
        }
    }

    /// <summary>Saved panels listed by the panel catalog of the current panels folder.</summary>
    static IEnumerable<(string Path, string Name)> SavedPanels()
    {
        foreach (var entry in PanelCatalog.List(PanelsFolder.Current()))
            yield return (entry.Path, entry.Name);
    }

    /// <summary>Hands the prepared screen to the editor's own window: the thing being
    /// arranged, sized, and placed is the same surface that does everything else.
    /// <paramref name="keepAt"/> comes along so saving writes back to the picked file
    /// instead of the default spot.</summary>
    static void OpenInStudio(PanelDocument doc, string? keepAt, string? openNote)
    {
        var window = PanelShell.OpenDesigner();
        var designer = PanelShell.FindView(window);
        // Prepared, not bare: this panel is arranged toward a device,
        // so later edits keep it in step with the picture it drives.
        designer?.ShowPrepared(doc, keepAt, openNote);
        window.Activate();
    }

    /// <summary>Builds the prepared screen, sizes it for the device, and starts the
    /// stream aimed at the viewer using its pair code. Owned by the tray, not the open
    /// editor window.</summary>
    static string? StartStream(ITabletStream stream,
                               TrayPairRequest request,
                               string panel,
                               PanelDocument? prepared,
                               string? preparedPath,
                               string? preparedNote,
                               long attempt,
                               TabletPairPolicy.Decision decision,
                               string? presetCode,
                               bool pickAfterCode = false)
    {
        PanelDocument? doc;
        if (prepared is not null) doc = prepared;
        else
        {
            try { doc = PanelDocumentIO.Load(panel); }
            catch (Exception e) { return "Could not read " + Path.GetFileName(panel!) + ": " + e.Message; }
        }

        string? refusal = TrayPairTarget.Prepare(doc!, request.ViewerId, request.Name, request.Screen, out var target);
        if (refusal is not null || target is null) return refusal ?? TrayPairTarget.UnknownSize(request.Name);

        // A prepared screen that needs no pick opens in the editor right away.
        if (prepared is not null && !pickAfterCode)
            TabletPairWindow.OnUi(() => OpenInStudio(doc, preparedPath, preparedNote));

        // Resuming without asking is only on the silent path.
        if (decision.Silent) stream.UseResume(request.ViewerId, request.Peer);
        else stream.UseResume(null, null);

        stream.UseApproval((kind, peerGone) => AcceptCode(stream, request, kind, peerGone, pickAfterCode, target.Width, target.Height));

        // The code the device pairs with must be the one the window shows.
        if (!string.IsNullOrEmpty(presetCode)) stream.UsePairCode(presetCode!);
        // Wired by name before the stream starts.
        stream.Aim(request.ViewerId, doc.Name);
        string token = TabletStreams.NewToken();
        string? error = stream.Start(doc, target.Width, target.Height, token, 9740);
        if (error is not null) return error;
        _owned = token;
        if (decision.Silent) Watch(stream, request, attempt, token, window: false);
        // A window already up takes the stream's own code and actions.
        else if (TabletPairWindow.IsOpen) { TabletPairWindow.OnUi(() => RefreshShown(stream, attempt)); Watch(stream, request, attempt, token, window: true); }
        else
        {
            // No window yet: open one with the code the stream is now serving.
            var prompt = new TabletPairPrompt
            {
                ViewerId = request.ViewerId,
                TabletName = request.Name,
                Code = stream.PairCode ?? "",
                Computer = HostIdentity.DisplayName(),
                Network = TabletPairCopy.ThisNetwork(),
                BasicNote = decision.BasicNote,
            };
            TabletPairWindow.OnUi(() =>
            {
                TabletPairWindow.Open(prompt, () => StopStream(stream, attempt, null),
                    () =>
                    {
                        string? again = stream.RefreshCode();
                        if (again is null) TabletPairWindow.SetStatus("A device is already connected, so the code stays.");
                        else TabletPairWindow.SetCode(again);
                    });
            });
            Watch(stream, request, attempt, token, window: true);
        }
        return null;
    }

    /// <summary>The live window's code belongs to the stream, and so do its stop and
    /// refresh actions.</summary>
    static void RefreshShown(ITabletStream stream, long attempt)
    {
        TabletPairWindow.SetCode(stream.PairCode ?? "");
        TabletPairWindow.SetActions(() => StopStream(stream, attempt, null),
            () =>
            {
                string? again = stream.RefreshCode();
                if (again is null) TabletPairWindow.SetStatus("A device is already connected, so the code stays.");
                else TabletPairWindow.SetCode(again);
            });
    }

    /// <summary>Validates what the device sent and, once admitted, hands it its panel and
    /// records trust for the session.</summary>
    static string? AcceptCode(ITabletStream stream, TrayPairRequest request, string kind,
                              Func<bool> peerGone, bool ask, int width, int height)
    {
        // 1. A resume or a viewer already streaming is let through as it is.
        if (kind == "resume") return null;
        if (ViewerStreaming(request.ViewerId)) return null;
        // 2. Whether the open window was refused decides the admission.
        bool cleanSlate = TabletPairWindow.IsOpen &&
                          TabletPairWindow.OnUi<bool>(() => TabletPairWindow.Refused);
        string? code = PairPrompt.Admit(kind, cleanSlate);
        if (code is not null || kind != "code") return code;
        // 3. Panel choice is part of accepting the code or trust, not part of the viewer.
        string? remembered = PanelFor(request.ViewerId);
        var tier = StudioLicense.Current();
        if (ask)
        {
            var pick = ChoosePanel(request, default, () => false);
            if (pick.Error is not null || pick.Document is null) return pick.Error ?? "denied";
            int w = pick.Document.Display.Width ?? width, h = pick.Document.Display.Height ?? height;
            stream.Aim(request.ViewerId, pick.Document.Name);
            stream.Start(pick.Document, w, h, stream.Token ?? "", stream.Port > 0 ? stream.Port : 9740);
            TabletPairWindow.OnUi(() => OpenInStudio(pick.Document, pick.Path, pick.Note));
        }
        else if (remembered is not null)
        {
            try
            {
                var doc = PanelDocumentIO.Load(remembered);
                string? fit = TrayPairTarget.Prepare(doc, request.ViewerId, request.Name, request.Screen, out var adjusted);
                if (fit is not null || adjusted is null) return fit ?? TrayPairTarget.UnknownSize(request.Name);
                stream.Aim(request.ViewerId, doc.Name);
                stream.Start(doc, adjusted.Width, adjusted.Height, stream.Token ?? "", stream.Port > 0 ? stream.Port : 9740);
                TabletPairWindow.OnUi(() => OpenInStudio(doc, remembered, null));
            }
            catch (Exception e) { return e.Message; }
        }
        // 4. Trust is granted only when the tier can remember it; otherwise ask again
        //    on that session's next connection.
        if (TabletPairPolicy.Remembers(tier)) TabletTrust.Grant(request.ViewerId, tier);
        TabletTrust.NoteSession(request.ViewerId);
        TabletPairWindow.OnUi(() => { if (TabletPairWindow.IsOpen) TabletPairWindow.Completed(); });
        return null;
    }

    /// <summary>Shows the connect window for a device that already sent a request, reusing
    /// the live code for the same tablet and refreshing it otherwise.</summary>
    static void ShowCodeWindow(TrayPairRequest request)
    {
        ITabletStream? stream = TabletStreams.Current;
        bool live = ViewerStreaming(request.ViewerId);
        NoteSession(request, stream, live);
        if (!TabletPairPolicy.OfferCode(_codesOff != 0, live))
        {
            try { TabletPairWindow.Log?.Invoke("pair code dismissed: " + (live ? "live session" : "shutting down")); }
            catch { }
            return;
        }
        string? code = stream?.PairCode;
        // Reuse only for the same tablet and an unused code; otherwise refresh it.
        if (!string.Equals(_codeViewer, request.ViewerId, StringComparison.Ordinal) ||
            (stream?.CodeUsed ?? false) || string.IsNullOrEmpty(code))
        {
            code = stream?.RefreshCode();
            _codeViewer = request.ViewerId;
        }

        bool ask = true;
        stream?.UseApproval((kind, peerGone) => AcceptCode(stream, request, kind, peerGone, ask, 0, 0));

        if (string.IsNullOrEmpty(code))
        {
            // No code from the stream: a new one is made and handed to the stream, so the
            // screen is valid the moment it is shown.
            code = PairCode.CreateDigits();
            stream?.UsePairCode(code);
        }

        // The note is shown when the tier does not remember trusted devices.
        var tier = StudioLicense.Current();
        if (Dispatcher.UIThread.CheckAccess()) Present();
        else Dispatcher.UIThread.Invoke(Present);

        void Present()
        {
            if (TabletPairWindow.IsOpen) { TabletPairWindow.SetCode(code); TabletPairWindow.BringForward(); return; }
            TabletPairWindow.Open(new TabletPairPrompt
            {
                ViewerId = request.ViewerId,
                TabletName = string.IsNullOrWhiteSpace(request.Name) ? "Tablet" : request.Name,
                Code = code,
                Computer = HostIdentity.DisplayName(),
                Network = TabletPairCopy.ThisNetwork(),
                BasicNote = !TabletPairPolicy.Remembers(tier),
            }, () =>
            {
                // The window closed without a completion: the policy decides whether
                // the stream is stopped.
                var tablet = stream;
                bool viewing = tablet is not null &&
                               tablet.Feeds.Any(f => f.Connected);
                if (TrayPairing.StopOnDialogClose(tablet?.HelloAccepted ?? false, viewing))
                    tablet?.Stop();
            }, () =>
            {
                string? fresh = stream?.RefreshCode();
                if (fresh is null)
                    TabletPairWindow.SetStatus(
                        "A device is already connected, so the code stays.");
                else TabletPairWindow.SetCode(fresh);
            });
            TabletPairWindow.BringForward();
        }
    }

    /// <summary>Follows the stream once a second and reports in the window. The picture
    /// reaching this viewer completes the window; a stream replaced or stopped ends the
    /// watch; a quiet viewer or an expired, unused code stops the stream.</summary>
    static void Watch(ITabletStream stream, TrayPairRequest request, long attempt, string token, bool window)
    {
        bool flowed = false;
        DateTime quietSince = default;
        if (window)
        {
            // Once its window closes (the pairing finished, or its owner closed it), the windows
            // opened later belong to others.
            Action<string>? gone = null;
            gone = code => { if (code.Length > 0) return; window = false; TabletPairWindow.CodeAnnounced -= gone; };
            TabletPairWindow.CodeAnnounced += gone;
        }
        _watch?.Stop();
        // DispatcherTimer leaves an unhandled Tick to the UI thread's last-chance
        // handler, so every tick is contained and appears in the trace instead.
        _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _watch.Tick += (_, _) => PeriodicTrace.Run("pair-watch", () =>
        {
            // A closed gate before the picture flowed means this session is over.
            if (!flowed && !Gate.IsCurrent(attempt)) { _watch?.Stop(); return; }
            if (window)
            {
                var expires = stream.CodeExpiresUtc;
                if (expires.HasValue && !flowed)
                {
                    int left = Math.Max(0, (int)Math.Ceiling((expires.Value - DateTime.UtcNow).TotalSeconds));
                    TabletPairWindow.SetStatus(left == 0
                        ? "The code has expired."
                        : "Expires in " + left / 60 + ":" + (left % 60).ToString("00") + ".");
                }
            }
            // Another start owns the stream now, and a stale close here must not stop
            // that session's stream underneath it.
            if (stream.Token != token)
            {
                Gate.Close(attempt);
                _watch?.Stop();
                if (window) TabletPairWindow.Completed("replaced");
                return;
            }
            if (!stream.Running)
            {
                Gate.Close(attempt);
                _watch?.Stop();
                if (window) TabletPairWindow.ShowNotice(request.Name, "The stream stopped.");
                return;
            }
            bool viewing = TabletPairPolicy.PictureIsThisViewer(
                request.ViewerId, stream.Feeds.Select(f => (f.ViewerId, f.Connected)));
            if (viewing)
            {
                quietSince = default;
                if (!flowed)
                {
                    flowed = true;
                    if (window) TabletPairWindow.Completed("picture " + request.ViewerId);
                    Gate.Close(attempt);
                }
            }
            else if (flowed)
            {
                // The picture stopped reaching this viewer; whether anyone else is still
                // connected decides what is released after five quiet seconds.
                bool someone = stream.Feeds.Any(f => f.Connected &&
                    !string.Equals(f.ViewerId, request.ViewerId, StringComparison.Ordinal));
                string quiet = StreamQuiet.Action(viewing, someone);
                if (quiet == "keep") { quietSince = default; return; }
                if (quietSince == default) { quietSince = DateTime.UtcNow; return; }
                if (DateTime.UtcNow - quietSince > TimeSpan.FromSeconds(5))
                {
                    // Only this viewer's feed is released; anyone else still viewing
                    // keeps the broadcast and its pair code running.
                    if (quiet == "stop-this") stream.StopViewer(request.ViewerId);
                    else
                    {
                        _watch?.Stop();
                        stream.UseApproval(null);
                        stream.UseResume(null, null);
                        stream.WaitQuiet(400);
                        stream.Stop();
                    }
                }
            }
            else if (window && !stream.HelloAccepted && !stream.PictureFlowing && !stream.SessionOpen)
            {
                // Nothing connected: the stream is stopped ten seconds after the code expired.
                var expires = stream.CodeExpiresUtc;
                if (expires.HasValue && DateTime.UtcNow > expires.Value + TimeSpan.FromSeconds(10))
                    StopStream(stream, attempt, "The code expired before the device connected.");
            }
        });
        _watch.Start();
    }

    /// <summary>Stops a stream only while it is still the session's own: a second device's
    /// stop must not take down another flow that reused the same port.</summary>
    static void StopStream(ITabletStream stream, long attempt, string? message)
    {
        if (!Gate.IsCurrent(attempt)) return;   // a newer session already owns this
        string? owned = _owned;
        if (owned is not null && stream.Token != owned) { Gate.Close(attempt); _watch?.Stop(); return; }
        Gate.Close(attempt);
        _watch?.Stop();
        stream.UseApproval(null);
        stream.UseResume(null, null);
        stream.WaitQuiet(400);
        stream.Stop();
        if (message is not null) TabletPairWindow.ShowNotice("Pairing", message);
        else if (TabletPairWindow.IsOpen) TabletPairWindow.Completed();
    }

    public static string Spaced(string code) => TabletPairCopy.Spaced(code);
}
