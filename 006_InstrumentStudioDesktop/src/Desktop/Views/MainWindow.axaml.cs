/*
 * Handles part of the main window's behaviour: offering the simulator plugin when the simulator
 * runs but sends no data, launching an instrument folder in VS Code, keeping the run/stop buttons
 * in step with the view model, and showing help and notice dialogs. The launch path checks the
 * folder, finds VS Code, may show the workspace-trust note, offers the Lua extension and then the
 * bundled Studio extension, and only then starts the debug hub, clears the tell file and opens the
 * folder. Modal dialogs built in code (ShowNotice, AskYesNo, SharedVsCodeNote) carry every
 * question and message. The settings key "vscodeTrustNoteHidden" links the launch check to the
 * tick saved by the trust note.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Debug;
using InstrumentStudio.Core.App;
using InstrumentStudio.Desktop.ViewModels;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    // XDPS — auto offer (v1.2.91): with X-Plane running and the
    // data not arriving for a couple of seconds, offer the plugin
    // download automatically (once per session).
    private void CheckPluginConnect()
    {
        // Once the offer has been made it is never repeated, because the flag below is set before
        // the dialog opens.
        if (_pluginOffered) return;
        // Data arriving resets the silence count, so only consecutive failed checks add up.
        if (_vm.XPlaneConnected) { _xpFailedChecks = 0; return; }
        if (!XPlanePluginInstaller.XPlaneRunning())
        {
            // The count also restarts while the simulator is closed, so silence before it starts
            // never counts towards the offer.
            _xpFailedChecks = 0;
            return;   // X-Plane not running: the notice waits
        }
        // The sixth consecutive silent check is the first to pass; checks one to five return here.
        if (++_xpFailedChecks < 6) return;   // ~3 s of silence
        _pluginOffered = true;
        // The dialog is told whether the installed plugin reports State.Newer against the bundled
        // copy under the current simulator root.
        var result = PluginDialog.RunningButSilent(
            XPlanePluginInstaller.Check(
                CurrentXPlaneRoot, XPlanePluginInstaller.BundledPath()).State == XPlanePluginInstaller.State.Newer);
        ShowPluginWindow(result);
    }

    /// <summary>
    /// Load in VS Code: start the debug hub, clear the tell file, open the
    /// instrument folder in VS Code.
    /// </summary>

    private void OnDebugInVsCode(object sender, RoutedEventArgs e) { OnLoadInVsCode(_vm.LoadedPath); }

    /// <summary>
    /// Runs the launch path in order: validate the folder, find VS Code, trust note, extensions,
    /// debug hub, tell file, open. Each failure shows a notice and stops before VS Code is opened.
    /// </summary>
    private async void OnLoadInVsCode(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowNotice("Load in VS Code", "Open an instrument folder first.");
            return;
        }
        // A source folder must exist and hold logic.lua; a package file path fails the directory
        // test and gets the same message.
        if (!Directory.Exists(path) || !File.Exists(Path.Combine(path, "logic.lua")))
        {
            await ShowNotice("Load in VS Code",
                "Load in VS Code needs an instrument folder (one with logic.lua). "
                + "Packages (.siff / .sisx) are not source folders.");
            return;
        }
        var code = VsCodeLauncher.FindCode();
        if (code is null)
        {
            await ShowNotice("VS Code not found",
                "VS Code was not found. Install it from https://code.visualstudio.com (with "
                + "\"Add to PATH\"), then try again.");
            return;
        }
        try
        {
            // The trust note is shown before launch unless the saved setting marks it hidden.
            if (!VsCodeTrustNote.IsHidden(VeltevikSettings.GetString("vscodeTrustNoteHidden")))
                await ShowVsCodeTrustNote(beforeLaunch: true);
            // The result of the Studio extension check is not used here, so a declined or failed
            // install still goes on to open the folder.
            await EnsureExtensions(code);
            // The debug hub is started before the folder opens, so it is already running when the
            // editor side looks for it.
            LuaDebugHub.Start();
            // Clear the tell file so Studio's readers see nothing requested.
            StudioPathFile.Write(null);
            VsCodeLauncher.OpenInstrument(code, path);
            StatusText.Text = "Opened in VS Code: " + path;
        }
        catch (Exception ex)
        {
            await ShowNotice("Load in VS Code",
                "Could not start VS Code (" + code + "): " + ex.Message);
        }
    }

    /// <summary>
    /// Before the first launch, make sure both VS Code extensions are there: the Lua extension (the
    /// breakpoint gutter needs it) and the bundled Studio extension. Each offer is asked once to the
    /// user, not silently.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureExtensions(string code)
    {
        StatusText.Text = "Checking VS Code extensions…";
        var extensions = await VsCodeLauncher.InstalledExtensionsAsync(code);
        // A null list (the listing failed) counts as not missing, so no Lua offer is made in that
        // case.
        var luaMissing = extensions is not null && !extensions.Contains("sumneko.lua");
        if (luaMissing && await AskYesNo("Lua extension",
                "The Lua extension (sumneko.lua) is not installed in VS Code. It adds completion and "
                + "error checking for instrument logic. Install it now?"))
        {
            StatusText.Text = "Installing sumneko.lua…";
            var err = await VsCodeLauncher.InstallByIdAsync(code, "sumneko.lua");
            // An install failure only shows a notice; the Studio extension check still runs
            // afterwards.
            if (err is not null)
                await ShowNotice("Lua extension", "Installing sumneko.lua failed: " + err);
        }
        await EnsureExtension(code);
    }

    /// <summary>
    /// The Studio extension must be installed and current before a launch: a named,
    /// user-confirmed update when the bundled one is newer, an offer when it's missing.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureExtension(string code)
    {
        StatusText.Text = "Checking the Studio extension in VS Code…";
        Version? installed;
        try { installed = await VsCodeLauncher.InstalledVersionAsync(code); }
        catch { installed = null; }   // listing failed → treat as missing
        var bundled = VsCodeLauncher.BundledVsix();
        if (bundled is null)
        {
            // With no bundled .vsix there is nothing to compare, so any installed version is
            // accepted as it stands.
            if (installed is not null) return true;   // up to date, or an unknown install we keep
            await ShowNotice("Studio extension missing",
                "The Studio extension (peldalor.veltevik-lua) is not installed in VS Code, and this "
                + "Studio build does not ship its .vsix.");
            return false;
        }
        // Example: installed 1.4.0 and bundled 1.3.0 returns true at once; installed 1.2.0 falls
        // through to the update question.
        if (installed is not null && installed >= bundled.Value.Version) return true;
        // The update wording adds a reload hint only when a process named "Code" is running.
        var what = installed is null
            ? $"The Studio extension is not installed in VS Code. Install version "
                + $"{bundled.Value.Version}, which ships with Studio?"
            : $"VS Code has Studio extension {installed}; this Studio build ships "
                + $"{bundled.Value.Version}. Update it?"
                + (VsCodeRunning() ? " VS Code is open, so reload its window afterwards "
                    + "(Developer: Reload Window)." : "");
        if (!await AskYesNo("Studio extension", what))
            return installed is not null;   // declined: the old extension stays
        StatusText.Text = "Installing the Studio extension…";
        var error = await VsCodeLauncher.InstallAsync(code, bundled.Value.Path);
        if (error is not null)
        {
            await ShowNotice("Studio extension", "Installing the extension failed: " + error);
            return installed is not null;
        }
        // After a successful install into a running editor, a reload is requested for the new
        // version; the restart notice is shown only when an older version was replaced.
        if (VsCodeRunning())
        {
            VsCodeLauncher.RequestReload(bundled.Value.Version);
            if (installed is not null)
                await ShowNotice("Studio extension", VsCodeLauncher.RestartNotice(installed, bundled.Value.Version));
        }
        return true;
    }

    private static bool VsCodeRunning()
    {
        // Any failure while listing processes is reported as not running, which only drops the
        // reload hint and reload request.
        try { return System.Diagnostics.Process.GetProcessesByName("Code").Length > 0; }
        catch { return false; }
    }

    private async System.Threading.Tasks.Task<bool> AskYesNo(string title, string text)
    {
        // A modal question built in code; it returns true only when OK was clicked.
        var dlg = new Window
        {
            Title = title, Width = ShortHeight, Height = 180, CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // Stays false for "Not now" and for closing the window by its frame, so both count as no.
        var result = false;
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        var no = new Button { Content = "Not now", MinWidth = 90 };
        no.Click += (_, _) => dlg.Close();
        row.Children.Add(no);
        var yes = new Button { Content = "OK", MinWidth = 90, IsDefault = true };
        yes.Click += (_, _) => { result = true; dlg.Close(); };
        row.Children.Add(yes);
        panel.Children.Add(row);
        dlg.Content = panel;
        // The dialog's own result is ignored; the answer comes from the captured flag set by the
        // OK handler.
        await dlg.ShowDialog<bool?>(this);
        return result;
    }

    private void StartRunStateWatch()
    {
        // The timer is created once and reused, so repeated Run/Stop/Restart clicks never stack
        // extra timers.
        if (_runStateTimer is null)
        {
            _runStateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _runStateTimer.Tick += delegate { UpdateRunState(); };
            _runStateTimer.Start();
        }
        // Refreshes right away so the buttons change without waiting for the first 250 ms tick.
        UpdateRunState();
    }

    private void UpdateRunState()
    {
        var hasInstrument = _vm.HasInstrument;
        var running = _vm.IsRunning;
        // Run shows only for a loaded instrument that is not running; Stop and Restart show only
        // while running.
        RunButton.IsVisible = hasInstrument && !running;
        StopButton.IsVisible = running;
        RestartButton.IsVisible = running;
        DebugVsCodeButton.IsVisible = hasInstrument;
        DebugVsCodeButton.IsEnabled = true;
        // The label reflects whether a debug client is connected to the hub on each tick.
        DebugVsCodeButton.Content = LuaDebugHub.IsClientConnected ? "VS Code attached" : "Load in VS Code";
        RunStateText.Text = !hasInstrument ? "" : running ? "Running" : "Idle";
        // The status bar is written only when the view model's status changes, so messages set
        // directly on StatusText, such as "Opened in VS Code", stay until the next real status
        // change.
        if (_vm.Status != _lastStatus)
        {
            _lastStatus = _vm.Status;
            StatusText.Text = _vm.Status;
        }
    }

    private void OnRunInstrument(object sender, RoutedEventArgs e)
    {
        // Each run control asks the view model to act, then makes sure the 250 ms watch is running
        // to track the new state.
        _vm.Run();
        StartRunStateWatch();
    }

    private void OnStopInstrument(object sender, RoutedEventArgs e)
    {
        _vm.Stop();
        StartRunStateWatch();
    }

    private void OnRestartInstrument(object sender, RoutedEventArgs e)
    {
        _vm.Restart();
        StartRunStateWatch();
    }

    /// <summary>
    /// A modal message with a single OK button that is both default and cancel, so Enter and Escape
    /// both close it.
    /// </summary>
    private async System.Threading.Tasks.Task ShowNotice(string title, string text)
    {
        var dlg = new Window
        {
            Title = title,
            Width = ShortHeight,
            Height = 150,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var ok = new Button { Content = "OK", MinWidth = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        ok.Click += delegate { dlg.Close(); };
        panel.Children.Add(ok);
        dlg.Content = panel;
        await dlg.ShowDialog<bool?>(this);
    }

    /// <summary>
    /// Shown from setup with beforeLaunch false, so only the first, informational dialog appears
    /// and no hide tick is offered.
    /// </summary>
    private void OnVsCodeSetup(object sender, RoutedEventArgs e) { ShowVsCodeTrustNote(beforeLaunch: false); }

    // Studio Help; links open the default browser.

    private static Control HelpLinks(IEnumerable<StudioHelp.Link> links)
    {
        // One button per link, wrapping onto new rows; the tooltip shows the target and a click
        // hands it to OpenUrl.
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var link in links)
        {
            var b = new Button { Content = link.Title + "…", Margin = new Thickness(0, 0, 6, 6), FontSize = 12 };
            ToolTip.SetTip(b, link.Url);
            b.Click += (_, _) => OpenUrl(link.Url);
            row.Children.Add(b);
        }
        return row;
    }

    private void OnTroubleshooting(object sender, RoutedEventArgs e)
    {
        var section = StudioHelp.Troubleshooting;
        var dlg = new Window
        {
            Title = "Troubleshooting",
            Width = ShortHeight,
            Height = 560,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 8 };
        foreach (var step in section.Steps)
            panel.Children.Add(new SelectableTextBlock { Text = step, TextWrapping = TextWrapping.Wrap });
        // A section without links gets an empty collection, giving an empty row instead of a null
        // failure.
        panel.Children.Add(HelpLinks(section.Links ?? []));
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += delegate { dlg.Close(); };
        panel.Children.Add(close);
        dlg.Content = new ScrollViewer { Content = panel };
        // Opened without waiting (non-modal), so the help can stay open beside the main window.
        dlg.Show(this);
    }

    private void OnOnlineTroubleshooting(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://vendor.example/hardware/#nice-troubleshooting");
    }

    private void OnUsingStudio(object sender, RoutedEventArgs e)
    {
        var dlg = new Window
        {
            Title = "Using Studio",
            Width = ShortHeight,
            Height = 620,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        // Lists every help section with a bold heading, numbered steps and, if present, a row of
        // link buttons.
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 6 };
        foreach (var section in StudioHelp.All)
        {
            panel.Children.Add(new TextBlock
            {
                Text = section.Heading,
                FontSize = 15,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Thickness(0, 10, 0, 2),
            });
            // Numbers the steps from one, one per line; steps "a" and "b" become "1. a" and "2.
            // b".
            var body = string.Join("\n", section.Steps.Select((step, i) => $"{i + 1}. {step}"));
            panel.Children.Add(new SelectableTextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
            // The pattern also covers null, so a section without links adds no link row at all.
            if (section.Links is { Length: > 0 })
                panel.Children.Add(HelpLinks(section.Links));
        }
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, IsDefault = true, IsCancel = true, Margin = new Thickness(0, 14, 0, 0) };
        close.Click += delegate { dlg.Close(); };
        panel.Children.Add(close);
        dlg.Content = new ScrollViewer { Content = panel };
        dlg.Show(this);
    }
    private async System.Threading.Tasks.Task ShowVsCodeTrustNote(bool beforeLaunch)
    {
        // Two questions, in order (v1.2.39): the universal VS Code one
        // (what the Trust dialog is, and that "No" keeps it off); only then,
        // and only in the launch context, the hide tick — hiding a notice
        // must never be offered while it is being read.
        var firstDlg = SharedVsCodeNote("Before {code} asks about workspace trust",
            new[]
            {
                VsCodeTrustNote.UniversalSentence,
                "{code} may open a small \"Do you trust the authors of the files "
                    + "in this folder?\" dialog the first time an instrument opens.",
                "Choose \"Yes, I trust the authors\" once per instrument; {code} "
                    + "remembers the choice for that folder.",
                "\"No, I don't trust the authors\" still debugs your own code, in "
                    + "a restricted mode without your user settings or other "
                    + "extensions. Instrument Studio looks for that window by its "
                    + "title alone. Marking a folder as trusted lets \"{code}\" read "
                    + "its .vscode folder.",
                "If you never see the dialog, it is disabled on this machine; "
                    + "instruments open as before.",
            }, false, false, cancelled: false);
        // The first dialog has no Cancel button, so its result is true from OK and null when
        // closed by the window frame.
        var first = await firstDlg.Item1.ShowDialog<bool?>(this);
        var ok1 = first ?? false;
        // A null result counts as false; outside the launch path, or when the first dialog was not
        // confirmed with OK, the hide question is not asked.
        if (!beforeLaunch || !ok1) return;
        var dlg = new Window
        {
            Title = "Before VS Code asks about workspace trust",
            Width = ShortHeight,
            Height = 420,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        panel.Children.Add(new SelectableTextBlock
        {
            Text = VsCodeTrustNote.HideSentence,
            TextWrapping = TextWrapping.Wrap,
        });
        // The tick starts from the saved setting, so reopening the note shows the user's earlier
        // choice.
        var check = new CheckBox
        {
            Content = VsCodeTrustNote.HideCheckLabel,
            IsChecked = VsCodeTrustNote.IsHidden(
                VeltevikSettings.GetString("vscodeTrustNoteHidden")),
        };
        panel.Children.Add(check);
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true };
        ok.Click += (_, _) =>
        {
            // Only OK saves the choice as "1" or "0"; closing the window by its frame leaves the
            // setting as it was.
            VeltevikSettings.SetString(
                "vscodeTrustNoteHidden", check.IsChecked == true ? "1" : "0");
            dlg.Close();
        };
        row.Children.Add(ok);
        panel.Children.Add(row);
        dlg.Content = panel;
        await dlg.ShowDialog<bool?>(this);
    }

    /// <summary>
    /// The VS Code note as a dialog: {code} in the title and paragraphs reads as VS Code.
    /// OK closes it with true; with cancelled, Cancel closes it with false. The hide tick
    /// shows only when offered.
    /// </summary>
    private (Window, CheckBox) SharedVsCodeNote(string title, string[] paragraphs, bool offerHide, bool hidden, bool cancelled)
    {
        // Replaces every "{code}" placeholder in the title and paragraphs with "VS Code".
        static string Name(string s) => s.Replace("{code}", "VS Code");
        // The height follows the content, so the number of paragraphs decides how tall the note
        // is.
        var dlg = new Window
        {
            Title = Name(title),
            Width = ShortHeight,
            SizeToContent = SizeToContent.Height,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        foreach (var p in paragraphs)
            panel.Children.Add(new SelectableTextBlock { Text = Name(p), TextWrapping = TextWrapping.Wrap });
        // The tick is always added but shown only when offered; it is returned so a caller can
        // read its state after the dialog closes.
        var check = new CheckBox { Content = VsCodeTrustNote.HideCheckLabel, IsChecked = hidden, IsVisible = offerHide };
        panel.Children.Add(check);
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        // Without the Cancel button, OK is the only button that gives a result; closing by the
        // frame gives null.
        if (cancelled)
        {
            var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
            cancel.Click += (_, _) => dlg.Close(false);
            row.Children.Add(cancel);
        }
        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true };
        ok.Click += (_, _) => dlg.Close(true);
        row.Children.Add(ok);
        panel.Children.Add(row);
        dlg.Content = panel;
        // The window is returned unshown; the caller decides how and when to display it.
        return (dlg, check);
    }
}
