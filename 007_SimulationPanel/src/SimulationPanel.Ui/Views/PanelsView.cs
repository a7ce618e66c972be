using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView
{
    private IStorageProvider StorageProvider => TopLevel.GetTopLevel(this)!.StorageProvider;

    /// <summary>Asked to open an instrument package, which the instrument project opens instead.</summary>
    public event Action<string>? OpenPackageRequested;

    // Panel scale: resizes every instrument together as one scene. Dragging rescales around
    // where the gesture began; the baseline is dropped once the drag is baked into an
    // undoable checkpoint, so the next drag compounds from the saved sizes.
    private void OnScaleSlider()
    {
        if (_scaleBusy || _scaleBase.Count == 0)
        {
            return;                                    // not a user drag
        }

        _scaleBusy = true;
        double scale = ScaleSlider.Value / 100d;
        foreach (PanelInstrument inst in _vm.Document.Instruments)
        {
            if (!_scaleBase.TryGetValue(inst.InstanceId, out (double X, double Y, double W, double H) b))
            {
                continue;
            }

            inst.X = Math.Round(_scaleLeft + ((b.X - _scaleLeft) * scale));
            inst.Y = Math.Round(_scaleTop + ((b.Y - _scaleTop) * scale));
            inst.Width = Math.Max(40d, Math.Round(b.W * scale));
            inst.Height = Math.Max(40d, Math.Round(b.H * scale));
        }

        ScaleLabel.Text = $"Scale {_scaleBase.Count} instruments: {ScaleSlider.Value:0}%";
        PlaceSelection();
        if (_vm.Selected != null && _selected.Count == 1)
        {
            ShowSize(_vm.Selected);
        }

        _scaleBusy = false;
        MarkDirty("zoom");
    }

    private void EndScaleSlider()
    {
        if (_scaleBusy || _scaleBase.Count == 0 || Math.Abs(ScaleSlider.Value - 100d) < 0.01)
        {
            return;
        }

        Checkpoint();
        ResetScaleSlider(); // back to 100%: the resized sizes are the new saved state
    }

    private void OnHelp(object? sender, RoutedEventArgs e)
    {
        static Control KeyCap(string k) => new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x2E, 0x33, 0x3D)),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x46, 0x4C, 0x5A)),
            BorderThickness = new Avalonia.Thickness(1, 1, 1, 2),
            CornerRadius = new Avalonia.CornerRadius(5),
            Padding = new Avalonia.Thickness(7, 2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = k,
                FontSize = 11,
                Foreground = Avalonia.Media.Brushes.White,
            },
        };

        // One row per shortcut: the action on the left, its keycaps on the right. Each group
        // sits in a quiet card with a small header.
        var cyan = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0xBC, 0xD4));
        var dim = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x9A, 0xA2, 0xA8));
        var body = new StackPanel { Spacing = 14, Margin = new Avalonia.Thickness(24, 8, 24, 24) };
        foreach ((string heading, (string action, string[] keys)[] rows) in HelpSections)
        {
            var rowsPanel = new StackPanel { Spacing = 0 };
            for (int i = 0; i < rows.Length; i++)
            {
                var combo = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                };
                for (int j = 0; j < rows[i].keys.Length; j++)
                {
                    if (j > 0)
                    {
                        combo.Children.Add(new TextBlock
                        {
                            Text = rows[i].keys[0] == "Ctrl" || rows[i].keys[0] == "Shift" ? "+"
                                 : rows[i].keys[0] == "Right-click" ? "›" : "/",
                            Foreground = dim,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        });
                    }

                    combo.Children.Add(KeyCap(rows[i].keys[j]));
                }

                var line = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Avalonia.Thickness(0, 7),
                };
                line.Children.Add(new TextBlock
                {
                    Text = rows[i].action,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, Snap, 0),
                });
                Grid.SetColumn(combo, 1);
                line.Children.Add(combo);
                rowsPanel.Children.Add(line);

                if (i < rows.Length - 1)
                {
                    rowsPanel.Children.Add(new Border { Height = 1, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x2E, 0x33, 0x3D)) });
                }
            }

            body.Children.Add(new Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x22, 0x26, 0x2E)),
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(Snap, 10),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = heading.ToUpperInvariant(),
                            FontSize = 11,
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            LetterSpacing = 1,
                            Foreground = cyan,
                            Margin = new Avalonia.Thickness(0, 4, 0, 4),
                        },
                        rowsPanel,
                    },
                },
            });
        }

        var header = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 22, 24, 8),
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = "Shortcuts and tips", FontSize = 22, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = "Simulation Instruments Studio  ·  Panels  ·  press F1 any time", Foreground = dim },
            },
        };
        DockPanel.SetDock(header, Dock.Top);

        var dlg = new Window
        {
            Title = "Panels help",
            Width = 620,
            Height = 680,
            MinWidth = 480,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x18, 0x1A, 0x1F)),
            Content = new DockPanel
            {
                Children = { header, new ScrollViewer { Content = body } },
            },
        };
        dlg.KeyDown += (_, k) => { if (k.Key == Avalonia.Input.Key.Escape) { dlg.Close(); } };
        dlg.ShowDialog(HostWindow);
    }

    // ---------------- shortcuts and file ops ----------------

    /// <summary>
    /// Layout-only snapshot: the instruments the editing operations change.
    /// </summary>
    private string LayoutState()
    {
        return JsonSerializer.Serialize(_vm.Document.Instruments);
    }

    /// <summary>
    /// Seals the current state into history. Call at the END of a discrete action: after a
    /// whole drag, a property edit, or arriving at a slider's value by any mechanism. The
    /// caller decides the end; this method just remembers.
    /// </summary>
    private void Checkpoint()
    {
        if (_restoring)
        {
            return;
        }

        string state = LayoutState();
        if (!ReferenceEquals(_histDoc, _vm.Document) || _lastState == null)
        {
            _histDoc = _vm.Document;
            _undo.Clear();
            _redo.Clear();
            _lastState = state;
            return;
        }

        if (state == _lastState)
        {
            return;
        }

        _undo.Push(new Step(_lastState));
        // A long session must not hold the whole history in memory: past the cap the
        // oldest entries drop.
        if (_undo.Count > 200)
        {
            var keep = _undo.Take(150).Reverse().ToList();
            _undo.Clear();
            foreach (Step s in keep)
            {
                _undo.Push(s);
            }
        }
        _redo.Clear();
        _lastState = state;
    }

    /// <summary>
    /// A whole-document state: undo of a document swap must bring the whole document back,
    /// not rewrite the instruments list over it.
    /// </summary>
    private Step DocStep() => new(LayoutState(), PanelDocumentIO.ToJson(_vm.Document), _panelPath, _savedJson);

    /// <summary>Checkpoint what the layout history knows, then record this document state.</summary>
    private void ReplaceDocument(PanelDocument doc, string? path, string? savedJson)
    {
        Checkpoint();
        Step here = DocStep();
        SwapDocument(doc, path, savedJson);
        _undo.Push(here);
        _redo.Clear();
    }

    /// <summary>Puts a document in place without touching the history: undo itself goes through here.</summary>
    private void SwapDocument(PanelDocument doc, string? path, string? savedJson)
    {
        _vm.Document = doc;
        _panelPath = path;
        _selected.Clear();
        _vm.Selected = null;
        _histDoc = doc;                    // not via Checkpoint: that would file a duplicate step
        _lastState = LayoutState();
        _restoring = true;
        try
        {
            RebuildCanvas();
            FillDisplays();
        }
        finally
        {
            _restoring = false;
        }

        // A panel is dirty only when it differs from what is on disk.
        _savedJson = savedJson ?? PanelDocumentIO.ToJson(doc);
        RefreshCaptureList();
        SyncLaunchUi();
    }

    private void Restore(Step step)
    {
        if (step.Doc != null)
        {
            PanelDocument doc = PanelDocumentIO.FromJson(step.Doc);
            SwapDocument(doc, step.Path, step.Saved);
            return;
        }

        Restore(step.Layout);
    }

    private void Restore(string state)
    {
        var docs = JsonSerializer.Deserialize<List<PanelInstrument>>(state)
                   ?? new List<PanelInstrument>();
        _vm.Document.Instruments.Clear();
        _vm.Document.Instruments.AddRange(docs);
        _selected.RemoveWhere(id => docs.All(i => i.InstanceId != id));
        _vm.Selected = docs.FirstOrDefault(i => _selected.Contains(i.InstanceId));

        // The restored state is the baseline for the next checkpoint.
        _lastState = state;
        _restoring = true;
        try
        {
            RebuildCanvas();
        }
        finally
        {
            _restoring = false;
        }
    }

    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        Checkpoint();
        if (_undo.Count == 0 || _lastState == null)
        {
            StatusText.Text = "Nothing to undo.";
            return;
        }

        Step step = _undo.Pop();
        _redo.Push(step.Doc != null ? DocStep() : new Step(_lastState));
        Restore(step);
        StatusText.Text = $"Undone. {_undo.Count} more to undo.";
    }

    private void OnRedo(object? sender, RoutedEventArgs e)
    {
        Checkpoint();
        if (_redo.Count == 0 || _lastState == null)
        {
            StatusText.Text = "Nothing to redo.";
            return;
        }

        Step step = _redo.Pop();
        _undo.Push(step.Doc != null ? DocStep() : new Step(_lastState));
        Restore(step);
        StatusText.Text = $"Redone. {_redo.Count} more to redo.";
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (_selected.Count == 0 && _vm.Selected != null)
        {
            _selected.Add(_vm.Selected.InstanceId);
        }

        // Removing a placed capture from the panel unplaces it rather than deleting it.
        List<WindowCaptureLayer> captures = (_vm.Document.Captures ?? new List<WindowCaptureLayer>())
            .Where(c => !c.Parked && _selected.Contains(c.Id)).ToList();
        if (captures.Count > 0)
        {
            string which = captures.Count == 1 ? captures[0].Name : $"{captures.Count} captures";
            if (!await ConfirmCapture("Remove from panel", CaptureActions.UnplacePrompt(which)))
            {
                return;
            }

            foreach (WindowCaptureLayer w in captures)
            {
                CaptureActions.Unplace(w);
                PopoutCaptureHub.Stop(w.Id);
                _selected.Remove(w.Id);
            }
        }

        _vm.Document.Instruments.RemoveAll(i => _selected.Contains(i.InstanceId));
        _selected.Clear();

        _vm.Selected = _vm.Document.Instruments.LastOrDefault();
        if (_vm.Selected != null)
        {
            _selected.Add(_vm.Selected.InstanceId);
        }

        RebuildCanvas();
    }

    private async void OnOpenPanel(object? sender, RoutedEventArgs e)
    {
        // Opening replaces the open panel: ask before throwing it away.
        if (!await ConfirmDiscardAsync())
        {
            return;
        }

        // A single file pick accepts both file kinds at once. A .sispanel opens as a panel;
        // an instrument package, which has no panel document, is handed to the instrument
        // project instead.
        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Open",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Panels and instrument packages")
                {
                    Patterns = new[] { "*.sispanel", "*.sisx", "*.siff", "*.zip" },
                },
                new Avalonia.Platform.Storage.FilePickerFileType("Simulation Instruments panel")
                {
                    Patterns = new[] { "*.sispanel" },
                },
                new Avalonia.Platform.Storage.FilePickerFileType("Instrument package")
                {
                    Patterns = new[] { "*.sisx", "*.siff", "*.zip" },
                },
            },
        });

        if (files.Count == 0)
        {
            return;
        }

        string? path = files[0].TryGetLocalPath();
        if (path == null)
        {
            return;
        }

        // A package goes to the instrument project instead of opening here.
        if (LibraryFolders.IsPackage(path))
        {
            if (OpenPackageRequested is { } opener)
            {
                opener(path);
            }
            else
            {
                StatusText.Text = "Open " + Path.GetFileName(path) + " from Simulation Instruments Studio (File > Open, or Instrument tab > File > Open package).";
            }

            return;
        }

        OpenPanelFile(path);
    }

    /// <summary>
    /// Adopts a viewer that connected since the last look: makes it the active tablet target
    /// and sizes the panel for it. Targets are remembered per viewer, so a tablet that leaves
    /// and comes back lands on its own target.
    /// </summary>
    private void AdoptNewTablet()
    {
        IReadOnlyList<TabletFeed>? feeds = TabletStreams.Current?.Feeds;
        if (feeds == null)
        {
            return;
        }

        string[] connected = feeds.Where(f => f.Connected && !string.IsNullOrEmpty(f.ViewerId))
                                  .Select(f => f.ViewerId!).ToArray();
        string fresh = TabletLayout.NewlyConnected(_connectedViewers, connected);
        _connectedViewers.Clear();
        foreach (string id in connected)
        {
            _connectedViewers.Add(id);
        }

        if (string.IsNullOrEmpty(fresh))
        {
            return;
        }

        _vm.Document.Tablets ??= new List<TabletTarget>();
        TabletTarget? target = _vm.Document.Tablets.LastOrDefault(t => string.Equals(t.ViewerId, fresh, StringComparison.Ordinal));
        if (target == null)
        {
            TabletFeed feed = feeds.First(f => f.ViewerId == fresh);
            target = new TabletTarget
            {
                ViewerId = fresh,
                Name = string.IsNullOrWhiteSpace(feed.PanelName) ? "Tablet" : feed.PanelName,
                Width = feed.Width > 0 ? feed.Width : 1280,
                Height = feed.Height > 0 ? feed.Height : 800,
            };
            _vm.Document.Tablets.Add(target);
        }

        // A newly connected viewer becomes the panel's display.
        _vm.Document.ActiveTabletId = target.Id;
        _vm.Document.Display.Placement = "tablet";
        _vm.Document.Display.Width = target.Width;
        _vm.Document.Display.Height = target.Height;
        FillDisplays();
    }

    private void OpenPanelFile(string path)
    {
        if (DisplayList != null)
        {
            WriteWindowPrefs();            // shelve the window we are replacing
        }

        // The tablet the current panel is aimed at, if any.
        string? pickerViewer = TabletLayout.Active(_vm.Document)?.ViewerId;

        PanelDocument doc;
        try
        {
            doc = PanelDocumentIO.Load(path);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open panel: " + ex.Message;
            return;
        }

        ReplaceDocument(doc, path, PanelDocumentIO.ToJson(doc));
        AcceptOpenBaseline();
        SwitchStreamingTablets(pickerViewer);
        StatusText.Text = "Opened " + _vm.Document.Name + ". Ctrl+Z brings back the previous design.";
    }

    /// <summary>
    /// Opening a panel while a tablet streams: the opened panel takes over a connected tablet,
    /// preferably the one the previous panel was aimed at, and the stream restarts with it.
    /// </summary>
    private void SwitchStreamingTablets(string? pickerViewer)
    {
        ITabletStream? stream = TabletStreams.Current;
        if (stream == null || !stream.Running)
        {
            return;
        }

        string[] others = stream.Feeds.Where(f => f.Connected && !string.IsNullOrEmpty(f.ViewerId))
                                      .Select(f => f.ViewerId!).ToArray();
        string? viewerId = TabletLayout.RestageViewer(pickerViewer, others);
        if (string.IsNullOrEmpty(viewerId))
        {
            return;                    // no tablet took the panel; the stream holds
        }

        TabletFeed feed = stream.Feeds.First(f => f.Connected && string.Equals(f.ViewerId, viewerId, StringComparison.Ordinal));
        _vm.Document.Tablets ??= new List<TabletTarget>();
        TabletTarget? target = _vm.Document.Tablets.LastOrDefault(t => string.Equals(t.ViewerId, feed.ViewerId, StringComparison.Ordinal));
        if (target == null)
        {
            target = new TabletTarget
            {
                ViewerId = feed.ViewerId!,
                Name = string.IsNullOrWhiteSpace(feed.PanelName) ? "Tablet" : feed.PanelName,
                Width = feed.Width > 0 ? feed.Width : 1280,
                Height = feed.Height > 0 ? feed.Height : 800,
            };
            _vm.Document.Tablets.Add(target);
        }

        _vm.Document.ActiveTabletId = target.Id;
        _vm.Document.Display.Placement = "tablet";
        _vm.Document.Display.Width = target.Width;
        _vm.Document.Display.Height = target.Height;
        stream.Aim(feed.ViewerId!, _vm.Document.Name);
        stream.Start(_vm.Document, target.Width, target.Height, stream.Token ?? "", stream.Port > 0 ? stream.Port : 9740);
        FillDisplays();
    }

    /// <summary>
    /// Returns the path of a single existing .sispanel file dropped on the window, or null.
    /// </summary>
    private static string? DroppedPanel(Avalonia.Input.DragEventArgs e)
    {
        if (!e.Data.Contains(Avalonia.Input.DataFormats.Files))
        {
            return null;
        }

        List<Avalonia.Platform.Storage.IStorageItem>? items = e.Data.GetFiles()?.ToList();
        if (items == null || items.Count != 1)
        {
            return null;
        }

        string? path = items[0].TryGetLocalPath();
        if (path == null || !File.Exists(path) || !path.EndsWith(".sispanel", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return path;
    }

    private async void OnSavePanel(object? sender, RoutedEventArgs e)
    {
        await SaveAsync(forcePicker: true);
    }

    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        // Hosted in Studio, this item sits in the Studio's Help menu: a view never shown (the Instrument
        // tab is open) has no visual host yet, but its logical one is the Studio window.
        await InstrumentStudio.Desktop.Views.AboutWindow.Show(
            HostWindow ?? Avalonia.LogicalTree.LogicalExtensions.FindLogicalAncestorOfType<Window>(this)!,
            "Simulation Instruments Studio");
    }
}
