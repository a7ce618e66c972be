/*
 * Runs a six-page wizard that packages and protects every instrument folder found under a chosen
 * catalog folder, then can register the results. The current page index drives everything. OnNext
 * checks and acts on the current page before moving forward, and Render rebuilds the step line,
 * buttons and page body for the new index. Page builders tie their controls directly to the
 * window's fields and to the shared _items list, which the scan fills and whose statuses later
 * pages read. Long steps run inside Busy, which locks navigation and sets _busyFailed when the
 * work throws, so OnNext stays on the same page.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core.Publishing;

namespace InstrumentStudio.Desktop.Views;

/// <summary>Package &amp; Protect Catalog: package and protect an entire catalog folder into .sisx packages, note any
/// failure, and register the results so they are ready to publish.</summary>
public sealed class BulkSealWindow : Window
{
    /// <summary>
    /// Entries are in page-index order 0–5, matching the switches in OnNext and Render; the array
    /// length gives the step count shown.
    /// </summary>
    private static readonly string[] Titles =
        ["Catalog folder", "Instruments", "Settings", "Package & Protect", "Register (optional)", "Finished"];

    /// <summary>
    /// Holds the publisher state (loaded publisher, license path, API token, service URL) and the
    /// pending-publish list that this window reads and appends to.
    /// </summary>
    private readonly PublishWizard _pub = new(WizardText.Load(), null);
    private string _catalog = "";
    private string _output = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        "Simulation Instruments", "Packaged");
    private string _version = "1.0";
    private bool _overwrite;
    /// <summary>
    /// Replaced by a fresh scan each time Next is pressed on page 0, so going back there discards
    /// earlier ticks.
    /// </summary>
    private List<BulkItem> _items = [];
    private int _page;
    private readonly TextBlock _progressText = new() { FontSize = 12, Opacity = 0.7 };
    private readonly TextBlock _title = new() { FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly StackPanel _body = new() { Spacing = 8 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar _bar = new() { Minimum = 0, Height = 8, IsVisible = false, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _back = new() { Content = "Back", MinWidth = 90 };
    private readonly Button _later = new() { Content = "Finish later", MinWidth = 90 };
    private readonly Button _next = new() { Content = "Next", MinWidth = 90, Classes = { "accent" }, IsDefault = true };
    /// <summary>
    /// _working blocks navigation clicks while Busy runs; _sealed records that the package step
    /// completed; _busyFailed is set by Busy when its work throws.
    /// </summary>
    private bool _working;
    private bool _sealed;
    private bool _busyFailed;

    public BulkSealWindow(string? startFolder = null)
    {
        Title = "Package & Protect Catalog" + PublishWizardWindow.DevTag;
        Width = 760; Height = 640; MinWidth = 600; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // If a publisher file exists at the default path it is loaded up front, so the Settings
        // page may already show a publisher.
        if (System.IO.File.Exists(SealAndPublish.DefaultLicensePath))
            _pub.LoadPublisher(SealAndPublish.DefaultLicensePath);
        // A start folder is only taken when it exists; otherwise the catalog box starts empty.
        if (!string.IsNullOrEmpty(startFolder) && System.IO.Directory.Exists(startFolder))
            _catalog = startFolder;

        // Back does nothing while working or on page 0; once packaging has run, stepping back from
        // Register (page 4) lands on Settings (page 2) rather than the Package page.
        _back.Click += (_, _) => { if (!_working && _page > 0) { _page--; if (_page == 3 && _sealed) _page = 2; Render(); } };
        _next.Click += async (_, _) => await OnNext();
        _later.Click += (_, _) => { if (!_working) FinishLater(); };

        var nav = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
            Children = { _back, _later, _next },
        };

        // The step line pins above; the page content scrolls beneath it.
        var pageContent = new StackPanel { Children = { _title, _summary, _body, _bar, _status } };
        // Row 0 holds the step line, row 1 the scrolling page content, and row 2 the navigation
        // buttons.
        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(24),
            Children = { _progressText, new ScrollViewer { Content = pageContent } },
        };
        // Children[1] is the ScrollViewer; nav gets its row before being added as the third child.
        Grid.SetRow(body.Children[1], 1);
        Grid.SetRow(nav, 2);
        body.Children.Add(nav);
        Content = body;
        // Builds page 0 so the window opens with content.
        Render();
    }

    /// <summary>
    /// Informational messages show green and errors red; the progress handlers set gray themselves.
    /// </summary>
    private void Status(string t, bool error)
    {
        _status.Text = t;
        _status.Foreground = error ? Brushes.IndianRed : Brushes.SeaGreen;
    }

    /// <summary>
    /// Each case either returns early with a status message, leaving the page unchanged, or breaks
    /// to the shared _page++ and Render at the end; case 3 may jump straight to Finished and case 5
    /// closes the window.
    /// </summary>
    private async Task OnNext()
    {
        if (_working) return;
        switch (_page)
        {
            case 0:
                if (!System.IO.Directory.Exists(_catalog)) { Status("Choose the folder that holds your instruments.", true); return; }
                _items = BulkSealScan.Scan(_catalog);
                if (_items.Count == 0) { Status("No instrument folders (info.xml + logic.lua) were found under that folder.", true); return; }
                // Pack names depend on the output folder, so they are assigned here and again at
                // Settings, where the output folder may have changed.
                BulkSealScan.AssignPackNames(_items, _output);
                break;
            case 1:
                if (!_items.Any(i => i.Selected && i.Invalid == null)) { Status("Tick at least one valid instrument.", true); return; }
                break;
            case 2:
                // Without a publisher, the first validation error for the "welcome" step is shown,
                // or a fallback message if there is none.
                if (_pub.State.Publisher == null) { Status(_pub.Validate("welcome").Errors.FirstOrDefault() ?? "Choose your Publisher file.", true); return; }
                if (string.IsNullOrWhiteSpace(_output)) { Status("Choose an output folder.", true); return; }
                if (BulkSealScan.IsInside(_output, _catalog)) { Status("Choose an output folder outside the catalog folder.", true); return; }
                if (!System.Text.RegularExpressions.Regex.IsMatch(_version ?? "", @"^\d+(\.\d+){0,3}$"))
                { Status("Version looks like 1.0 or 2.1.3.", true); return; }
                BulkSealScan.AssignPackNames(_items, _output);
                break;
            case 3:
                await Busy(async () =>
                {
                    // The Progress is created on the UI thread, so its callback runs there and can
                    // touch controls; with Done 3 and Total 10 the bar is at 3/10 and the text
                    // reads "3 of 10: <name>".
                    var prog = new Progress<BulkSealRunner.ProgressInfo>(a =>
                    {
                        _bar.Maximum = a.Total; _bar.Value = a.Done;
                        _status.Text = $"{a.Done} of {a.Total}: {a.Item.Name}";
                        _status.Foreground = Brushes.Gray;
                    });
                    var p = _pub.State.Publisher!;
                    // Fields are read into locals on the UI thread before Task.Run, so the
                    // background run uses the values as they were when Next was pressed; items is
                    // still the same list whose statuses are read afterwards.
                    var items = _items; var cat = _catalog; var outp = _output; var ver = _version; var ow = _overwrite;
                    await Task.Run(() => BulkSealRunner.Run(p, items, cat, outp, ver, ow, prog));
                });
                // On failure the wizard stays on page 3 with the error shown and _sealed left
                // false.
                if (_busyFailed) return;
                _sealed = true;
                // When no item ended up Sealed there is nothing to register, so the Register page
                // is skipped and Finished is shown.
                if (!_items.Any(i => i.Status == BulkStatus.Sealed)) { _page = 5; Render(); return; }
                break;
            case 4:
                // The trimmed token must start with "sispub_" under ordinal comparison; a null
                // token is tested as empty and fails.
                if (!(_pub.State.ApiToken ?? "").Trim().StartsWith("sispub_", StringComparison.Ordinal))
                { Status(_pub.Validate("welcome").Errors.FirstOrDefault() ?? "No publisher API token.", true); return; }
                await Busy(async () =>
                {
                    var prog = new Progress<BulkSealRunner.ProgressInfo>(p =>
                    {
                        _bar.Maximum = p.Total; _bar.Value = p.Done;
                        _status.Text = $"Registering {p.Done} of {p.Total}";
                        _status.Foreground = Brushes.Gray;
                    });
                    // Unlike packaging, registration is awaited directly without Task.Run, and
                    // reports progress through the same bar.
                    await BulkSealRunner.RegisterAsync(_pub.State.Publisher!, _items,
                        _pub.State.ApiToken, _pub.State.ServiceUrl, null, null, prog);
                });
                if (_busyFailed) return;
                break;
            case 5:
                Close();
                return;
        }
        _page++;
        Render();
    }

    /// <summary>
    /// Disables all navigation and the page body and shows the bar at zero while work runs; an
    /// exception's message goes to the status line and sets _busyFailed; the finally block restores
    /// the controls whether the work succeeded or not.
    /// </summary>
    private async Task Busy(Func<Task> work)
    {
        _working = true;
        _back.IsEnabled = _next.IsEnabled = _later.IsEnabled = _body.IsEnabled = false;
        _bar.IsVisible = true; _bar.Value = 0;
        _busyFailed = false;
        try { await work(); } catch (Exception ex) { _busyFailed = true; Status(ex.Message, true); }
        finally
        {
            _working = false;
            _back.IsEnabled = _next.IsEnabled = _later.IsEnabled = _body.IsEnabled = true;
            _bar.IsVisible = false;
        }
    }

    /// <summary>
    /// Queues each item whose status is Sealed as a pending "register" entry with the license path,
    /// output path, package id and current UTC time, rewrites its reason, then jumps to Finished;
    /// items in other states are not queued.
    /// </summary>
    private void FinishLater()
    {
        foreach (var s in _items.Where(i => i.Status == BulkStatus.Sealed))
        {
            _pub.Pending.Add(new PendingPublish.Entry(_pub.State.LicensePath, s.OutputPath, s.PackageId, "register", null, DateTimeOffset.UtcNow));
            s.Reason = "Packaged and protected; registration left for later.";
        }
        _page = 5;
        Render();
    }

    private void Render()
    {
        // On page 2 this reads "Step 3 of 6   Catalog folder  ·  Instruments  ·  [Settings]  ·
        // …", bracketing the current step.
        _progressText.Text = $"Step {_page + 1} of {Titles.Length}   " +
            string.Join("  ·  ", Titles.Select((t, i) => i == _page ? $"[{t}]" : t));
        _title.Text = Titles[_page];
        // Back is hidden on the first and last pages; Finish later appears only on the Register
        // page.
        _back.IsVisible = _page > 0 && _page < 5;
        _later.IsVisible = _page == 4;
        _next.Content = _page == 5 ? "Close" : "Next";
        // Clearing the status on each render stops one page's message from carrying onto the next;
        // failed checks do not render, so their messages stay visible.
        _status.Text = "";
        // Page controls are rebuilt every time and filled from the window's fields, so values
        // persist only through those fields.
        _body.Children.Clear();
        switch (_page)
        {
            case 0: PageFolder(); break;
            case 1: PageList(); break;
            case 2: PageSettings(); break;
            case 3: PageSeal(); break;
            case 4: PageRegister(); break;
            case 5: PageFinished(); break;
        }
    }

    /// <summary>
    /// The button is docked right so the given box fills the remaining width.
    /// </summary>
    private StackPanel Row(Control box, string button, Func<Task> click)
    {
        var b = new Button { Content = button };
        b.Click += async (_, _) => await click();
        DockPanel.SetDock(b, Dock.Right);
        return new StackPanel { Children = { new DockPanel { Children = { b, box } } } };
    }

    /// <summary>
    /// Returns the first chosen folder's local path, or null when the picker is cancelled.
    /// </summary>
    private async Task<string?> PickFolder(string title)
    {
        var r = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return r.Count > 0 ? r[0].TryGetLocalPath() : null;
    }

    private void PageFolder()
    {
        _summary.Text = "Pick the folder that holds your catalog. Studio looks through it and every " +
            "folder inside it for instruments (a folder with info.xml and logic.lua). It only reads these folders.";
        var box = new TextBox { Text = _catalog, Watermark = "Catalog folder" };
        // Surrounding whitespace and quotes are stripped, so a pasted "C:\Cat" in quotes becomes
        // C:\Cat.
        box.TextChanged += (_, _) => _catalog = (box.Text ?? "").Trim().Trim('"');
        _body.Children.Add(Row(box, "Browse…", async () =>
            { var d = await PickFolder("Catalog folder"); if (d != null) box.Text = d; }));
    }

    private void PageList()
    {
        var invalid = _items.Count(i => i.Invalid != null);
        var sealed_ = _items.Count(i => i.AlreadySealed);
        _summary.Text = $"{_items.Count} instrument folders found" +
            (invalid > 0 ? $", {invalid} can't be packaged and protected" : "") +
            (sealed_ > 0 ? $", {sealed_} already packaged and protected in the output folder" : "") +
            ". Untick any you don't want to package and protect.";
        // Starts ticked when every valid item is selected; invalid items are ignored in that test.
        var all = new CheckBox { Content = "Select all", IsChecked = _items.All(i => i.Selected || i.Invalid != null) };
        var list = new StackPanel { Spacing = 2 };
        var boxes = new List<(CheckBox Box, BulkItem Item)>();
        foreach (var it in _items)
        {
            string note = it.Invalid != null ? $"  — can't package and protect: {it.Invalid}"
                : it.AlreadySealed ? "  — already packaged and protected (skipped unless you choose to replace)" : "";
            // Invalid items cannot be ticked and show red; items already packaged in the output
            // folder show dark goldenrod.
            var cb = new CheckBox
            {
                IsChecked = it.Selected,
                IsEnabled = it.Invalid == null,
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = $"{it.Name}   [{it.PackName}]   {it.RelativePath}{note}",
                    Foreground = it.Invalid != null ? Brushes.IndianRed : it.AlreadySealed ? Brushes.DarkGoldenrod : null,
                },
            };
            // Each box writes its state straight back to its item's Selected flag.
            cb.IsCheckedChanged += (_, _) => it.Selected = cb.IsChecked == true;
            boxes.Add((cb, it));
            list.Children.Add(cb);
        }
        all.IsCheckedChanged += (_, _) =>
        {
            // Setting each enabled box fires that box's own handler, which updates the item;
            // invalid items are left as they are.
            foreach (var (box, it) in boxes) if (it.Invalid == null) box.IsChecked = all.IsChecked == true;
        };
        _body.Children.Add(all);
        _body.Children.Add(list);
    }

    private void PageSettings()
    {
        var p = _pub.State.Publisher;
        _summary.Text = "These settings apply to every pack. Each pack id is your publisher id + \".\" + the " +
            "instrument name as a short name (the same rule as Package & Protect); duplicates get -2, -3.";
        var lic = new TextBox { Text = _pub.State.LicensePath, Watermark = "publisher-key.sislic" };
        var label = new SelectableTextBlock
        {
            Text = p == null ? "No Publisher file loaded." : $"Publisher: {p.PublisherId} ({p.Account})",
        };
        // Leaving the box reloads the publisher from the typed path and re-renders, so the
        // publisher label reflects the result.
        lic.LostFocus += (_, _) => { _pub.LoadPublisher(lic.Text ?? ""); Render(); };
        _body.Children.Add(new SelectableTextBlock { Text = "Publisher file" });
        _body.Children.Add(Row(lic, "Browse…", async () =>
        {
            var r = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Publisher file", AllowMultiple = false });
            if (r.Count > 0 && r[0].TryGetLocalPath() is { } path) { _pub.LoadPublisher(path); Render(); }
        }));
        _body.Children.Add(label);

        var outBox = new TextBox { Text = _output };
        outBox.TextChanged += (_, _) => _output = (outBox.Text ?? "").Trim().Trim('"');
        _body.Children.Add(new SelectableTextBlock { Text = "Output folder for .sisx files (outside the catalog; avoid OneDrive folders)" });
        _body.Children.Add(Row(outBox, "Browse…", async () =>
            { var d = await PickFolder("Output folder"); if (d != null) outBox.Text = d; }));

        var ver = new TextBox { Text = _version, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        ver.TextChanged += (_, _) => _version = (ver.Text ?? "").Trim();
        _body.Children.Add(new SelectableTextBlock { Text = "Version (all packs)" });
        _body.Children.Add(ver);

        var ow = new CheckBox { Content = "Replace packs that are already packaged and protected in the output folder", IsChecked = _overwrite };
        ow.IsCheckedChanged += (_, _) => _overwrite = ow.IsChecked == true;
        _body.Children.Add(ow);
    }

    private void PageSeal()
    {
        // Counts the items the run will process: selected, valid, and either not already packaged
        // or replaced. For example, 5 selected valid items with 2 already packaged and replace off
        // gives 3.
        var n = _items.Count(i => i.Selected && i.Invalid == null && (_overwrite || !i.AlreadySealed));
        _summary.Text = $"Next packages and protects {n} instruments into {_output}. If one fails, Studio notes why and carries on with the rest.";
    }

    private void PageRegister()
    {
        int n = _items.Count(i => i.Status == BulkStatus.Sealed);
        _summary.Text = $"{n} packs were packaged and protected. Next registers them with the store so they can be sold (each stays " +
            $"inactive until you connect its sale in Package & Protect). Finish later skips this for now; Studio will offer it again at start-up.";
    }

    private void PageFinished()
    {
        int Count(BulkStatus s) => _items.Count(i => i.Status == s);
        // Registered items also count as packaged, so 4 Sealed and 3 Registered reads "Packaged
        // and protected 7 (registered 3)".
        _summary.Text = $"Packaged and protected {Count(BulkStatus.Sealed) + Count(BulkStatus.Registered)} (registered {Count(BulkStatus.Registered)}), " +
            $"skipped {Count(BulkStatus.Skipped)}, failed {Count(BulkStatus.Failed)}. Output: {_output}";
        // One Auto row is added for the header and another for each item, so rows match the cells
        // placed by index.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,Auto,3*"), RowDefinitions = new RowDefinitions() };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        void Cell(int r, int col, string t, IBrush? fg = null, bool bold = false)
        {
            var tb = new SelectableTextBlock
            {
                Text = t, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 12, 2),
                Foreground = fg, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            };
            Grid.SetRow(tb, r); Grid.SetColumn(tb, col); grid.Children.Add(tb);
        }
        Cell(0, 0, "Instrument", bold: true); Cell(0, 1, "Result", bold: true); Cell(0, 2, "Detail", bold: true);
        int row = 1;
        foreach (var it in _items)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Failed items show red, skipped items gray, and every other status, including
            // pending, green.
            var colour = it.Status == BulkStatus.Failed ? Brushes.IndianRed
                : it.Status == BulkStatus.Skipped ? Brushes.Gray : Brushes.SeaGreen;
            Cell(row, 0, it.Name);
            Cell(row, 1, StatusLabel(it.Status), colour);
            Cell(row, 2, it.Reason);
            row++;
        }
        var save = new Button { Content = "Save report as CSV…" };
        save.Click += async (_, _) =>
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                { Title = "Save report", DefaultExtension = "csv", SuggestedFileName = "bulk-package-report.csv" });
            // A cancelled dialog or a file with no local path ends the handler silently.
            if (f?.TryGetLocalPath() is not { } path) return;
            // A write error is shown on the status line and the page stays as it is.
            try { System.IO.File.WriteAllText(path, BulkSealRunner.Csv(_items)); Status("Saved " + path, false); }
            catch (Exception ex) { Status(ex.Message, true); }
        };
        _body.Children.Add(save);
        _body.Children.Add(grid);
    }

    /// <summary>
    /// Any status not listed, such as one not yet processed, is shown as "pending".
    /// </summary>
    private static string StatusLabel(BulkStatus status) => status switch
    {
        BulkStatus.Sealed => "packaged and protected",
        BulkStatus.Registered => "registered",
        BulkStatus.Skipped => "skipped",
        BulkStatus.Failed => "failed",
        _ => "pending",
    };
}
