/*
 * Handles screen-capture layers on the panel design canvas and a few instrument and panel
 * commands, and supplies the static "remove from this computer" flow for protected packs. Capture
 * menu actions and canvas presses go through licence checks (CaptureEntitlement with
 * StudioLicense.Current) before they restack or unplace a layer in _vm.Document; each of those
 * changes ends by rebuilding the canvas. The pack-removal members are static. MenuItemFor offers
 * the item only when UnlockedOnThisComputer finds local licence files. RemoveFromThisComputerAsync
 * checks again, asks through a test override or a modal dialog, removes the files through
 * LicenseRemoval, then calls SealedAccess.Forget and the LibrariesChanged hook. Refresh-rate,
 * reset and duplicate-for-aircraft commands all edit the shared document, and the reset and
 * duplicate commands report their outcome in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private void OnCaptureSaveUpgrade(object sender, RoutedEventArgs e) => StoreLinks.Open(StudioLicense.CreatorTrialUrl);
    private void OnCaptureSaveDismiss(object sender, RoutedEventArgs e) => CaptureSaveBanner.IsVisible = false;

    private static Bitmap ToAvalonia(SKBitmap bmp)
    {
        using var image = SKImage.FromBitmap(bmp);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 80);
        return encoded == null ? null : new Bitmap(encoded.AsStream());
    }

    /// <summary>
    /// Starts at the event source itself and walks up through Parent. It returns the
    /// WindowCaptureLayer stored in the Tag of the first Border on that path, or null if the source
    /// is not a Control or no such Border exists.
    /// </summary>
    private WindowCaptureLayer CaptureFrom(object source)
    {
        for (var c = source as Control; c != null; c = c.Parent as Control)
            if (c is Border && c.Tag is WindowCaptureLayer layer) return layer;
        return null;
    }

    /// <summary>
    /// The placement check is synchronous, but it is wrapped in a Task so callers await it in the
    /// same way as the save check.
    /// </summary>
    private Task<bool> AllowPlaceCapture() => Task.FromResult(CaptureEntitlement.CanPlace(StudioLicense.Current()));

    /// <summary>
    /// A document with no captures has nothing to save, so a save that adds nothing passes straight
    /// through. Without the Builder entitlement the banner is shown and addingNew is returned. A
    /// new capture can therefore still be added and placed, but saving existing captures is
    /// refused. Example: addingNew false, two captures, no entitlement gives banner and false.
    /// </summary>
    private Task<bool> AllowSaveCapture(bool addingNew)
    {
        if (!addingNew && _vm.Document.Captures is not { Count: > 0 }) return Task.FromResult(true);
        if (CaptureEntitlement.CanSave(StudioLicense.Current())) return Task.FromResult(true);
        ShowCaptureSaveBanner();
        return Task.FromResult(addingNew);
    }

    private void ShowCaptureSaveBanner()
    {
        CaptureSaveBannerText.Text = "Saving a screen capture is a Builder benefit ($4/month or $39/year, 7-day free trial). "
            + "Basic can capture a window, place it on the panel, preview it, and stream it. Builder saves it with the panel.";
        CaptureSaveBanner.IsVisible = true;
    }

    /// <summary>
    /// With no host window it returns false without asking. go becomes true only when the accept
    /// button closes the dialog, so Escape (IsCancel) or closing the window returns false. The
    /// buttons always read Cancel and Remove, whatever the title.
    /// </summary>
    private async Task<bool> ConfirmCapture(string title, string text)
    {
        if (HostWindow == null) return false;
        var go = false;
        var dialog = new Window { Title = title, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button Choice(string label, bool accept)
        {
            var button = new Button { Content = label, IsDefault = accept, IsCancel = !accept };
            if (accept) button.Classes.Add("accent");
            button.Click += (_, _) =>
            {
                go = accept;
                dialog.Close();
            };
            return button;
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { Choice("Cancel", false), Choice("Remove", true) },
                },
            },
        };
        await dialog.ShowDialog(HostWindow);
        return go;
    }

    /// <summary>
    /// The restack items check placement entitlement on each click, not when the menu is built, so
    /// a licence change takes effect without rebuilding the menu.
    /// </summary>
    private ContextMenu CaptureMenu(WindowCaptureLayer layer)
    {
        var menu = new ContextMenu();
        var back = new MenuItem { Header = "Send to back" };
        var front = new MenuItem { Header = "Bring to front" };
        var remove = new MenuItem { Header = "Remove from panel" };
        back.Click += async (_, _) =>
        {
            if (await AllowPlaceCapture()) RestackCapture(layer.Id, false);
        };
        front.Click += async (_, _) =>
        {
            if (await AllowPlaceCapture()) RestackCapture(layer.Id, true);
        };
        remove.Click += async (_, _) =>
        {
            // Removal needs explicit confirmation. After it, the layer is unplaced, its pop-out
            // stream is stopped and it is dropped from the selection before the canvas and capture
            // list are rebuilt, so neither view still shows it.
            if (!await ConfirmCapture("Remove from panel", CaptureActions.UnplacePrompt(layer.Name))) return;
            CaptureActions.Unplace(layer);
            PopoutCaptureHub.Stop(layer.Id);
            _selected.Remove(layer.Id);
            RebuildCanvas();
            RefreshCaptureList();
        };
        menu.Items.Add(back);
        menu.Items.Add(front);
        menu.Items.Add(remove);
        return menu;
    }

    /// <summary>Lets tests answer the remove-from-this-computer confirm without a dialog.</summary>
    public static Func<bool> RemoveConfirmOverride { get; set; }

    /// <summary>Run after a pack's files are removed, so the libraries can reload.</summary>
    public static Action LibrariesChanged { get; set; }

    /// <summary>
    /// Whether anything is installed on this computer for this pack, so the menu only offers a remove
    /// that would do something.
    /// </summary>
    public static bool UnlockedOnThisComputer(string path)
    {
        // A blank path is answered without touching the disk.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // A null pack id means the file is not a packaged, protected pack. IO, access and
            // invalid-data errors count as "nothing installed" so that building a menu does not
            // throw; any other exception still propagates.
            var packId = LicenseRemoval.PackIdOf(path);
            return packId != null && LicenseRemoval.LocalLicenseFiles(path, packId).Count > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    /// <summary>The explanation shown before the files go.</summary>
    public static string ConfirmPrompt(string name) =>
        $"Remove \"{name}\" from this computer?\n\n"
        + "The pack stays installed but won't open here until it is activated again. "
        + "This computer is freed, so you can use the purchase on another computer.";

    /// <summary>
    /// choose runs only when one of the two buttons is clicked. Closing the window any other way
    /// never calls it, so the caller's default decision stands.
    /// </summary>
    public static Window CreateConfirmDialog(string name, Action<bool> choose)
    {
        var dlg = new Window { Title = RemoveFromComputerText, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button Choice(string label, bool remove)
        {
            var button = new Button { Content = label, IsDefault = remove, IsCancel = !remove };
            if (remove) button.Classes.Add("accent");
            button.Click += (_, _) =>
            {
                choose(remove);
                dlg.Close();
            };
            return button;
        }
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text = ConfirmPrompt(name) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children =
                    {
                        Choice(RemoveFromComputerText, true),
                        Choice("Cancel", false),
                    },
                },
            },
        };
        return dlg;
    }

    /// <summary>
    /// The CatalogItem passed in becomes the item's DataContext, so handlers and bindings can reach
    /// the pack's name and path from the item.
    /// </summary>
    private static MenuItem NewRemoveItem(object data)
    {
        var item = new MenuItem
        {
            Header = RemoveFromComputerText,
            Name = "RemoveFromThisComputerItem",
            DataContext = data,
        };
        ToolTip.SetTip(item, RemoveFromComputerTip);
        return item;
    }

    /// <summary>
    /// The remove item for a pack file. Null when nothing would happen, so the caller omits it.
    /// </summary>
    public static MenuItem MenuItemFor(string path, string name, Func<Window> owner, Action<string> status)
    {
        // Returns null before anything is built, so a pack with nothing installed gets no menu
        // entry at all.
        if (!UnlockedOnThisComputer(path)) return null;
        var pack = path;
        // Whatever name the system shows this pack wins over the file name, but never an empty one.
        var shown = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(pack) : name.Trim();
        var item = NewRemoveItem(new CatalogItem { Name = shown, LocalPath = pack });
        // owner is a delegate that is evaluated on click, so the dialog is parented to whatever
        // window exists at that moment rather than when the menu was made.
        item.Click += async (_, _) => await RemoveFromThisComputerAsync(owner(), shown, pack, status);
        return item;
    }

    /// <summary>
    /// This method is public and can be reached without going through MenuItemFor, so both
    /// installed-state checks are repeated here; each failure reports through status and returns
    /// false. Confirmation comes from RemoveConfirmOverride when set; otherwise a real owner window
    /// is required. Any exception during removal becomes a status message and false.
    /// </summary>
    public static async Task<bool> RemoveFromThisComputerAsync(Window owner, string name, string path, Action<string> status, HttpMessageHandler handler = null)
    {
        var packId = LicenseRemoval.PackIdOf(path);
        if (packId == null)
        {
            status("\"" + name + "\" is not a packaged and protected pack, so there is nothing to remove from this computer.");
            return false;
        }
        if (LicenseRemoval.LocalLicenseFiles(path, packId).Count == 0)
        {
            status("Nothing for \"" + name + "\" is installed on this computer.");
            return false;
        }

        var go = false;
        var confirm = RemoveConfirmOverride;
        if (confirm != null)
            go = confirm();
        else
        {
            if (owner == null)
            {
                status("Open Simulation Instruments Studio to remove it from this computer.");
                return false;
            }
            await CreateConfirmDialog(name, accept => go = accept).ShowDialog(owner);
        }
        if (!go) return false;

        try
        {
            // An explicit handler wins; otherwise the test override supplies one; otherwise null
            // is passed on to LicenseRemoval.RemoveAsync.
            handler ??= RemoveHandlerOverride?.Invoke();
            var (_, message, files) = await LicenseRemoval.RemoveAsync(path, handler);
            SealedAccess.Forget();
            // A failing library refresh is only traced, so it cannot turn a completed removal into
            // a reported failure.
            try
            {
                LibrariesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("library refresh after remove: " + ex.Message);
            }
            // Picks singular or plural from the count, so 1 gives "(1 file)" and 3 gives "(3
            // files)".
            status($"Removed from this computer for \"{name}\" ({files} file{(files == 1 ? "" : "s")}). " + message);
            return true;
        }
        catch (Exception ex)
        {
            status("Could not remove it from this computer: " + ex.Message);
            return false;
        }
    }

    private void RestackCapture(string id, bool front)
    {
        var doc = _vm.Document;
        // Makes sure Captures is a list before PanelStack.Restack receives it, since a document
        // may hold null there.
        doc.Captures ??= [];
        PanelStack.Restack(_vm.Document.Instruments, _vm.Document.Captures, [id], front);
        RebuildCanvas();
    }

    /// <summary>
    /// Hands a left or right press over an unlocked, placed capture to <see cref="HandleCapturePress"/>,
    /// topmost piece first. An instrument stacked above the point keeps the press.
    /// </summary>
    private bool TryCapturePress(Point pos, PointerPressedEventArgs e)
    {
        // A capture's own controls and handles do their work themselves.
        if (CaptureFrom(e.Source) != null) return false;

        // Only left and right buttons are considered; a middle press never starts a capture
        // interaction.
        if (!e.GetCurrentPoint(DesignCanvas).Properties.IsLeftButtonPressed
            && !e.GetCurrentPoint(DesignCanvas).Properties.IsRightButtonPressed) return false;

        var captures = _vm.Document.Captures ?? [];
        var order = PanelStack.Order(_vm.Document.Instruments, captures);
        // Walks the stacking order from its end, which is the topmost piece first, so the first
        // hit decides who gets the press.
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var piece = order[i];
            if (piece.Capture)
            {
                var layer = captures.FirstOrDefault(c => c.Id == piece.Id);
                // Locked and parked captures are skipped so the press reaches pieces below them.
                // The bounds test is half-open: with X 100 and Width 50, X 149.9 hits but X 150
                // does not.
                if (layer == null || layer.Locked || layer.Parked
                    || pos.X < layer.X || pos.Y < layer.Y
                    || pos.X >= layer.X + layer.Width || pos.Y >= layer.Y + layer.Height) continue;
                // Not awaited; returning true at once tells the caller the press is handled.
                _ = OnCaptureTilePressedAsync(e, layer);
                return true;
            }

            // An instrument under the point that sits above every remaining capture ends the
            // search, leaving the press to instrument handling.
            var inst = _vm.Document.Instruments.FirstOrDefault(n => n.InstanceId == piece.Id);
            if (inst != null && pos.X >= inst.X && pos.Y >= inst.Y
                && pos.X < inst.X + inst.Width && pos.Y < inst.Y + inst.Height) return false;
        }
        return false;
    }

    private MenuItem RefreshRateMenu(PanelInstrument clicked)
    {
        var parent = new MenuItem
        {
            Header = PanelsView.RefreshRateHeader,
        };
        ToolTip.SetTip(parent, "How often this instrument redraws. Faster suits an attitude indicator; the rest "
            + "of the panel stays at 20 Hz.");
        // Uses the effective rate, so an instrument with no explicit rate shows its default choice
        // as checked.
        var current = PanelRefresh.Effective(clicked.RefreshHz);
        foreach (var hz in PanelRefresh.Choices)
        {
            var item = new MenuItem
            {
                Header = PanelRefresh.Label(hz),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = hz == current,
            };
            var chosen = hz;
            item.Click += (_, _) => SetRefreshRate(clicked, chosen);
            parent.Items.Add(item);
        }
        return parent;
    }

    internal void SetRefreshRate(PanelInstrument clicked, int hz)
    {
        // When the clicked instrument is part of the selection, the new rate applies to every
        // selected instrument; otherwise it applies to the clicked one only.
        var targets = _selected.Contains(clicked.InstanceId)
            ? SelectedInstruments().ToList()
            : [clicked];
        foreach (var inst in targets)
        {
            // The normalized value is stored and then pushed to the running editor, if one exists,
            // so the live view matches the document.
            inst.RefreshHz = PanelRefresh.Normalize(hz);
            EditorRun()?.SetRefreshHz(inst.InstanceId, inst.RefreshHz);
        }
        ShowDirtyState();
    }

    /// <summary>Lets tests stand in for the network when a pack is removed from this computer.</summary>
    public static Func<HttpMessageHandler> RemoveHandlerOverride { get; set; }

    private async Task ResetAsync(PanelInstrument inst)
    {
        var userOnly = new RadioButton { Content = "User properties only", IsChecked = true, GroupName = "reset" };
        var all = new RadioButton { Content = "User properties and installer settings", GroupName = "reset" };
        var warn = new TextBlock
        {
            Text = "Installer settings will be discarded.",
            Foreground = new SolidColorBrush(Color.FromRgb(230, 160, 60)),
            IsVisible = false,
        };
        // The warning is shown only while the broader scope is checked.
        all.IsCheckedChanged += (_, _) => warn.IsVisible = all.IsChecked == true;

        var reset = new Button { Content = "Reset", Classes = { "accent" }, IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var dlg = new Window
        {
            Title = "Reset " + InstrumentName(inst),
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Stays null when the dialog is cancelled or closed. Reset sets it to "all" or "user", and
        // that value is the scope passed to the reset calls.
        string scope = null;
        reset.Click += (_, _) => { scope = all.IsChecked == true ? "all" : "user"; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();

        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            MinWidth = 340,
            Children =
            {
                new TextBlock { Text = "Reset " + InstrumentName(inst) + " to its defaults:", FontWeight = FontWeight.SemiBold },
                userOnly,
                all,
                warn,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, reset },
                },
            },
        };
        await dlg.ShowDialog(HostWindow);
        if (scope == null) return;

        string error = null;
        var run = EditorRun();
        // A running editor that hosts this instance resets it live and may return an error text.
        // Otherwise the reset is applied offline to the document, and no error is captured.
        if (run != null && run.HasInstrument(inst.InstanceId))
            error = run.ResetInstrument(inst.InstanceId, scope);
        else
            PanelRuntime.ResetOffline(_vm.Document, inst, scope);

        // Local property overrides are cleared on both paths, even after a failed live reset,
        // before the properties pane is redrawn.
        inst.Properties.Clear();
        ShowProperties();
        StatusText.Text = error == null ? InstrumentName(inst) + " was reset." : "Reset failed: " + error;
    }

    private static void ApplyLock(PanelInstrument inst, string name, Control c)
    {
        // Lock names match case-insensitively. A locked control is disabled, and SetShowOnDisabled
        // keeps its tooltip visible while disabled.
        if (inst.Locked == null || !inst.Locked.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        c.IsEnabled = false;
        ToolTip.SetTip(c, "Locked by the panel author");
        ToolTip.SetShowOnDisabled(c, true);
    }

    private void DuplicateForAircraft()
    {
        var ac = AircraftMatch.Current;
        if (ac == null)
        {
            StatusText.Text = "No aircraft is loaded in the sim.";
            return;
        }
        // The clone gets a new Uuid so it stays a separate panel from the original.
        var doc = PanelDocumentIO.Clone(_vm.Document);
        doc.Uuid = Guid.NewGuid().ToString();
        // Falls back from ICAO to title to the name of the folder that holds the aircraft file.
        // Example: path "C:\Sims\Aircraft\C172\aircraft.cfg" gives folder "C:\Sims\Aircraft\C172"
        // and then code "C172".
        var code = !string.IsNullOrWhiteSpace(ac.Icao) ? ac.Icao
                  : !string.IsNullOrWhiteSpace(ac.Title) ? ac.Title
                  : Path.GetFileNameWithoutExtension(Path.GetDirectoryName(ac.Path) ?? "");
        var matched = !string.IsNullOrWhiteSpace(ac.Icao) ? ac.Icao
                    : !string.IsNullOrWhiteSpace(ac.Title) ? ac.Title
                    : code;
        doc.Name = _vm.Document.Name + " - " + code;
        doc.Match =
        [
            new PanelMatch { Sim = AircraftMatch.SimCodeFromName(ac.Sim), Aircraft = [matched] },
        ];
        // The copy goes next to the current panel file, or into the user's Documents folder when
        // the panel has never been saved.
        var dir = _panelPath != null
            ? Path.GetDirectoryName(_panelPath)
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Each character that is invalid in a file name becomes '_', so a name such as "Main -
        // A320/neo" can still be saved.
        var safe = string.Concat(doc.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(dir, safe + ".sispanel");
        // Never overwrites: if "Main - C172.sispanel" exists it tries " (2)", then " (3)" and so
        // on until a free name is found.
        for (var n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(dir, safe + " (" + n + ").sispanel");
        }
        // The file is written before the document is replaced, so the editor switches to a panel
        // that already exists on disk.
        PanelDocumentIO.Save(path, doc);
        ReplaceDocument(doc, path, PanelDocumentIO.ToJson(doc));
        StatusText.Text = "Saved " + Path.GetFileName(path) + " for " + code + ". Ctrl+Z goes back to the original.";
    }

    private void OnDuplicateForAircraft(object sender, RoutedEventArgs e) => DuplicateForAircraft();

    public static string ShippedSamplesRoot() => InstrumentStudio.Core.Samples.ShippedSamples.Find();

    /// <summary>
    /// Prefers the installed samples location. Failing that, it uses repoRoot/samples, but only
    /// when that folder has an instruments subfolder; otherwise it returns null.
    /// </summary>
    private static string ShippedSamples(string repoRoot)
    {
        var found = InstrumentStudio.Core.Samples.ShippedSamples.Find();
        if (found != null) return found;
        // Running from source, before the first run has copied anything out.
        var dev = Path.Combine(repoRoot, "samples");
        return Directory.Exists(Path.Combine(dev, "instruments")) ? dev : null;
    }
}
