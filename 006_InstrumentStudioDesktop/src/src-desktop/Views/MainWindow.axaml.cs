/*
 * Drives the main window's library list, package opening, flight-plan sources and folder settings
 * by forwarding each user action to the view model `_vm` and copying its resulting state (status,
 * output, map frame, altitude) back into controls. Package opening goes through `OpenFromLibrary`
 * or `OpenPackageFile`, and a failure in `OpenFromLibrary` goes to `OpenErrorDialog`, which adds
 * license actions when the package is not licensed here. Plans loaded from a file, typed route
 * text or an `.fpl` import are shown on the map and the instrument is refreshed; the file and
 * route paths also reset the altitude slider. `RefreshPlanStatus` re-reads bridge, watch-folder
 * and default-folder state and writes a control only when its value differs, so it can run
 * repeatedly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.FlightPlans;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Scripting;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.Ui;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the visible library from `_libItems` through the picker's filter, then chooses a
    /// selection: a pending post-scan highlight first, otherwise the item whose path matches the
    /// loaded package, compared ignoring case.
    /// </summary>
    private void FillLibrary()
    {
        Picker.SetAuthors(_libItems);
        Picker.ApplyTo(_libFilter);
        // Materialized once because the result is bound, searched twice and counted below.
        var shown = CatalogQuery.Apply(_libItems, _libFilter).ToList();
        // Stop the selection change from side effects (load / favorite) while the lists rebind.
        _fillingLibrary = true;
        // The `finally` clears the flag even if binding throws, so later selection changes are not
        // ignored for good.
        try
        {
            Picker.List.ItemsSource = shown;
            // A pending highlight (just-scanned new instrument) takes precedence over the loaded one.
            var highlight = _highlightAfterScan;
            var hit = highlight == null ? null
                : shown.FirstOrDefault(i => InstrumentDetails.SamePath(i.LocalPath, highlight));
            // The highlight is consumed only when found; if the filter hides the new instrument it
            // stays pending for a later fill.
            if (hit != null) _highlightAfterScan = null;
            // If neither the highlight nor the loaded path matches, this sets null and clears the
            // selection.
            Picker.List.SelectedItem = hit
                ?? shown.FirstOrDefault(i => string.Equals(i.LocalPath, _vm.LoadedPath, StringComparison.OrdinalIgnoreCase));
            if (hit != null) Picker.List.ScrollIntoView(hit);
        }
        finally { _fillingLibrary = false; }
        // Explain what "nothing loaded" means: empty library vs library folders the user may need.
        var roots = LibraryRoots.All();
        // Three cases, for example: 0 items gives the setup hint; 12 items with none shown gives
        // the filter hint naming 12; 5 of 12 shown from one root gives "5 of 12 shown, from 1
        // library folder."
        LibraryNoteText.Text = _libItems.Count == 0
            ? "No instruments in your library folders yet. If something is missing, open Settings > Folders… and click Library folders… to choose the folders Studio reads."
            : shown.Count == 0
            ? $"No instruments match the current filters ({_libItems.Count} in library). Clear filters, or use Settings > Folders… > Library folders… if an instrument folder is missing."
            : $"{shown.Count} of {_libItems.Count} shown, from {roots.Count} library folder{(roots.Count == 1 ? "" : "s")}.";
        // The tooltip lists every library root on its own line.
        ToolTip.SetTip(LibraryNoteText, "Library folders:\n" + string.Join("\n", roots) + "\nSettings > Folders… > Library folders… to change them.");
    }

    /// <summary>Pick aircraft and install, then create an instrument at the library root.</summary>
    private async void OnNewInstrument()
    {
        // Root is read once, before the dialogs are awaited, and is the folder named in the error
        // message below.
        var root = LibraryRoot;
        // Stops here when `NoteNewInstrument` returns false.
        if (!await NoteNewInstrument()) return;
        var spec = await NewInstrumentWindow.Show(this, root);
        // A null spec means the new-instrument dialog was dismissed.
        if (spec == null) return;
        // Without a license that allows saving, the instrument is created in the draft session
        // folder instead of the library root.
        var draft = !StudioLicense.CanSaveInstrument(StudioLicense.Current());
        string path;
        try
        {
            // Creation failures are caught and reported in the status bar; nothing is opened or
            // rescanned then.
            path = InstrumentTemplate.Create(draft ? DraftInstruments.EnsureSessionRoot() : root, spec);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not create the instrument in " + root + ": " + ex.Message;
            return;
        }
        OpenFromLibrary(path);
        ScanLibrary();   // so it shows in Library next time
    }

    /// <summary>Open a <c>.siff</c> from the library listing, updating the loaded-package header.</summary>
    private void OpenFromLibrary(string path)
    {
        try
        {
            // Any exception from loading or from the header updates that follow goes to the
            // open-error dialog.
            _vm.LoadInstrument(path, false);
            ShowOutput();
            ShowInstrument();
            StatusText.Text = _vm.Status;
            LoadedText.Text = _vm.LoadedName;
            UpdateLoadedHeader();
        }
        catch (Exception ex)
        {
            ShowOpenError(path, ex);
        }
    }

    /// <summary>
    /// Accepts `.siff`, `.zip` and `.sisx`; a cancelled picker or a file with no local path ends
    /// without a message.
    /// </summary>
    private async void OnOpenSiff(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open instrument package",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Instrument packages") { Patterns = ["*.siff", "*.zip", "*.sisx"] }]
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        OpenPackageFile(path);
    }

    /// <summary>Modal over this window when it is visible; else its own window.</summary>
    private void ShowOpenError(string path, Exception ex)
    {
        // The dialog comes back unshown, so the choice between modal and standalone is made here
        // from this window's visibility.
        var dlg = OpenErrorDialog(path, ex);
        if (IsVisible) dlg.ShowDialog(this);
        else dlg.Show();
    }

    /// <summary>The open-failure dialog: detail text, detail in the status bar, copy to the open-errors log.</summary>
    public Window OpenErrorDialog(string path, Exception ex)
    {
        // The status bar gets the description on one line: each blank-line paragraph break becomes
        // a single space.
        var detail = OpenErrors.Describe(path, ex);
        StatusText.Text = detail.Replace("\n\n", " ");
        try
        {
            // Appends a sortable local timestamp, the path and the full exception text, followed
            // by a blank line, to a log in the temp folder; any file error is swallowed so the
            // dialog still appears.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "veltevik-studio-open-errors.log"),
                DateTime.Now.ToString("s") + " " + path + "\n" + ex + "\n\n");
        }
        catch { /* log is best-effort */ }
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0) };
        // Width reuses `ShortHeight`, height follows the content, and the dialog cannot be
        // resized.
        var dialog = new Window
        {
            Title = "Could not open package",
            Width = ShortHeight, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new SelectableTextBlock { Text = detail, TextWrapping = TextWrapping.Wrap },
                    ok
                }
            }
        };
        ok.Click += (_, _) => dialog.Close();
        // For a not-licensed failure the layout is rebuilt: three license buttons go in a
        // right-aligned row, and OK, renamed Close, moves to the end of it.
        if (OpenErrors.IsNoLicense(ex))
        {
            // Signed but not licensed here: offer the store, then code entry.
            var packId = OpenErrors.PackageIdOf(path);
            var store = new Button { Content = "Buy in store", Classes = { "accent" }, Name = "BuyInStoreButton" };
            // The store link uses the package id taken from the path, and the dialog closes after
            // the store opens.
            store.Click += (_, _) => { OpenStore(StoreLinks.Pack(packId)); dialog.Close(); };
            var code = new Button { Content = "Activate with code…", Name = "ActivateWithCodeButton" };
            // Closes first, then reopens the same package only when activation reports success.
            code.Click += async (_, _) => { dialog.Close(); if (await ActivateWithCodeAsync(path)) OpenPackageFile(path); };
            var entry = new Button
            {
                Content = "Enter order code…",
                Name = "AddLicenseButton"
            };
            // Reopening after an order code is left to `AddPackLicenseAndReopen`.
            entry.Click += async (_, _) => { dialog.Close(); await AddPackLicenseAndReopen(path); };
            // Its top margin is dropped because the row now supplies the spacing.
            ok.Margin = new Thickness();
            ok.Content = "Close";
            var row = new WrapPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // The chained assignment gives all three license buttons the same gap to their right.
            store.Margin = code.Margin = entry.Margin = new Thickness(0, 0, 8, 0);
            // The cast relies on `Content` being the `StackPanel` built above.
            var panel = (StackPanel)dialog.Content!;
            // OK must leave the panel before joining the row, because an Avalonia control can have
            // only one parent.
            panel.Children.Remove(ok);
            row.Children.Add(store);
            row.Children.Add(code);
            row.Children.Add(entry);
            row.Children.Add(ok);
            panel.Children.Add(row);
        }
        return dialog;
    }

    /// <summary>Altitude slider drag - push the mock altitude and refresh the instrument.</summary>
    private void OnAltitudeChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // `_ignoreAlt` lets other code move the slider without pushing a mock altitude.
        if (_ignoreAlt) return;
        _vm.PushAltitude(e.NewValue);
        _instrument?.Refresh();
        // The label truncates toward zero, so 3499.8 shows as "3499 ft".
        AltValue.Text = ((int)e.NewValue) + " ft";
    }

    /// <summary>Load a .fms or .pln file, show it on the map, and update the instrument.</summary>
    private async void OnLoadPlan(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load flight plan",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Flight plan") { Patterns = ["*.fms", "*.pln"] }]
        });
        // A cancelled picker or a non-local file ends without a message.
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // After a successful load the map frame, instrument and sim link are refreshed, then
            // the slider and label take the plan's altitude.
            _vm.LoadFlightPlan(path);
            MapImage.Source = _vm.MapFrame;
            _instrument?.Refresh();
            RefreshSimLink();
            AltSlider.Value = _vm.Altitude;
            AltValue.Text = ((int)_vm.Altitude) + " ft";
        }
        catch (Exception ex)
        {
            // A failed load only shows its message; the previous map and plan stay.
            StatusText.Text = ex.Message;
        }
    }

    private void OnRouteKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter acts; marking it handled keeps the key from going on to other handlers.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // `OnLoadRoute` is async void, so this call returns at its first await.
        OnLoadRoute(sender, new RoutedEventArgs());
    }

    /// <summary>Resolve the typed route text into a plan and show it like a loaded file.</summary>
    private async void OnLoadRoute(object? sender, RoutedEventArgs e)
    {
        // Null text is resolved as an empty string.
        var text = RouteBox.Text ?? "";
        RouteMessage.IsVisible = true;
        // Clearing the local foreground drops the orange-red from an earlier failure, back to the
        // styled colour.
        RouteMessage.ClearValue(TextBlock.ForegroundProperty);
        RouteMessage.Text = "Resolving route…";

        // The route lookup runs off the UI thread.
        var simRoot = LaunchOptions.XPlaneRoot ?? VeltevikSettings.GetString("xplaneRoot")
            ?? PlanExport.DetectXPlaneRoots().FirstOrDefault();
        // `simRoot` is taken from the launch option, then the saved setting, then the first
        // detected install, and may still be null.
        try
        {
            // The awaited continuation resumes on the UI thread, which is why the controls below
            // can be set directly.
            var result = await Task.Run(() => RouteText.Resolve(text, RouteText.IndexFor(simRoot)));
            RouteMessage.Text = result.Message;
            // On failure the resolver's message stays, coloured orange-red, and the current plan
            // is left alone.
            if (!result.Ok)
            {
                RouteMessage.Foreground = Brushes.OrangeRed;
                return;
            }
            // The `!` relies on `Ok` meaning a plan is present.
            _vm.ShowFlightPlan(result.Plan!);
            MapImage.Source = _vm.MapFrame;
            _instrument?.Refresh();
            RefreshSimLink();
            AltSlider.Value = _vm.Altitude;
            AltValue.Text = ((int)_vm.Altitude) + " ft";
        }
        catch (Exception ex)
        {
            RouteMessage.Foreground = Brushes.OrangeRed;
            RouteMessage.Text = "Could not load the route: " + ex.Message;
        }
    }

    /// <summary>Pick a ForeFlight <c>.fpl</c>, confirm, and load it.</summary>
    private async void OnLoadForeFlight(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load ForeFlight FPL",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Garmin flight plan (ForeFlight Share FPL File)") { Patterns = ["*.fpl"] }]
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        ImportForeFlight(path);
    }

    /// <summary>Import a ForeFlight plan into the copies the sim will actually read, then show the map.</summary>
    private void ImportForeFlight(string path)
    {
        try
        {
            var result = _vm.ForeFlight.Import(path);
            var plan = result.ToMapPlan();
            // e.g. an import that yields zero fixes leaves the current map and instrument
            // untouched.
            if (plan.Fixes.Count > 0) // otherwise an empty plan would blank the map display
            {
                _vm.ShowFlightPlan(plan);
                MapImage.Source = _vm.MapFrame;
                _instrument?.Refresh();
            }
            // With 2 warnings the status ends " 2 warning(s) in OUTPUT."; with none nothing is
            // added.
            StatusText.Text = "ForeFlight plan " + Path.GetFileName(path) + " loaded."
                + (result.Warnings.Count > 0 ? $" {result.Warnings.Count} warning(s) in OUTPUT." : "");
#pragma warning disable CS0618
            if (SimulatorHost.IsRemote)
            {
                _vm.Bridge.ForwardToSimulatorComputer(Path.GetFileName(path), File.ReadAllBytes(path));
                StatusText.Text += $" Passing it on to X-Plane on {SimulatorHost.Label} (see the Flight Plan Bridge log).";
            }
#pragma warning restore CS0618
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        // The status lines and output are refreshed after both success and failure.
        RefreshPlanStatus();
        ShowOutput();
    }

    /// <summary>Choose a folder, switch watching to it, and load whatever is already there.</summary>
    private async void OnWatchForeFlight(object? sender, RoutedEventArgs e)
    {
        var folder = await PickFolder("Folder to watch for ForeFlight .fpl files");
        if (folder == null) return;
        // `SetWatchFolder` returns a problem string or null; only a problem replaces the status
        // text.
        if (_vm.ForeFlight.SetWatchFolder(folder) is { } problem) StatusText.Text = problem;
        RefreshPlanStatus();
        ShowOutput();
    }

    /// <summary>Stop watching the ForeFlight folder.</summary>
    private void OnStopWatchForeFlight(object? sender, RoutedEventArgs e)
    {
        // Null stops watching.
        _vm.ForeFlight.SetWatchFolder(null);
        RefreshPlanStatus();
    }

    /// <summary>
    /// Each Set and Clear handler pair shares one settings key, and that key is the one
    /// `RefreshPlanStatus` reads for the matching path line.
    /// </summary>
    private async void OnSetGnsFolder(object? sender, RoutedEventArgs e)
        => await SetFolder("GNS Trainer Data/GNS/FPL folder for the RXP 430", "gnsFplFolder");

    private async void OnSetXPlaneFolder(object? sender, RoutedEventArgs e)
        => await SetFolder("X-Plane folder (the one with Output and Resources)", "xplaneRoot");

    private async void OnSetMsfsFolder(object? sender, RoutedEventArgs e)
        => await SetFolder("MSFS flight-plan folder", "msfsPlanFolder");

    private void OnClearGnsFolder(object? sender, RoutedEventArgs e) => ClearFolder("gnsFplFolder");
    private void OnClearXPlaneFolder(object? sender, RoutedEventArgs e) => ClearFolder("xplaneRoot");
    private void OnClearMsfsFolder(object? sender, RoutedEventArgs e) => ClearFolder("msfsPlanFolder");

    /// <summary>Remove a folder override, back to the detected default.</summary>
    private void ClearFolder(string key)
    {
        // Null removes the override; a false result means the settings file could not be written.
        if (!VeltevikSettings.SetString(key, null))
            StatusText.Text = "Could not save the change in " + VeltevikSettings.FilePath;
        // Clearing the cache makes the next `RefreshPlanStatus` detect the GNS and MSFS defaults
        // again.
        _defaults = null;
        _vm.ForeFlight.Preview();
        RefreshPlanStatus();
    }

    /// <summary>Show a folder path, falling back to the computed default, with a tooltip saying which.</summary>
    private static void SetPath(SelectableTextBlock box, string? path, string? fallback = null, string? tip = null)
    {
        // e.g. path null with fallback "D" gives "D  (default)"; path and fallback both null give
        // "Not set".
        var text = path ?? (fallback == null ? "Not set" : fallback + "  (default)");
        // An unchanged text returns early, so the tooltip is rewritten only when the text changes.
        if (box.Text == text) return;
        box.Text = text;
        // Tooltip: an explicit path shows itself; a default shows the detected note plus any tip;
        // with neither, only the tip, which may be null.
        ToolTip.SetTip(box, path ?? (fallback == null ? tip
            : "Detected on this computer. Change… to use another folder; Clear comes back here." +
              (tip == null ? "" : "\n" + tip)));
    }

    /// <summary>Save a folder override and refresh both the location line and the status lines.</summary>
    private async Task SetFolder(string title, string key)
    {
        var folder = await PickFolder(title);
        if (folder == null) return;
        // A save failure is reported, but the preview and refresh still run.
        if (!VeltevikSettings.SetString(key, folder))
            StatusText.Text = "Could not save the folder in " + VeltevikSettings.FilePath;
        // The ForeFlight watch's own preview follows the chosen folders, so its line goes with them.
        _vm.ForeFlight.Preview();
        RefreshPlanStatus();   // its location line changes with the chosen folder
    }

    /// <summary>Folder picker, shared by both setters.</summary>
    private async Task<string?> PickFolder(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // A cancelled picker or a folder with no local path gives null, which the callers treat as
        // cancel.
        if (folders.Count == 0) return null;
        var folder = folders[0].TryGetLocalPath();
        return string.IsNullOrWhiteSpace(folder) ? null : folder;
    }

    /// <summary>The manual's switch: read and import ForeFlight plans arriving over the network.</summary>
    private void OnBridgeEnabled(object? sender, RoutedEventArgs e)
    {
        // `IsChecked == true` turns an unchecked or indeterminate box into false.
        if (!_vm.Bridge.SetEnabled(BridgeEnabledBox.IsChecked == true))
            StatusText.Text = "Could not save the change in " + VeltevikSettings.FilePath;
        RefreshPlanStatus();
    }

    /// <summary>The other half of turning it on: whether the plans are also loaded into the sim for you.</summary>
    private void OnBridgeLoad(object? sender, RoutedEventArgs e)
    {
        if (!_vm.Bridge.SetLoadIntoSim(BridgeLoadBox.IsChecked == true))
            StatusText.Text = "Could not save the change in " + VeltevikSettings.FilePath;
        RefreshPlanStatus();
    }

    private void OnBridgeFirewall(object? sender, RoutedEventArgs e)
    {
        // Null means success; otherwise the returned problem text goes to the status bar.
        var problem = _vm.Bridge.AllowThroughFirewall();
        if (problem != null) StatusText.Text = problem;
    }

    private void RefreshBridgeStatus()
    {
        var bridge = _vm.Bridge;
        // Each box is written only when it differs from the bridge, so repeated refreshes leave
        // matching boxes alone.
        if (BridgeEnabledBox.IsChecked != bridge.Enabled) BridgeEnabledBox.IsChecked = bridge.Enabled;
        if (BridgeLoadBox.IsChecked != bridge.LoadIntoSim) BridgeLoadBox.IsChecked = bridge.LoadIntoSim;
        // The load-into-sim option is editable only while the bridge is enabled.
        BridgeLoadBox.IsEnabled = bridge.Enabled;
        // e.g. a status of "Listening." becomes "Listening. <last plan> Inbox: <inbox>"; the
        // trailing period is trimmed so it isn't doubled.
        var text = bridge.Enabled
            ? $"{bridge.Status.TrimEnd('.')}. {bridge.LastPlan} Inbox: {bridge.Inbox}"
            : bridge.Status;
        if (BridgeStatusText.Text != text) BridgeStatusText.Text = text;
    }

    /// <summary>Read the file lines and the default folders again. Cheap; runs every poll.</summary>
    private void RefreshPlanStatus()
    {
        RefreshBridgeStatus();
        var foreflight = _vm.ForeFlight;
        // Polls before reading, so the lines below reflect files that arrived since the last
        // refresh.
        foreflight.Poll();

        // "Watching" needs both the flag and a folder; otherwise the watch notice, or else the
        // default sentence.
        var watch = foreflight.Watching && foreflight.WatchFolder != null ? "Watching " + foreflight.WatchFolder
            : foreflight.WatchNotice ?? "Not watching a folder.";
        if (WatchText.Text != watch) WatchText.Text = watch;
        if (RxpStatusText.Text != foreflight.Rxp.Text) RxpStatusText.Text = foreflight.Rxp.Text;
        if (XPlaneStatusText.Text != foreflight.XPlane.Text) XPlaneStatusText.Text = foreflight.XPlane.Text;
        if (MsfsStatusText.Text != foreflight.Msfs.Text) MsfsStatusText.Text = foreflight.Msfs.Text;

        // The GNS and MSFS defaults are detected once and cached until `ClearFolder` resets them,
        // while the X-Plane default is read from the preview on every call.
        _defaults ??= (PlanExport.DefaultGnsFolder(), PlanExport.DefaultMsfsFolder());
        SetPath(GnsPathText, VeltevikSettings.GetString("gnsFplFolder"), _defaults.Value.Item1);
        var xplaneDefault = foreflight.DefaultXPlaneRoot;
        SetPath(XPlanePathText, VeltevikSettings.GetString("xplaneRoot"), xplaneDefault,
            xplaneDefault == null ? null : "Plans are written to " + Path.Combine(xplaneDefault, "Output", "FMS plans"));
        SetPath(MsfsPathText, VeltevikSettings.GetString("msfsPlanFolder"), _defaults.Value.Item2);
        // The watch path has no fallback, so when unset it reads "Not set" with no tooltip.
        SetPath(WatchPathText, VeltevikSettings.GetString("foreflightWatchFolder"));

        // Whose data the instrument uses still depends on the options, which these panels change.
        var note = _vm.SimDrivesPosition
            ? "X-Plane is connected, so the instrument gets its position from the sim. Map clicks and mock altitude apply only when no sim is connected."
            : null;
        // Text and visibility change together, so the note is hidden exactly when it is null.
        if (MapNoteText.Text != note)
        {
            MapNoteText.Text = note;
            MapNoteText.IsVisible = note != null;
        }

        // Sectional download status; hidden when there is none.
        var sect = Sectionals.Status;
        // Visibility follows the text, so the line is hidden whenever the sectional status is
        // null.
        if (SectionalStatusText.Text != sect)
        {
            SectionalStatusText.Text = sect;
            SectionalStatusText.IsVisible = sect != null;
        }
    }

    /// <summary>Show the engine's load/validate/run output in the Output tab if it changed.</summary>
    private void ShowOutput()
    {
        var text = _vm.Output;
        // Equal text returns early; reassigning it would move the caret to the end even when
        // nothing changed.
        if (string.Equals(text, OutputBox.Text, StringComparison.Ordinal)) return;
        OutputBox.Text = text;
        // Putting the caret at the end moves the box to the newest output.
        OutputBox.CaretIndex = OutputBox.Text?.Length ?? 0;
    }
}
