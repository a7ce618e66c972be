/*
 * Walks a user through adding a controller. It shows a list of known boards, then builds a
 * settings page for the chosen board where a COM port or BOOTSEL drive is picked. From there it
 * can back up, restore or flash firmware, and finally saves an AddedDevice record. Both pages are
 * built into the single `_page` host, and going Back rebuilds the list from scratch. Background
 * work reads each port's hello line and, for ESP boards, its chip, filling dictionaries that the
 * port list's template shows and that FillPorts uses to choose a selection. Every write to a port
 * is bracketed by `_holdPort` and PortBroker.Release, and long work runs under `_cancel`, which
 * Back and closing the window cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Platform.Storage;
using IO = System.IO;
using Ports = System.IO.Ports;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using static InstrumentStudio.Core.Live;
using Threading = System.Threading;

namespace InstrumentStudio.Ui;

/// <summary>
/// Add a device: pick the board, find the port it is on, and optionally
/// flash it before it is saved.
/// </summary>
public sealed class AddDeviceWindow : Window
{
    /// <summary>
    /// Opens a port for identification; passed to PortIdentify.IdentifyAllAsync by both DetectAsync
    /// and IdentifyAsync. Being static, a replacement applies to every AddDeviceWindow at once.
    /// </summary>
    public static System.Func<string, bool, IIdentifyPort> PortOpener { get; set; }
        = PortIdentify.OpenSerial;

    /// <summary>
    /// Tells the identifier which ports to leave alone. A port is in use when it is the same device
    /// as the NICE helper's port, or when SerialClaims reports it claimed by an owner other than
    /// the tag given here. Any exception makes the answer false, so the port is treated as free.
    /// </summary>
    public static System.Func<string, bool> PortInUse { get; set; } = port =>
    {
        try
        {
            // The NICE helper's own port counts as in use.
            if (Nice.Present)
            {
                var nicePort = Nice.PortName;
                if (nicePort is not null && SerialClaims.SameDevice(nicePort, port))
                {
                    return true;
                }
            }
            return SerialClaims.IsClaimedByOther(port, "add-device-identify");
        }
        catch { return false; }
    };

    /// <summary>
    /// Asks the application to let go of a port before this window writes to it. It is called off
    /// the UI thread, and a true result must always be paired with PortBroker.Release(port) once
    /// the write is over.
    /// </summary>
    private readonly System.Func<string, bool> _holdPort;
    /// <summary>
    /// Optional source of the ports Studio already drives, mapped to the id each controller
    /// reported. A null delegate, or one that throws, is read as an empty map everywhere it is
    /// used.
    /// </summary>
    private readonly System.Func<IReadOnlyDictionary<string, string>> _controllers;
    /// <summary>
    /// Single host for both pages; ShowBoards and ShowSettings each replace its Content rather than
    /// stacking views.
    /// </summary>
    private readonly ContentControl _page = new();
    /// <summary>
    /// Null until a board card or the detected shortcut is clicked. Back does not reset it, so once
    /// any board has been picked, DetectAsync never again inserts its shortcut button.
    /// </summary>
    private AddDeviceBoard _board;
    /// <summary>
    /// Created just before a backup, restore or flash and reset to null in the finally blocks. Back
    /// and the window's Closing event cancel whatever it holds at that moment.
    /// </summary>
    private Threading.CancellationTokenSource _cancel;
    /// <summary>
    /// Stops a second IdentifyAsync from starting while one is still reading ports, for example
    /// when Refresh is pressed during the first scan.
    /// </summary>
    private bool _identifying;
    /// <summary>
    /// Null until Run saves a device; the caller reads it after the dialog closes to learn what was
    /// added.
    /// </summary>
    public AddedDevice Result { get; private set; }

    /// <summary>
    /// Shared brushes, built once for every window and dialog in this class.
    /// </summary>
    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#1B1E24"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#242832"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#3D7BD9"));
    private static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#C0392B"));
    private static readonly IBrush DangerHover = new SolidColorBrush(Color.Parse("#A93226"));
    private static readonly IBrush DangerPressed = new SolidColorBrush(Color.Parse("#922B21"));

    // A danger-styled button's content presenter. Explicit setters on the
    // presenter, so the theme's own hover and pressed colours do not win.
    internal static Avalonia.Styling.Style DangerStyle(
        System.Func<Avalonia.Styling.Selector, Avalonia.Styling.Selector> sel, IBrush bg) =>
        new(sel)
        {
            Setters =
            {
                new Avalonia.Styling.Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, bg),
                new Avalonia.Styling.Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, Brushes.White),
                new Avalonia.Styling.Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, bg),
            }
        };

    /// <summary>
    /// Yields three new styles on each call, for the normal, pointer-over and pressed states of a
    /// button carrying the "danger" class. Each targets the template's PART_ContentPresenter. A
    /// dialog must both add these to its Styles and add the class to the button for them to apply.
    /// </summary>
    public static IEnumerable<Avalonia.Styling.IStyle> DangerStyles()
    {
        yield return DangerStyle(x => x.OfType<Button>().Class("danger").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"), Danger);
        yield return DangerStyle(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"), DangerHover);
        yield return DangerStyle(x => x.OfType<Button>().Class("danger").Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"), DangerPressed);
    }

    /// <summary>
    /// Shows a modal yes/no question over this window and returns true only when the yes button was
    /// clicked. Escape (IsCancel), the no button and the title-bar close all leave result false.
    /// With danger set, the no button becomes the default, so Enter declines; otherwise Enter
    /// accepts.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Ask(
        string title, string text, string yesLabel, string noLabel, bool danger)
    {
        bool result = false;
        var box = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Bg,
        };
        var yes = danger ? new Button { Content = yesLabel, Background = Danger, Foreground = Brushes.White } : new Button { Content = yesLabel, Background = Accent };
        var no = new Button { Content = noLabel, IsDefault = danger, IsCancel = true };
        if (!danger)
        {
            yes.IsDefault = true;
        }
        else
        {
            yes.Classes.Add("danger");
            box.Styles.AddRange(DangerStyles());
        }
        yes.Click += (_, _) => { result = true; box.Close(); };
        no.Click += (_, _) => box.Close();
        box.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, yes },
                },
            },
        };
        // ShowDialog with this window as owner is what makes CenterOwner place the box over the
        // dialog, and the await only returns once the box is closed.
        await box.ShowDialog(this);
        return result;
    }

    // The last question before a write. Cancel is the default, so Enter
    // never flashes.
    private async System.Threading.Tasks.Task<bool> ConfirmFlash(string text)
    {
        // Stays false unless the Flash button itself is clicked, so closing the box any other way
        // reads as a refusal.
        bool result = false;
        var box = new Window
        {
            Title = "Flash device",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Bg,
        };
        var yes = new Button { Content = "Flash", Background = Danger, Foreground = Brushes.White };
        yes.Classes.Add("danger");
        box.Styles.AddRange(DangerStyles());
        var no = new Button { Content = "Cancel", IsDefault = true, IsCancel = true };
        yes.Click += (_, _) => { result = true; box.Close(); };
        no.Click += (_, _) => box.Close();
        box.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, yes },
                },
            },
        };
        await box.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Collects the channels already used by saved devices with the same prefix, ignoring case, and
    /// returns the first catalog channel not among them. For example, if saved devices of this
    /// prefix use A and B and the catalog lists A, B, C, the result is C. When every channel is
    /// taken, the fallback is "A".
    /// </summary>
    private static string NextFreeChannel(AddDeviceBoard b)
    {
        var used = AddedDevices.Load().Where(d => d.Prefix.Equals(b.Prefix, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Channel).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return AddDeviceCatalog.Channels.FirstOrDefault(c => !used.Contains(c)) ?? "A";
    }

    // ---------- list of known boards ----------

    public AddDeviceWindow(Func<string, bool> holdPort, Func<IReadOnlyDictionary<string, string>> controllers = null)
    {
        _holdPort = holdPort;
        _controllers = controllers;
        Title = "Add controller";
        Width = 560;
        Height = 620;
        MinWidth = 420;
        MinHeight = 360;
        Background = Bg;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _page;
        // Building the first page also starts background port detection for the shortcut button.
        ShowBoards();
        // Closing the window cancels any running backup, restore or flash through the token it was
        // given.
        Closing += (_, _) => _cancel?.Cancel();
    }

    /// <summary>
    /// Maps a catalog icon key to the short text drawn on the board card; an unknown key shows "?".
    /// </summary>
    private static string Badge(string icon) => icon switch
    {
        "pico" => "PICO",
        "mega" => "MEGA",
        "uno" => "UNO",
        "nano" => "NANO",
        "leonardo" => "LEO",
        "micro" => "MICRO",
        "esp32" => "ESP",
        "nice" => "NICE",
        _ => "?",
    };

    // Ports whose board is already known, so they are not probed.
    private static Dictionary<string, PortIdentity> KnownPorts(System.Collections.Generic.IReadOnlyDictionary<string, string> veltevik)
    {
        // Case-insensitive, so port names that differ only in letter case share one entry.
        var known = new Dictionary<string, PortIdentity>(StringComparer.OrdinalIgnoreCase);

        // A port Studio already holds belongs to one of its running
        // controllers. Its board comes from Studio, not from a probe,
        // because the port is too busy to answer.
        foreach (var (port, id) in veltevik)
        {
            // Parses a made-up hello line built from the id Studio reported, so a busy port gets
            // the same kind of identity a real answer would give. The Note marks it as connected
            // in Studio, and DetectAsync later drops every entry that has a Note.
            var parsed = PortIdentify.Parse(port, new[] { "HELLO " + id });
            known[port] = parsed with { Note = (parsed.Device?.Name ?? id) + ", connected in Studio" };
        }

        // The NICE knob's port is answered from the live helper.
        try
        {
            if (Nice.Present)
            {
                var nicePort = Nice.PortName;
                if (nicePort is not null)
                {
                    // The NICE port is written after the controllers, so it overwrites any
                    // controller entry for the same port. Its Note is cleared, which keeps it
                    // among the ports DetectAsync can suggest.
                    known[nicePort] = PortIdentify.Parse(nicePort, new[] { "HELLO NICE" }.Concat(Nice.InfoLines())) with { Note = null };
                }
            }
        }
        catch { }
        // If the NICE helper throws, the empty catch leaves only the Studio controller entries in
        // the result.
        return known;
    }

    private async System.Threading.Tasks.Task DetectAsync(StackPanel list)
    {
        try
        {
            System.Collections.Generic.IReadOnlyDictionary<string, string> veltevik;
            // Same fallback as elsewhere: a missing or failing controller source counts as no
            // controllers.
            try { veltevik = _controllers?.Invoke() ?? new Dictionary<string, string>(); }
            catch { veltevik = new Dictionary<string, string>(); }

            var all = SerialPortList.List();
            // Runs the port identification on the thread pool and awaits the dictionary it
            // produces. The await resumes on the UI thread, which is why the button can be
            // inserted into the list afterwards.
            var detected = await System.Threading.Tasks.Task.Run(() =>
                PortIdentify.IdentifyAllAsync(all, PortInUse, KnownPorts(veltevik), PortOpener));

            // Stored even when no device is suggested, so callers can see what each port answered.
            Detected = detected;
            // Keeps only ports without a Note, so controllers Studio already drives are never
            // offered as new devices.
            var kept = detected.Values.Where(i => i.Note is null).ToList();
            var device = PortIdentify.SuggestDevice(kept);
            // Nothing is added when no device stands out, or when the user already opened a
            // board's settings while the scan was running.
            if (device is null || _board is not null)
            {
                return;
            }

            // Lists every kept port that answered as the suggested device, comma-separated, in the
            // button text.
            var ports = string.Join(", ", kept.Where(i => i.Device == device).Select(i => i.Port));
            var found = new Avalonia.Controls.Button
            {
                Name = "DetectedButton",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Accent,
                Padding = new Thickness(10, 8),
                Content = new SelectableTextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    IsHitTestVisible = false,
                    Text = $"Found {device.Name} on {ports}. Set it up",
                },
            };
            found.Click += (_, _) => ShowSettingsFor(device.Name);
            // Inserted at index 0 so the shortcut sits above the catalog cards.
            list.Children.Insert(0, found);
        }
        catch
        {
            // Detection is only a shortcut; the list works without it.
        }
    }

    /// <summary>
    /// Null until the first detection finishes; afterwards it holds what every scanned port
    /// answered as.
    /// </summary>
    public IReadOnlyDictionary<string, PortIdentity> Detected { get; private set; }

    private void ShowBoards()
    {
        var list = new StackPanel { Spacing = 6 };
        // One card per catalog entry, in catalog order; clicking a card opens that board's
        // settings page.
        foreach (var b in AddDeviceCatalog.All)
        {
            var card = new Button
            {
                Content = new DockPanel
                {
                    Children =
                    {
                        new Border
                        {
                            Width = 52, Height = 36, Margin = new Thickness(0, 0, 12, 0),
                            CornerRadius = new CornerRadius(4), Background = Accent,
                            Child = new SelectableTextBlock
                            {
                                Text = Badge(b.Icon), FontWeight = FontWeight.Bold, FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                        new StackPanel
                        {
                            Children =
                            {
                                new SelectableTextBlock
                                    { Text = b.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                                new SelectableTextBlock
                                    { Text = b.Subtitle, Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap },
                            },
                        },
                    },
                },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Card,
                Padding = new Thickness(10, 8),
            };
            card.Click += (_, _) => { _board = b; ShowSettings(); };
            list.Children.Add(card);
        }

        _page.Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                Top(new SelectableTextBlock { Text = "Pick the device to add", FontSize = 16, Margin = new Thickness(0, 0, 0, 10) }),
                new ScrollViewer { Content = list },
            },
        };
        // Fire-and-forget; DetectAsync catches its own exceptions, so the discarded task cannot
        // fault unobserved.
        _ = DetectAsync(list);
    }

    private static Control Top(Control c)
    {
        // Sets the attached dock property and returns the same control, so it can be placed inline
        // inside a collection initializer.
        DockPanel.SetDock(c, Dock.Top);
        return c;
    }

    private static Control Bottom(Control c)
    {
        DockPanel.SetDock(c, Dock.Bottom);
        return c;
    }

    public void ShowSettingsFor(string name)
    {
        // Exact, case-sensitive name match; First throws when no catalog board has that name.
        _board = AddDeviceCatalog.All.First(x => x.Name == name);
        ShowSettings();
    }

    private void ShowSettings()
    {
        // Everything below is local to this call and captured by the handlers, so reopening the
        // page starts with empty chip and identity maps.
        var panel = new StackPanel { Spacing = 10 };

        // The ESP chip found on each port, shown beside it in the list.
        var chips = new Dictionary<string, EspChipInfo>(System.StringComparer.OrdinalIgnoreCase);

        // What each port answered as when it was read.
        var ids = new Dictionary<string, PortIdentity>(System.StringComparer.OrdinalIgnoreCase);

        // ESP handling (chip probing and the port suggestion) applies only when the board's MCU
        // name starts with "esp32", ignoring case.
        bool isEsp = _board.Mcu.StartsWith("esp32", System.StringComparison.OrdinalIgnoreCase);
        // True only while FillPorts is setting ItemsSource and SelectedItem, so SelectionChanged
        // can tell those changes from a user's click.
        bool filling = false;
        var ports = new ComboBox { MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Choose a COM port" };
        // Each row shows the port's label, then any chip note, then what the port answered as.
        // Ports that PortSafety rates Unlikely for this board are drawn at half opacity rather
        // than hidden.
        ports.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<SerialPortInfo>((p, _) =>
        {
            if (p is null)
            {
                return new SelectableTextBlock();
            }
            // What the port answered as, when it was read, is shown along
            // with the chip.
            return new SelectableTextBlock
            {
                Text = PortSafety.ListLabel(_board, p) + SerialPortCatalog.ChipNote(chips, p.Port) + (ids.TryGetValue(p.Port, out var id) ? " — " + id.Summary : ""),
                // Not free, but not a dead end either: "Show all ports"
                // offers it anyway.
                Opacity = PortSafety.Match(_board, p) == PortMatch.Unlikely ? 0.5 : 1.0,
            };
        });
        var showAll = new CheckBox { Content = "Show all ports" };
        ToolTip.SetTip(showAll, "Also list Bluetooth and unknown ports, which are hidden because they are probably not this controller.");
        var drives = new ComboBox { MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "No BOOTSEL drive found" };
        // The port the user chose. It outlives refills and stays in the filtered list even when
        // that list would otherwise hide it. IdentifyAsync also sets it when exactly one port
        // answers as this board.
        string handPick = null;
        ports.SelectionChanged += (_, _) =>
        {
            // Our own repopulation and default selection must not count as the
            // user's choice, or the recommended default never applies.
            if (!filling && ports.SelectedItem is SerialPortInfo sp)
            {
                handPick = sp.Port;
            }
        };
        var refresh = new Button { Content = "Refresh" };

        System.Collections.Generic.IReadOnlyDictionary<string, string> Controllers()
        {
            try { return _controllers?.Invoke() ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }

        // Classifies the current ports using the controllers Studio holds, remembered port hints
        // and the chips probed so far.
        System.Collections.Generic.IReadOnlyList<SerialPortEntry> Classify() =>
            SerialPortCatalog.Scan(
                Controllers(),
                PortMemory.Load(null).Hints(null, null),
                chips);

        // Refreshes either the COM port list or the BOOTSEL drive list, depending on how the board
        // connects.
        void FillPorts()
        {
            if (_board.UsesComPort)
            {
                // Read before the list is replaced, because the selection churn during the refill
                // must not change it.
                var keep = handPick;
                var all = SerialPortList.List();

                // A chip whose port is gone is forgotten.
                foreach (var gone in chips.Keys.Where(k => !all.Any(p => p.Port.Equals(k, System.StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    chips.Remove(gone);
                }
                // Unless Show all ports is ticked, ports rated Unlikely are dropped, except the
                // hand-picked one.
                var shown = showAll.IsChecked == true
                    ? all
                    : all.Where(p => PortSafety.Match(_board, p) != PortMatch.Unlikely || p.Port == keep).ToList();

                // The recommended board when nothing was picked by hand: what is
                // left after the controllers Studio already holds are removed.
                string suggested = null;
                if (isEsp)
                {
                    // Only ESP boards get a suggestion; if classification throws, suggested stays
                    // null and the default pick applies.
                    try { suggested = SerialPortCatalog.SuggestAmong(Classify(), shown.Select(p => p.Port)); } catch { }
                }

                // The try/finally guarantees filling is cleared even if setting the items throws,
                // otherwise later user picks would be ignored.
                filling = true;
                try
                {
                    ports.ItemsSource = shown;
                    // Selection order: the hand pick if it is still listed, then the suggestion,
                    // then PortSafety's default. For example, if the hand-picked COM5 has been
                    // unplugged, the first lookup gives null and the suggestion is used.
                    ports.SelectedItem = (keep is null ? null : shown.FirstOrDefault(p => p.Port == keep))
                                        ?? (suggested is null ? null : shown.FirstOrDefault(p => p.Port == suggested))
                                        ?? PortSafety.PickDefault(_board, shown);
                }
                finally { filling = false; }
            }
            else
            {
                var found = Uf2Drives.List();
                drives.ItemsSource = found;
                // Selects the first drive found, or nothing, which leaves the placeholder text
                // visible.
                drives.SelectedItem = found.Count > 0 ? found[0] : null;
            }
        }

        refresh.Click += async (_, _) =>
        {
            // Order matters here: the list is rebuilt for the current ports first, then chips are
            // probed and ports identified, and each of those refills the list again with what it
            // learned.
            FillPorts();
            await ProbeChipsAsync();
            await IdentifyAsync();
        };
        // Ticking or unticking only refilters the list; it does not probe anything.
        showAll.IsCheckedChanged += (_, _) => FillPorts();

        // Stays null until the page is fully built, so Say called before then writes nothing.
        TextBox logBox = null;

        // Appends a line and scrolls to the end. Unlike Log it writes directly, so it must only be
        // called on the UI thread.
        void Say(string s)
        {
            if (logBox is null)
            {
                return;
            }
            logBox.Text += s + "\n";
            logBox.CaretIndex = logBox.Text.Length;
        }

        panel.Children.Add(new SelectableTextBlock { Text = _board.Name, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new SelectableTextBlock { Text = _board.Subtitle, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });

        if (_board.UsesComPort)
        {
            panel.Children.Add(Labeled("COM port", FillAndButton(ports, refresh)));
            var find = new Button { Content = "Find my controller" };
            find.Click += async (_, _) =>
            {
                find.IsEnabled = false;
                // Snapshot of the ports present before the user replugs the cable; Update compares
                // later lists against it.
                var watcher = new PortWatcher(SerialPortList.List().Select(p => p.Port));
                Say("Unplug the controller's USB cable, then plug it back in (waiting up to 20 seconds)...");
                string found = null;
                var until = System.DateTime.UtcNow.AddSeconds(20);
                // Polls every 400 ms for up to 20 seconds, stopping early once a port is found or
                // the window is no longer visible.
                while (found is null && System.DateTime.UtcNow < until && IsVisible)
                {
                    await System.Threading.Tasks.Task.Delay(400);
                    // The ports are listed off the UI thread.
                    var now = await System.Threading.Tasks.Task.Run(() => SerialPortList.List().Select(p => p.Port).ToList());
                    found = watcher.Update(now);
                }
                if (found is null)
                {
                    Say("No port appeared. Check the cable (some are charge-only) and the driver, then try again.");
                }
                else
                {
                    // Show it, and select it, rather than filtering it out of
                    // a list that never contained it.
                    var p = SerialPortList.List().FirstOrDefault(q => q.Port == found);
                    // A found port that would be filtered out turns on Show all ports. Setting the
                    // checkbox also triggers a refill through its handler.
                    if (p is not null && PortSafety.Match(_board, p) == PortMatch.Unlikely)
                    {
                        showAll.IsChecked = true;
                    }
                    FillPorts();
                    // This selection happens outside FillPorts, with filling false, so
                    // SelectionChanged records it as the hand pick.
                    ports.SelectedItem = ports.ItemsSource is IEnumerable<SerialPortInfo> rows
                        ? rows.FirstOrDefault(q => q.Port == found) : null;
                    Say($"Found it: {(p is null ? found : PortSafety.Describe(p))}.");
                }
                find.IsEnabled = true;
            };
            ToolTip.SetTip(find, "Unplug the controller and plug it back in; Studio picks the port that appears.");

            panel.Children.Add(new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(90, 0, 0, 0),
                Children =
                {
                    new Border { Margin = new Thickness(0, 0, 10, 4), Child = find },
                    new Border { Margin = new Thickness(0, 0, 0, 4), Child = showAll },
                },
            });
        }
        else
        {
            panel.Children.Add(new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Put the Pico in BOOTSEL mode:\n" +
                    "1. Unplug the USB cable.\n" +
                    "2. Hold the BOOTSEL button.\n" +
                    "3. Plug the USB cable back in.\n" +
                    "4. Release BOOTSEL. The Pico appears as a drive named " +
                    (_board.Mcu == "rp2350" ? "RP2350" : "RPI-RP2") + " (or similar). Then press Refresh.",
            });
            panel.Children.Add(Labeled("Drive", FillAndButton(drives, refresh)));
        }

        // Ticked by default only when the board has a flash method.
        var flash = new CheckBox { Content = "Flash device", IsChecked = _board.Flash != FlashMethod.None };
        ToolTip.SetTip(flash, FirmwareTips.FlashCheckbox(_board));
        // A BOOTSEL board cannot be added without writing firmware to its drive, so the box is
        // forced on and locked.
        if (!_board.UsesComPort)
        {
            // A board on a BOOTSEL drive is only ever added by flashing it.
            flash.IsChecked = true;
            flash.IsEnabled = false;
        }
        panel.Children.Add(flash);

        // Starts at the next channel unused by saved devices of this prefix, and is disabled for
        // boards without a channel.
        var channel = new ComboBox { ItemsSource = AddDeviceCatalog.Channels, SelectedItem = NextFreeChannel(_board), MinWidth = 80, IsEnabled = _board.HasChannel };
        var channelRow = Labeled("Channel", channel);

        // NICE boards have no channel, so the field is hidden for them.
        channelRow.IsVisible = !_board.Nice;
        panel.Children.Add(channelRow);

        // The example id uses channel A and the first pin label from the hardware catalog for this
        // board, or D2 when none is found. For a board whose first pin is D2 it reads prefix_A_D2.
        panel.Children.Add(new SelectableTextBlock
        {
            IsVisible = !_board.Nice,
            Classes = { "hint" }, Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            Text = _board.HasChannel
                ? "Use a different channel for each controller of the same type. Ids then read " + _board.Prefix + "_<channel>_<pin>, e.g. " + _board.Prefix + "_A_" + (HwIdCatalog.FindBoard(_board.CatalogName)?.Pins.FirstOrDefault()?.Label ?? "D2") + "."
                : "This device has no channel in its ids.",
        });

        // Shown only for boards that have an old-bootloader variant; its value goes into the flash
        // call and the saved record.
        var old = new CheckBox { Content = "Use old bootloader", IsVisible = _board.HasOldBootloader };
        ToolTip.SetTip(old, "Older and clone Nanos use the old bootloader (57600 baud). New ones use 115200.");
        panel.Children.Add(old);

        // For NICE boards, the first saved device with the same prefix supplies the starting
        // values of the two reverse boxes.
        var existing = _board.Nice ? AddedDevices.Load().FirstOrDefault(x => x.Prefix.Equals(_board.Prefix, System.StringComparison.OrdinalIgnoreCase)) : null;
        var reverse = new CheckBox { Content = "Reverse outer ring", IsVisible = _board.Nice, IsChecked = existing?.OuterReversed ?? false };
        var reverseIn = new CheckBox { Content = "Reverse inner ring", IsVisible = _board.Nice, IsChecked = existing?.InnerReversed ?? false };
        ToolTip.SetTip(reverse, "Swaps the turn direction of the outer ring. Stored on the knob: applied when flashing, or sent to the knob when Flash device is off.");
        ToolTip.SetTip(reverseIn, "Swaps the turn direction of the inner ring. Stored on the knob: applied when flashing, or sent to the knob when Flash device is off.");
        panel.Children.Add(reverse);
        panel.Children.Add(reverseIn);

        // Starting steps come from the first saved device with this prefix, or 2 when there is
        // none.
        var steps = AddedDevices.Load().FirstOrDefault(x => x.Prefix.Equals(_board.Prefix, System.StringComparison.OrdinalIgnoreCase))?.Steps ?? 2;
        var stepCombo = new ComboBox
        {
            IsVisible = _board.Nice,
            MinWidth = 0, MaxWidth = 260, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "2 steps per click (default)", "4 steps per click", "1 step per click" },
            SelectedIndex = VeltevikProtocol.NiceSteps(steps) switch { 1 => 2, 4 => 1, _ => 0 },
        };
        ToolTip.SetTip(stepCombo, "Encoder transitions per detent click. If clicks are missed (several clicks give one step), pick 2 or 1. If one click gives two steps, pick a higher value. Stored on the knob: applied when flashing, or sent to the knob when Flash device is off.");
        panel.Children.Add(stepCombo);

        // Inverse of the mapping above: for example, index 1 gives 4, and an unselected combo (-1)
        // falls to 2.
        int NiceSteps() => stepCombo.SelectedIndex switch { 1 => 4, 2 => 1, _ => 2 };

        // Whether this board can be flashed here, and if not, why.
        var status = new SelectableTextBlock { Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap, Text = BreakablePaths(DeviceFlasher.Check(_board).Item2) };
        ToolTip.SetTip(status, FirmwareTips.For(status.Text));
        panel.Children.Add(status);

        var log = new TextBox { IsReadOnly = true, AcceptsReturn = true, Height = 150, FontFamily = new FontFamily("Consolas,Menlo,monospace"), FontSize = 11, TextWrapping = TextWrapping.Wrap };

        // Flashing and backups report from other threads, so lines go
        // through the UI thread.
        void Log(string s)
        {
            // Posting keeps lines in the order they are logged, even from background threads; a
            // call on the UI thread is also deferred rather than written at once.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                log.Text += s + "\n";
                log.CaretIndex = log.Text.Length;
            });
        }

        // Asks the ESP32 ports which chip they carry, off the UI thread, and
        // shows the answers in the list.
        async System.Threading.Tasks.Task ProbeChipsAsync()
        {
            // Chips are only probed for ESP boards that connect over a COM port.
            if (!isEsp || !_board.UsesComPort)
            {
                return;
            }
            List<string> ask;
            try
            {
                // Only candidates whose chip is not yet known are asked. FillPorts forgets chips
                // of ports that vanished, so a replugged port is asked again.
                ask = SerialPortCatalog.ProbeCandidates(Classify())
                    .Where(p => !chips.ContainsKey(p)).ToList();
            }
            catch { return; }
            if (ask.Count == 0)
            {
                return;
            }
            IReadOnlyDictionary<string, EspChipInfo> found;
            try
            {
                found = await System.Threading.Tasks.Task.Run(() => EspIdentifier.RunAsync(ask));
            }
            catch { return; }
            foreach (var (port, chip) in found)
            {
                chips[port] = chip;
            }
            // Once the page has gone away there is no list to refresh.
            if (IsVisible)
            {
                FillPorts();
            }
        }

        // Reads the hello line of the devices on the ports, because the
        // name alone is a guess. A single port that answers as this board
        // becomes the pick, even when it was hidden.
        async System.Threading.Tasks.Task IdentifyAsync()
        {
            // A board that uses a drive has no ports to read, and a scan already running is not
            // repeated.
            if (!_board.UsesComPort || _identifying)
            {
                return;
            }
            _identifying = true;
            try
            {
                var all = SerialPortList.List();
                var known = KnownPorts(Controllers());
                var result = await System.Threading.Tasks.Task.Run(() => PortIdentify.IdentifyAllAsync(all, PortInUse, known, PortOpener));
                foreach (var (port, id) in result)
                {
                    // Merged rather than replaced, so earlier answers stay. The template only
                    // looks up ports that are actually listed.
                    ids[port] = id;
                }
                if (!IsVisible)
                {
                    return;
                }
                // Ports whose answer named exactly this board.
                var match = result.Values.Where(i => i.Device == _board).Select(i => i.Port).ToList();

                // The automatic pick happens only when the user has not chosen and exactly one
                // port matches; with two matches nothing is chosen. If the match is hidden by the
                // filter, Show all ports is turned on so it can be shown.
                if (handPick is null && match.Count == 1)
                {
                    if (showAll.IsChecked != true && !(ports.ItemsSource as IEnumerable<SerialPortInfo> ?? Array.Empty<SerialPortInfo>()).Any(p => p.Port == match[0]))
                    {
                        showAll.IsChecked = true;
                    }
                    handPick = match[0];
                }
                // Refilling redraws the rows with the new answers and applies the pick made above.
                FillPorts();
            }
            catch
            {
                // A failed probe is not worth reporting: the adapter-name
                // filter and the manual list are still there.
            }
            finally
            {
                _identifying = false;
            }
        }

        // Backup and restore buttons exist only for boards flashed with esptool.
        if (_board.Flash == FlashMethod.Esptool)
        {
            var backup = new Button { Content = "Back up firmware" };
            var restore = new Button { Content = "Restore firmware…" };
            ToolTip.SetTip(backup, "Reads everything on the controller into a file in " + FirmwareBackup.DefaultFolder() + ", so it can be put back later with Restore firmware.\n\nesptool: a free tool that writes firmware onto ESP32 boards.");
            ToolTip.SetTip(restore, "Writes a backup made with Back up firmware back onto the controller. Everything on it is replaced.\n\nesptool: a free tool that writes firmware onto ESP32 boards.");

            // Runs a backup or restore on the selected port while Studio has
            // let go of it, and takes the port back afterwards.
            async System.Threading.Tasks.Task RunProcessAsync(System.Func<string, System.Threading.Tasks.Task> work)
            {
                // Works on whatever port is selected when the button is pressed.
                var port = (ports.SelectedItem as SerialPortInfo)?.Port;
                if (port is null)
                {
                    log.Text = "Choose the controller's COM port.";
                    return;
                }
                backup.IsEnabled = restore.IsEnabled = false;

                bool held = false;
                try
                {
                    // Freeing the port can block, so it runs off the UI thread.
                    var free = await System.Threading.Tasks.Task.Run(() => _holdPort(port));
                    if (!free)
                    {
                        Log(PortSafety.BusyMessage(port));
                        return;
                    }
                    // Set only after the hold succeeded, so the finally block releases exactly
                    // what was taken.
                    held = true;
                    // Even when the application has let go, another program may still hold the
                    // port; three seconds are allowed for it to open.
                    if (!await PortSafety.CanOpenAsync(port, System.TimeSpan.FromSeconds(3)))
                    {
                        Log(PortSafety.BusyMessage(port));
                        return;
                    }
                    await work(port);
                }
                catch (System.Exception ex)
                {
                    Log("Failed: " + ex.Message);
                }
                finally
                {
                    if (held)
                    {
                        PortBroker.Release(port);
                    }
                    backup.IsEnabled = restore.IsEnabled = true;
                    // Clears the token the work created, so a later Back or close no longer points
                    // at finished work.
                    _cancel = null;
                }
            }

            backup.Click += async (_, _) =>
                await RunProcessAsync(async port =>
                {
                    // The token is created inside the work so that Back or closing the window can
                    // cancel the backup.
                    _cancel = new Threading.CancellationTokenSource();
                    await FirmwareBackup.BackupAsync(_board.Prefix, port, Log, _cancel.Token);
                });
            restore.Click += async (_, _) =>
            {
                var folder = FirmwareBackup.DefaultFolder();
                // Created first so the picker can be pointed at it even when no backup has been
                // made yet.
                IO.Directory.CreateDirectory(folder);
                var picked = await StorageProvider.TryGetFolderFromPathAsync(new System.Uri(folder));
                var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Choose a firmware backup",
                    AllowMultiple = false,
                    SuggestedStartLocation = picked,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Firmware backup") { Patterns = new[] { "*.bin" } } },
                });
                // Cancelling the picker, or choosing a file with no local path, ends the restore
                // quietly.
                var file = files.Count > 0 ? files[0].TryGetLocalPath() : null;
                if (file is null)
                {
                    return;
                }

                // A non-null result is a message explaining why the file cannot be restored, and
                // it stops the restore.
                var problem = FirmwareBackup.CheckRestoreFile(file);
                if (problem is not null)
                {
                    Log(problem);
                    return;
                }

                // Sidecar details are optional; when absent, the question simply omits the backup
                // date, chip and address.
                var details = FirmwareBackup.ReadSidecar(file);
                // With no port selected the question shows an empty port name, and RunProcessAsync
                // then asks for a port after the user confirms.
                var port = (ports.SelectedItem as SerialPortInfo)?.Port ?? "";
                var text = $"Restore {System.IO.Path.GetFileName(file)} to the controller on {port}?" +
                    (details is null ? "" : $"\n\nBacked up {details.Date} from {details.Chip} ({details.Mac}).") +
                    "\n\nEverything on the controller is replaced by the backup.";
                if (!await Ask("Restore firmware", text, "Restore", "Cancel", danger: true))
                {
                    Log("Cancelled. Nothing was written.");
                    return;
                }

                await RunProcessAsync(async p =>
                {
                    _cancel = new Threading.CancellationTokenSource();
                    await FirmwareBackup.RestoreAsync(p, file, Log, _cancel.Token);
                });
            };

            panel.Children.Add(new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border { Margin = new Thickness(0, 0, 8, 4), Child = backup },
                    restore,
                },
            });
        }
        // The log sits below the backup buttons for esptool boards and directly below the status
        // line for the others.
        panel.Children.Add(log);

        // From here on, Say writes into the log.
        logBox = log;
        var back = new Button { Content = "Back" };
        // Cancels any running work before rebuilding the board list, which also starts a fresh
        // detection.
        back.Click += (_, _) => { _cancel?.Cancel(); ShowBoards(); };
        // The label says whether Add also flashes.
        var @add = new Button { Content = DeviceFlasher.AddButtonLabel(flash.IsChecked == true), IsDefault = true, Background = Accent };
        // Keeps the Add button's wording in step with the Flash device box.
        flash.IsCheckedChanged += (_, _) => @add.Content = DeviceFlasher.AddButtonLabel(flash.IsChecked == true);
        // Becomes true once a device is saved; a further Run then only closes the window.
        bool done = false;

        async void Run()
        {
            if (done)
            {
                Close();
                return;
            }

            // Boards without a channel save an empty channel, and the flashing calls substitute
            // "A" for it.
            var letter = _board.HasChannel ? (channel.SelectedItem as string ?? "A") : "";
            var port = (ports.SelectedItem as SerialPortInfo)?.Port;
            var drive = (drives.SelectedItem as Uf2Drive)?.Root;
            bool flashing = flash.IsChecked == true;
            if (_board.UsesComPort && port is null)
            {
                log.Text = "Choose the controller's COM port.";
                return;
            }
            if (!_board.UsesComPort && drive is null)
            {
                log.Text = "No BOOTSEL drive selected. Follow the steps above, then Refresh.";
                return;
            }
            // Add and Back stay disabled until the finally block, so a second run cannot start and
            // the page cannot be left mid-write.
            @add.IsEnabled = back.IsEnabled = false;
            try
            {
                if (flashing)
                {
                    // Rechecks with the chosen channel and knob settings; a failing check logs its
                    // reason and nothing is touched.
                    var (ok, reason) = DeviceFlasher.Check(_board, letter.Length == 0 ? "A" : letter, reverse.IsChecked == true, reverseIn.IsChecked == true, NiceSteps());
                    if (!ok)
                    {
                        Log(reason);
                        return;
                    }

                    // A COM board is written through its port name, a BOOTSEL board through the
                    // drive's root.
                    var target = _board.UsesComPort ? port : drive;

                    // A controller Studio drives is held by the application,
                    // not by this window. Handing the port to the flasher has
                    // to let that go, and it is taken back after the write.
                    bool released = false;
                    try
                    {
                        string askText;
                        if (_board.UsesComPort)
                        {
                            // The NICE helper's port answers from the helper
                            // when the probe cannot get through.
                            IReadOnlyList<string> niceInfo = null;
                            // The helper's lines are read before the port is taken from the
                            // application.
                            if (Nice.Present)
                            {
                                var nicePort = Nice.PortName;
                                if (nicePort is not null && SerialClaims.SameDevice(nicePort, port))
                                {
                                    niceInfo = Nice.InfoLines();
                                }
                            }

                            // Taking the port can block, so it runs off the UI thread; a refusal
                            // ends the run before anything is written.
                            var held = await System.Threading.Tasks.Task.Run(() => _holdPort(port));
                            if (!held)
                            {
                                Log(PortSafety.BusyMessage(port));
                                return;
                            }
                            // From here on, the finally block hands the port back.
                            released = true;

                            if (!await PortSafety.CanOpenAsync(port, System.TimeSpan.FromSeconds(3)))
                            {
                                Log(PortSafety.BusyMessage(port));
                                return;
                            }

                            Log("Checking what is on " + port + "...");
                            // Reads what currently answers on the port within 2.5 seconds; the
                            // esptool flag is passed for esptool boards.
                            var probed = await PortSafety.ProbeDetailAsync(port, _board.Flash == FlashMethod.Esptool, System.TimeSpan.FromSeconds(2.5));

                            // Say what was found on the port, so the beginner
                            // sees which thing they are about to write over.
                            if (probed is null && niceInfo is not null)
                            {
                                // Falls back to the NICE helper's lines when the direct probe
                                // found nothing on the helper's own port.
                                probed = new PortSafety.ProbeFound(("NICE", ""), niceInfo);
                            }
                            // When nothing is selected, a bare entry with an empty description
                            // stands in for the confirmation text.
                            var selected = ports.SelectedItem as SerialPortInfo
                                ?? new SerialPortInfo(port, "", null, null, false);
                            askText = PortSafety.ConfirmText(_board, PortSafety.Describe(selected), port, probed?.Id, true, probed?.Detail);
                        }
                        else
                        {
                            askText = PortSafety.ConfirmText(_board, target, null, null, false, null);
                        }

                        // Cancel is the default here, so only an explicit click on Flash goes on.
                        if (!await ConfirmFlash(askText))
                        {
                            Log("Cancelled. Nothing was written.");
                            return;
                        }

                        // Time has passed while the question was open, so the port is checked
                        // again before the write.
                        if (_board.UsesComPort && !await PortSafety.CanOpenAsync(port, System.TimeSpan.FromSeconds(3)))
                        {
                            Log(PortSafety.BusyMessage(port));
                            return;
                        }

                        // Created only after the user has agreed, so Back or closing the window
                        // can stop the backup and flash that follow.
                        _cancel = new Threading.CancellationTokenSource();

                        // A backup comes before the write it protects.
                        if (_board.Flash == FlashMethod.Esptool && await Ask("Back up first?",
                                "Back up the firmware now on the controller before flashing? " +
                                "The backup goes to " + FirmwareBackup.DefaultFolder() +
                                " and can be put back later with Restore firmware.", "Yes", "Skip", false))
                        {
                            var saved = await FirmwareBackup.BackupAsync(_board.Prefix, port, Log, _cancel.Token);
                            // A backup that did not finish returns null and stops the flash, so
                            // nothing is written without the backup the user asked for.
                            if (saved is null)
                            {
                                Log("Nothing was written, because the backup did not finish.");
                                return;
                            }
                            // The backup used the port, so it must be openable again before the
                            // flash starts.
                            if (!await PortSafety.CanOpenAsync(port, System.TimeSpan.FromSeconds(3)))
                            {
                                Log(PortSafety.BusyMessage(port));
                                return;
                            }
                        }

                        // A false result returns before anything is saved; the finally blocks
                        // still release the port and re-enable the buttons.
                        var result = await DeviceFlasher.FlashAsync(_board, target, letter.Length == 0 ? "A" : letter, old.IsChecked == true, Log, _cancel.Token, reverse.IsChecked == true, NiceSteps(), reverseIn.IsChecked == true);
                        if (!result)
                        {
                            return;
                        }
                    }
                    finally
                    {
                        // Release runs only when the hold succeeded, including on early returns
                        // and exceptions.
                        if (released)
                        {
                            PortBroker.Release(port);
                        }
                    }
                }
                else if (_board.Nice)
                {
                    // Without flashing, the knob's settings are sent to it
                    // directly.
                    var (r1, r2, n) = (reverse.IsChecked == true, reverseIn.IsChecked == true, NiceSteps());
                    // Sending the settings runs on the thread pool. A knob that cannot be reached
                    // is only logged, and the device is still saved.
                    var sent = await System.Threading.Tasks.Task.Run(() => SendNiceSettings(port, r1, r2, n));
                    Log(sent
                        ? $"Outer ring {(r1 ? "reversed" : "normal")}, inner ring {(r2 ? "reversed" : "normal")} and {n} steps per click sent to the knob (stored on it). Firmware from before these settings ignores them; flash to update."
                        : $"Could not reach the knob on {port} to set the direction. It applies on the next flash.");
                }

                // The reverse flags and steps are stored only for NICE boards; other boards get
                // false, false and 2. Port is null for BOOTSEL boards.
                var created = new AddedDevice
                {
                    Board = _board.Name, Prefix = _board.Prefix, Channel = letter, Port = port,
                    OldBootloader = old.IsChecked == true,
                    ReverseOuter = _board.Nice && reverse.IsChecked == true,
                    ReverseInner = _board.Nice && reverseIn.IsChecked == true,
                    Steps = _board.Nice ? NiceSteps() : 2,
                };
                // Save returns the name of the file written, which is shown in the log.
                var file = AddedDevices.Save(created);
                Log($"Saved {file}. Studio knows this controller as {created.DeviceName}.");
                Result = created;
                Log(DeviceFlasher.DoneMessage(_board, _board.UsesComPort ? port : null, _board.UsesComPort ? null : drive, letter, flashing));
                done = true;
                // After success only Close remains, and Back stays disabled through the finally
                // block below.
                @add.IsVisible = false;
            }
            catch (System.Exception ex)
            {
                Log("Failed: " + ex.Message);
            }
            finally
            {
                // Runs on every path: Add is re-enabled, Back only when nothing was saved, and the
                // finished token is dropped.
                @add.IsEnabled = true; back.IsEnabled = !done; _cancel = null;
            }
        }

        @add.Click += (_, _) => Run();

        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        _page.Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                Top(new SelectableTextBlock { Text = "Settings", FontSize = 13, Opacity = 0.6, Margin = new Thickness(0, 0, 0, 6) }),
                Bottom(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0),
                    Children = { back, close, @add },
                }),
                new ScrollViewer { Content = panel },
            },
        };

        // The first fill shows the ports at once, then chip probing and identification run in the
        // background, and each refills the list when done.
        FillPorts();
        _ = ProbeChipsAsync();
        _ = IdentifyAsync();
    }

    private static Control Labeled(string label, Control c)
    {
        // The label column is 80 units wide, then a 10-unit gap, and the control takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("80,10,*") };
        grid.Children.Add(new SelectableTextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        // A stretched control keeps its own width, unless it is meant to fill.
        if (c.HorizontalAlignment == HorizontalAlignment.Stretch && c is not ComboBox && c is not Grid)
        {
            c.HorizontalAlignment = HorizontalAlignment.Left;
        }
        // Column 2 is the star column; column 1 is only the gap.
        Grid.SetColumn(c, 2);
        grid.Children.Add(c);
        return grid;
    }

    private static Grid FillAndButton(Control fill, Control button)
    {
        // The fill control takes all remaining width, and the button keeps its natural width after
        // a 6-unit gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
        grid.Children.Add(fill);
        Grid.SetColumn(button, 2);
        grid.Children.Add(button);
        return grid;
    }

    // Lets long paths wrap at their separators.
    public static string BreakablePaths(string text) =>
        (text ?? "").Replace("\\", "\\\u200B").Replace("/", "/\u200B");

    // ---------- flashing ----------

    private static bool SendNiceSettings(string port, bool reverse, bool reverseIn, int steps)
    {
        // The helper path must succeed on both calls. Because of short-circuiting, a failed
        // SetReverse skips SetSteps, and both settings are then written directly to the port.
        if (Nice.Present && Nice.SetReverse(reverse, reverseIn) && Nice.SetSteps(steps))
        {
            return true;
        }

        // Without the helper, the settings are written to the port directly.
        if (!SerialClaims.TryClaim(port, "rev"))
        {
            return false;
        }
        try
        {
            // DTR and RTS are kept off so opening the port does not change those lines, and a
            // write waits at most 500 ms.
            using var p = new Ports.SerialPort(port, 115200) { DtrEnable = false, RtsEnable = false, WriteTimeout = 500 };
            p.Open();
            p.Write(VeltevikProtocol.SetReverse(reverse, reverseIn) + "\n");
            // Short pauses separate the two command lines. True means both were written, not that
            // the knob confirmed them.
            Threading.Thread.Sleep(50);
            p.Write(VeltevikProtocol.SetSteps(steps) + "\n");
            Threading.Thread.Sleep(100);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The claim is always released, whether the write succeeded or threw.
            SerialClaims.Release(port, "rev");
        }
    }
}
