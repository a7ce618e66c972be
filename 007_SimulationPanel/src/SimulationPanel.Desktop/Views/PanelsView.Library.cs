/*
 * Builds the library side of the panel editor: the context menu for a catalog item, the
 * description text for a library item or a placed instrument, and drag-and-drop from the library
 * list onto the design canvas. A drag starts in tunnelling pointer handlers on LibraryList, which
 * read and clear _libPress and _libItem. The drag carries only the item's Id in LibraryFormat, and
 * the canvas drop handler looks that Id up in _vm.Library.Items before calling PlaceFromLibrary.
 * Capture drags and panel-file drops are handled before library drops, going to PlaceCapture or
 * ImportPanelInstruments. Preview overlays for instruments that are not installed offer a store
 * button.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Core.Samples;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.ViewModels;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    /// <summary>Lets the host add its own entries to a library item's context menu.</summary>
    public Action<CatalogItem, ContextMenu> HostItemMenu { get; set; }

    /// <summary>
    /// Builds a new menu on every call, so labels such as hide/show reflect the state at build
    /// time. The path row and separator take indexes 0 and 1, so each Insert(2) places an entry
    /// just after the separator and pushes earlier inserts down. For an unlicensed sealed pack that
    /// is also unlocked, the order becomes purchase, remove, buy, activate, then copy.
    /// </summary>
    private ContextMenu LibraryMenu(CatalogItem item)
    {
        // The tooltip set below reuses this shortened text when the item is installed.
        string folder = item.LocalPath != null ? ShortPath.Shorten(item.LocalPath) : "Not installed yet (no folder)";
        var pathItem = new MenuItem
        {
            Header = new TextBlock
            {
                MaxWidth = 520,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.Parse("#A0A0A0")),
                Text = folder,
            },
        };
        ToolTip.SetTip(pathItem, item.LocalPath != null ? folder : "Not installed yet");
        // The path row shares its click handler with "Copy folder location".
        pathItem.Click += OnCatalogCopy;

        bool installed = item.LocalPath != null;
        var copyItem = new MenuItem { Header = "Copy folder location", IsEnabled = installed };
        copyItem.Click += OnCatalogCopy;

        // The data wizard needs the item's Uuid, so the entry is disabled when the Uuid is blank
        // or whitespace.
        var dataItem = new MenuItem { Header = "Set up aviation data…", IsEnabled = !string.IsNullOrWhiteSpace(item.Uuid) };
        ToolTip.SetTip(dataItem, "Step-by-step: buy aviation data, use your aviation data on this computer, then download. Opens on the next step to do.");
        dataItem.Click += async (_, _) => await RunLibraryInstrumentDataWizard(item);

        // Captured once; the click handler toggles from this captured value rather than checking
        // the state again.
        bool hiddenNow = LibraryHide.IsHidden(item);
        var hideItem = new MenuItem { Header = hiddenNow ? "Show in the list again" : "Hide from the list" };
        hideItem.Click += (_, _) =>
        {
            if (hiddenNow)
                LibraryHide.Show(item);
            else
                LibraryHide.Hide(item);
            // Hiding only changes what the list shows, which the message states.
            StatusText.Text = hiddenNow
                ? item.Name + " is in the list again. The file was not deleted."
                : item.Name + " is hidden from the list. The file was not deleted.";
        };

        var showHiddenItem = new MenuItem { Header = LibraryHide.ShowHidden ? "Stop showing hidden instruments" : "Show hidden instruments" };
        showHiddenItem.Click += (_, _) =>
        {
            // Flips the global flag, then RaiseChanged lets listeners refresh the list.
            LibraryHide.ShowHidden = !LibraryHide.ShowHidden;
            LibraryHide.RaiseChanged();
        };

        var explorerItem = new MenuItem { Header = "Show in Explorer", IsEnabled = installed };
        explorerItem.Click += (_, _) =>
        {
            // LocalPath is read again at click time, and nothing happens if it is null.
            string path = item.LocalPath;
            if (path != null)
                StatusText.Text = InstrumentPicker.ShowInExplorer(path) ? "Opened: " + path : "Could not open: " + path;
        };

        var menu = new ContextMenu();
        menu.Items.Add(pathItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(copyItem);
        menu.Items.Add(explorerItem);
        menu.Items.Add(hideItem);
        menu.Items.Add(showHiddenItem);
        menu.Items.Add(dataItem);

        // Coming-soon items get a disabled placeholder and no buy or activate entries.
        if (item.ComingSoon)
        {
            var comingSoon = new MenuItem { Header = "Coming soon", IsEnabled = false, Name = "ComingSoonItem" };
            ToolTip.SetTip(comingSoon, "This instrument is not for sale yet.");
            menu.Items.Insert(2, comingSoon);
        }
        else
        {
            // A null result means not installed, not premium, already licensed here, or the pack
            // could not be read.
            string packId = UnlicensedPackId(item);
            if (packId != null)
            {
                var buyItem = new MenuItem { Header = "Buy", Name = "BuyInStoreItem" };
                ToolTip.SetTip(buyItem, "Premium instrument: opens the publisher's store, or the Simulation Instruments store with this pack in the cart");
                // Installed packs take a URL derived from their local path; uninstalled ones fall
                // back to a store link built from the pack id.
                string buyUrl = item.LocalPath != null ? PremiumPacks.BuyUrl(item.LocalPath) : StoreLinks.Pack(packId);
                buyItem.Click += (_, _) =>
                {
                    StatusText.Text = StoreLinks.Open(buyUrl) ? "Opened the store in your web browser." : "Could not open the web browser.";
                };
                menu.Items.Insert(2, buyItem);

                string pack = item.LocalPath;
                // Activation by code is offered only for sealed packages.
                if (pack != null && SealedPackage.IsSealed(pack))
                {
                    var activateItem = new MenuItem { Header = "Activate with code…", Name = "ActivateWithCodeItem" };
                    ToolTip.SetTip(activateItem, "Type the code from your purchase email. Simulation Instruments Studio unlocks it on this computer and opens the instrument.");
                    activateItem.Click += async (_, _) =>
                    {
                        // The code dialog needs an owner window; without one only a status message
                        // is shown.
                        Window owner = HostWindow;
                        if (owner == null)
                        {
                            StatusText.Text = "Open Simulation Instruments Studio to type the code.";
                            return;
                        }
                        // A false result means no code was saved, so the instrument is not opened.
                        if (!await ActivationCodeWindow.Show(owner, pack))
                            return;
                        StatusText.Text = "Saved on this computer. Opening " + item.Name + ".";
                        // When no host handler is set, only the status text changes.
                        HostEditInstrument?.Invoke(pack);
                    };
                    menu.Items.Insert(3, activateItem);
                }
            }
        }

        if (UnlockedOnThisComputer(item.LocalPath))
        {
            MenuItem removeItem = NewRemoveItem(item);
            removeItem.Click += RemoveLicensedAsync;
            menu.Items.Insert(2, removeItem);
            // The purchase handler is a method group with no closure over item, so the item
            // travels on the menu item's DataContext.
            var purchaseItem = new MenuItem { Header = "Purchase on this computer…", Name = "PurchaseItem", DataContext = item };
            purchaseItem.Click += ShowPurchaseAsync;
            menu.Items.Insert(2, purchaseItem);
        }

        // Runs after the built-in entries but before the trailing separator and folders entry, so
        // added entries appear above that final section.
        HostItemMenu?.Invoke(item, menu);

        menu.Items.Add(new Separator());
        var foldersItem = new MenuItem { Header = "Select folders containing instruments…", Name = "SelectInstrumentFoldersItem" };
        ToolTip.SetTip(foldersItem, "Settings > Folders… > Library folders… — choose which folders Studio lists instruments from.");
        foldersItem.Click += OnLibraryFolders;
        menu.Items.Add(foldersItem);
        return menu;
    }

    /// <summary>The pack id of an installed premium instrument that has no licence on this computer, else null.</summary>
    public static string UnlicensedPackId(CatalogItem item)
    {
        // A pack id is returned only when one is found and the pack has zero local licence files.
        // An uninstalled item has no path and returns null.
        string path = item.LocalPath;
        if (path == null)
            return null;
        try
        {
            string packId = LicenseRemoval.PackIdOf(path);
            return packId != null && LicenseRemoval.LocalLicenseFiles(path, packId).Count == 0 ? packId : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
        {
            // IO, access and invalid-data failures count as "not unlicensed", so no Buy entry
            // appears; other exceptions propagate.
            return null;
        }
    }

    private void SetupDescription()
    {
        // The panel list is set up first; after that, selecting a CatalogItem refreshes the
        // description, and any other selection, including null, leaves it unchanged.
        SetupPanelList();
        LibraryList.SelectionChanged += (_, _) =>
        {
            if (LibraryList.SelectedItem is CatalogItem c)
                ShowDescription(c);
        };
    }

    private void ShowDescriptionForPlaced()
    {
        PanelInstrument inst = _vm.Selected;
        // Describes a placed instrument only when exactly one instrument is selected.
        if (inst == null || _selected.Count != 1)
            return;
        // Matches by package path first, then Uuid, then StoreId. Each guard stops a null or empty
        // field from matching items whose field is also null.
        CatalogItem item =
            _vm.Library.Items.FirstOrDefault(i => i.LocalPath != null && i.LocalPath == inst.PackagePath)
            ?? _vm.Library.Items.FirstOrDefault(i => !string.IsNullOrEmpty(inst.Uuid) && i.Uuid == inst.Uuid)
            ?? _vm.Library.Items.FirstOrDefault(i => inst.StoreId != null && i.StoreId == inst.StoreId);
        if (item != null)
            ShowPlacedDescription(item, inst);
    }

    private void ShowPlacedDescription(CatalogItem item, PanelInstrument inst)
    {
        // ShowDescription already calls the extras with no placed instrument; the second call
        // passes the placed one.
        ShowDescription(item);
        ShowInstrumentDescriptionExtras(item, inst);
    }

    private void ShowDescription(CatalogItem item)
    {
        // Each fact goes on its own line; TrimEnd drops the trailing newline.
        var sb = new StringBuilder();
        sb.AppendLine(item.Name);
        if (!string.IsNullOrWhiteSpace(item.Author))
            sb.AppendLine("Author: " + item.Author);
        string path = item.LocalPath;
        if (path != null)
        {
            try
            {
                // The version is read only for a folder containing info.xml. Any exception is
                // swallowed so a damaged package still gets a description.
                if (Directory.Exists(path) && File.Exists(Path.Combine(path, "info.xml")))
                    sb.AppendLine("Version: " + PackageLoader.ReadInfo(path).Version.ToString());
            }
            catch
            {
            }
            // A size of 0, from a missing path or a read error, omits the line.
            long size = PathSize(path);
            if (size > 0)
                sb.AppendLine("Size: " + FormatSize(size));
        }
        sb.AppendLine($"Native size: {item.PrefWidth} x {item.PrefHeight}");
        if (!string.IsNullOrWhiteSpace(item.Aircraft))
            sb.AppendLine("Aircraft: " + item.Aircraft);
        sb.AppendLine("Price: " + item.PriceLabel);
        sb.AppendLine("Status: " + item.StatusLabel);
        DescText.Text = sb.ToString().TrimEnd();
        ShowInstrumentDescriptionExtras(item, null);
    }

    /// <summary>
    /// Returns a file's length, or the recursive sum of every file under a folder. A missing path
    /// or any failure gives 0.
    /// </summary>
    private static long PathSize(string path)
    {
        try
        {
            if (File.Exists(path))
                return new FileInfo(path).Length;
            if (Directory.Exists(path))
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// Below 1024 bytes shows a raw count, below 1 MiB shows whole KB, otherwise MB with one
    /// decimal. Examples: 500 gives "500 bytes", 3000 gives "3 KB", 5242880 gives "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1048576)
        {
            if (bytes < 1024)
                return bytes + " bytes";
            return $"{bytes / 1024d:0} KB";
        }
        return $"{bytes / 1048576d:0.0} MB";
    }

    private void OnAddFromLibrary(object sender, TappedEventArgs e)
    {
        // A tap with no CatalogItem selected does nothing. A null position leaves placement to
        // AddToPanel.
        if (LibraryList.SelectedItem is not CatalogItem item)
            return;
        PlaceFromLibrary(item, null);
    }

    private async void PlaceFromLibrary(CatalogItem item, Point? at)
    {
        // A panel-kind item backed by a panel file opens as the whole panel instead of being
        // added. This happens only if discarding the current document is confirmed; the panel list
        // selection is then cleared and the filter reapplied.
        if (item.Kind == CatalogKind.Panel && item.LocalPath is { } panel && PanelDocumentIO.IsPanelFile(panel))
        {
            if (await ConfirmDiscardAsync()) { OpenPanelFile(panel); PanelList.SelectedItem = null; ApplyPanelFilter(); }
            return;
        }
        // AddToPanel may not add anything, so the count is compared afterwards to detect a real
        // addition.
        int before = _vm.Document.Instruments.Count;
        _vm.AddToPanel(item);
        // The editor selection is replaced by the view model's new selection.
        _selected.Clear();
        if (_vm.Selected != null)
            _selected.Add(_vm.Selected.InstanceId);
        if (at is Point drop && _vm.Selected is PanelInstrument placed && _vm.Document.Instruments.Count > before)
        {
            // Centres the instrument on the drop point and clamps it at 0. A drop at (100,50) with
            // size 120x80 gives X=40, Y=10; a drop at (30,20) clamps X and Y to 0.
            placed.X = Math.Max(0, Math.Round(drop.X - placed.Width / 2));
            placed.Y = Math.Max(0, Math.Round(drop.Y - placed.Height / 2));
        }
        // Properties are seeded only when the selected instrument comes from this item's own
        // package.
        if (_vm.Selected is PanelInstrument seeded && item.LocalPath != null && seeded.PackagePath == item.LocalPath)
            SeedProperties(seeded);
        // Setup is offered only for an instrument that was actually added.
        if (_vm.Selected is PanelInstrument added && _vm.Document.Instruments.Count > before)
            OfferSetup(added, item);
        RebuildCanvas();
        StatusText.Text = _vm.Status;
    }

    private void SetupLibraryDrag()
    {
        // Tunnel routing with handledEventsToo set lets these handlers see pointer events even
        // when the list box handles them itself.
        LibraryList.AddHandler(InputElement.PointerPressedEvent, OnLibraryPointerPressed, RoutingStrategies.Tunnel, true);
        LibraryList.AddHandler(InputElement.PointerMovedEvent, async (object _, PointerEventArgs e) =>
        {
            if (_libPress is not Point press || _libItem == null)
                return;
            // If the button was released without a release event reaching the list, the pending
            // press is dropped.
            if (!e.GetCurrentPoint(LibraryList).Properties.IsLeftButtonPressed)
            {
                _libPress = null;
                return;
            }
            var delta = e.GetPosition(LibraryList) - press;
            // A drag starts only once the Manhattan distance reaches 8: a move of (5,2) totals 7
            // and is ignored, while (5,3) totals 8 and starts a drag.
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 8)
                return;
            CatalogItem item = _libItem;
            // State is cleared before awaiting DoDragDrop, so move events during the drag cannot
            // start a second one.
            _libPress = null;
            _libItem = null;
            var data = new DataObject();
            data.Set(LibraryFormat, item.Id);
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        }, RoutingStrategies.Tunnel, true);
        // Clearing on release means a plain click never turns into a later drag.
        LibraryList.AddHandler(InputElement.PointerReleasedEvent, (object _, PointerReleasedEventArgs _) =>
        {
            _libPress = null;
            _libItem = null;
        }, RoutingStrategies.Tunnel, true);

        DragDrop.SetAllowDrop(DesignCanvas, true);
        DesignCanvas.AddHandler(DragDrop.DragOverEvent, (object _, DragEventArgs e) =>
        {
            // Capture drags are always accepted as copies; other drags are judged by
            // PanelCopy.AcceptDrop from the library, panel-drag and dropped-file flags. Panel
            // drags are marked handled here.
            bool panelFile = PanelCopy.AcceptDrop(false, e.Data.Contains(PanelDragFormat), false);
            bool capture = e.Data.Contains(CaptureDragFormat);
            e.DragEffects = capture || PanelCopy.AcceptDrop(e.Data.Contains(LibraryFormat), panelFile, DroppedPanel(e) != null)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            if (panelFile)
                e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        DesignCanvas.AddHandler(DragDrop.DropEvent, (object _, DragEventArgs e) =>
        {
            // Drop precedence is capture, then an internal panel drag whose file exists, then a
            // dropped panel file, then a library Id.
            if (e.Data.Get(CaptureDragFormat) is string captureId)
            {
                e.Handled = true;
                // PlaceCapture is started without being awaited so the drop handler returns at
                // once.
                _ = PlaceCapture(captureId, e.GetPosition(DesignCanvas));
                return;
            }
            if (e.Data.Get(PanelDragFormat) is string panelPath && File.Exists(panelPath))
            {
                e.Handled = true;
                ImportPanelInstruments(panelPath);
                // After an import, the canvas takes focus again.
                DesignCanvas.Focus();
                return;
            }
            string dropped = DroppedPanel(e);
            if (dropped != null)
            {
                e.Handled = true;
                ImportPanelInstruments(dropped);
                DesignCanvas.Focus();
                return;
            }
            if (e.Data.Get(LibraryFormat) is not string id)
                return;
            // An Id with no matching library item is ignored.
            CatalogItem item = _vm.Library.Items.FirstOrDefault(i => i.Id == id);
            if (item == null)
                return;
            PlaceFromLibrary(item, e.GetPosition(DesignCanvas));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    private CatalogItem CatalogFor(PanelInstrument inst) =>
        PanelSlotMatcher.Match(inst, _vm.Library.Items);

    private Control StoreOverlay(PanelInstrument inst)
    {
        // The button reads "View in store" when no catalog match exists, "Buy" plus the short
        // price for premium items, and "Get from store" otherwise.
        CatalogItem item = CatalogFor(inst);
        var button = new Button
        {
            Content = item == null ? "View in store" : item.Premium ? "Buy  " + item.ShortPrice : "Get from store",
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0, 150, 170)),
            Foreground = Brushes.White,
        };
        // The store task is discarded; the click handler does not await it.
        button.Click += (_, _) => { _ = OpenStoreAsync(inst); };

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8),
            Spacing = 6,
        };
        stack.Children.Add(new TextBlock
        {
            Text = item?.Name ?? "Premium instrument",
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Preview, not installed",
            Foreground = new SolidColorBrush(Color.FromRgb(201, 162, 39)),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(button);
        return stack;
    }

    private async Task OpenStoreAsync(PanelInstrument inst)
    {
        CatalogItem item = CatalogFor(inst);
        // Without a store URL, a search URL is built from the escaped item name, else the StoreId,
        // else an empty string.
        string url = string.IsNullOrWhiteSpace(item?.StoreUrl)
            ? "https://store.example/?s=" + Uri.EscapeDataString(item?.Name ?? inst.StoreId ?? "")
            : item.StoreUrl;
        StatusText.Text = "Opening the store: " + url;
        ILauncher launcher = TopLevel.GetTopLevel(this)?.Launcher;
        // Launching needs a top-level window; without one this throws.
        if (launcher == null)
            throw new InvalidOperationException("No window");
        await launcher.LaunchUriAsync(new Uri(url));
    }
}
