/*
 * Lets the user choose whether X-Plane runs on this computer or another one, shows X-Plane and
 * MSFS connection status, lets a local X-Plane bus serve other computers, and offers to add or
 * remove Windows Firewall rules when that changes. ShowFor and the Opened handler both go through
 * one static gate, so a second request raises the window already open instead of adding another.
 * Once opened, the window starts a shared network discovery and a 500 ms timer that calls Refresh.
 * Refresh rewrites the status lines and the found list under the _syncing flag, so their change
 * handlers don't treat those writes as user choices. User choices go through Apply, which saves
 * the host in SimulatorHost and retargets the bus; closing stops the timer and releases the gate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using System;
using System.Net;

namespace SimulationPanel.Desktop.Views;

public sealed partial class SimulatorComputerWindow : Window
{
    /// <summary>
    /// Static, so ShowFor and every instance consult the same gate, and its Current is the window
    /// raised instead of opening another.
    /// </summary>
    private static readonly SingleWindowGate Gate = new();

    /// <summary>
    /// The bus comes as a factory rather than a value, so each Refresh and Apply sees whatever bus
    /// exists at that moment, including none.
    /// </summary>
    public static void ShowFor(
        Window? owner,
        Func<XPlanePluginBus?> bus,
        Action? pluginHelp)
    {
        // Fast path: when the gate is already held, the existing window is raised and no new
        // window is constructed.
        if (Gate.IsOpen && Gate.Current is Window raced)
        {
            WindowBringToFront.Apply(raced);
            return;
        }
        // The window is built before the gate is claimed; if TryOpen then fails, the new window is
        // closed without ever being shown and the holder is raised instead.
        var w = new SimulatorComputerWindow(bus, pluginHelp);
        if (!Gate.TryOpen(w))
        {
            if (Gate.Current is Window existing) WindowBringToFront.Apply(existing);
            w.Close();
            return;
        }
        if (owner != null) w.Show(owner); else w.Show();
    }

    /// <summary>
    /// Shared by all windows of this type, created on the first Opened and kept after closing;
    /// Start is called again on every open.
    /// </summary>
    private static SimulatorDiscovery? _discovery;

    private readonly Func<XPlanePluginBus?> _bus;
    private readonly TextBlock _xplane = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _msfs = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly RadioButton _here = new() { Content = "This computer", GroupName = "simpc" };
    private readonly RadioButton _other = new() { Content = "Another computer", GroupName = "simpc" };
    private readonly TextBox _name = new() { Watermark = "Name or IP address", MinWidth = 180 };
    private readonly ComboBox _found = new() { PlaceholderText = "Found on the network", MinWidth = 180, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly TextBlock _search = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#E0B04F")) };
    private readonly TextBlock _hint = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#E0B04F")), IsVisible = false };
    private readonly CheckBox _allow = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Content = new TextBlock { Text = "Let other computers use this computer's X-Plane", TextWrapping = Avalonia.Media.TextWrapping.Wrap } };
    private readonly TextBlock _ips = new() { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.85 };
    /// <summary>
    /// Drives Refresh twice a second, only between Opened and Closed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>Offered when X-Plane starts serving other computers, and when that's switched off.</summary>
    private readonly Button _fw = new() { IsVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
    private readonly TextBlock _fwText = new() { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>Whether the offer is about adding the rules rather than removing them.</summary>
    private bool _fwAdd;
    private readonly TextBlock _simConnect = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
    private readonly TextBlock _searchDetail = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, IsVisible = false };
    /// <summary>
    /// Holds the name box and Connect button; SyncChoice hides it while "This computer" is chosen.
    /// </summary>
    private readonly StackPanel _nameRow;
    /// <summary>
    /// True while Refresh writes to _allow and _found, so their change handlers return early
    /// instead of re-applying a choice or toggling network mode.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// A true argument offers to add the rules for TCP 4730 and 4731 and UDP 4732; false offers to
    /// remove them. Either way the button becomes visible until it is clicked.
    /// </summary>
    private void OfferFirewall(bool on)
    {
        // The offer is about this computer's own Windows firewall; elsewhere there is nothing to configure.
        if (!OperatingSystem.IsWindows()) return;
        _fwAdd = on;
        _fw.Content = on ? "Allow through Windows Firewall..." : "Remove the firewall rules...";
        _fwText.Text = on
            ? "Other computers may be blocked by Windows Firewall. Add rules for TCP 4730 and 4731 and UDP 4732 (Private networks only)?"
            : "Other computers can no longer connect. Remove the firewall rules too?";
        _fw.IsVisible = true;
    }

    /// <summary>
    /// With a bus factory that always returns null, X-Plane shows as not connected and the network
    /// checkbox stays disabled; no plugin help button is added.
    /// </summary>
    public SimulatorComputerWindow() : this(() => null, null) { }

    public SimulatorComputerWindow(Func<XPlanePluginBus?> bus, Action? pluginHelp)
    {
        _bus = bus;
        Title = "Simulator computer";
        Width = 560;
        MaxHeight = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Only a saved remote host preselects "Another computer" and fills the name box; otherwise
        // "This computer" is checked and the box starts empty.
        var current = SimulatorHost.IsRemote ? SimulatorHost.Saved : null;
        _here.IsChecked = current == null;
        _other.IsChecked = current != null;
        _name.Text = current ?? "";

        var connect = new Button { Content = "Connect" };
        connect.Click += (_, _) => Apply();
        // Checking "This computer" applies at once with a null choice. Checking "Another computer"
        // only reveals the name row and waits for Connect, Enter or a pick from the list, since
        // the box may still be empty.
        _here.IsCheckedChanged += (_, _) => { if (_here.IsChecked == true) { _hint.IsVisible = false; Apply(); } };
        _other.IsCheckedChanged += (_, _) =>
        {
            if (_other.IsChecked != true) return;
            SyncChoice();
            _name.Focus();
        };
        _name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        _found.SelectionChanged += (_, _) =>
        {
            // Only a user pick of an item tagged with a DiscoveredSimulator counts; its Value
            // fills the name box and is applied straight away.
            if (_syncing || _found.SelectedItem is not ComboBoxItem { Tag: DiscoveredSimulator f }) return;
            _name.Text = f.Value;
            Apply();
        };
        _allow.IsCheckedChanged += (_, _) =>
        {
            // Acts only with an open, local bus; with no bus or a remote bus the toggle changes
            // nothing. Refresh keeps the box disabled in those cases anyway.
            if (_syncing || _bus() is not { IsOpen: true, IsRemote: false } local) return;
            var on = _allow.IsChecked == true;
            local.SetNetworkMode(on);
            OfferFirewall(on);
        };

        _fw.Click += (_, _) =>
        {
            // The offer is read before the button hides. A non-null result from RequestFirewall is
            // shown as is; null shows the matching default confirmation.
            var add = _fwAdd;
            _fw.IsVisible = false;
            _fwText.Text = SimulatorHost.RequestFirewall(add)
                ?? (add
                    ? "Windows was asked to allow other computers in (Private networks only)."
                    : "Windows was asked to remove the firewall rules.");
        };

        var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        add.Children.Add(_name);
        add.Children.Add(connect);
        _nameRow = add;
        _found.Margin = default;

        var all = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        // The plugins button appears only when a help callback was given.
        if (pluginHelp != null)
        {
            var help = new Button { Content = "Simulator plugins…" };
            help.Click += (_, _) => pluginHelp();
            all.Children.Add(help);
        }
        // IsCancel lets Escape close the window as well.
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => Close();
        all.Children.Add(close);

        // Network switch, firewall offer, SimConnect detail and help texts all sit in the
        // collapsed Details expander.
        var ask = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        ask.Children.Add(_ips);
        ask.Children.Add(_allow);
        ask.Children.Add(_fwText);
        ask.Children.Add(_fw);
        ask.Children.Add(_simConnect);
        ask.Children.Add(new TextBlock
        {
            Text = "A: variables (airspeed, altitude and the other simulator variables) and key events work as soon as SimConnect is connected. They do not need an add-on. L: variables, H: events and calculator code need the add-on. Instruments that only read X-Plane datarefs do not move when MSFS is connected.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85
        });
        ask.Children.Add(new TextBlock
        {
            Text = "Microsoft Flight Simulator on another computer is not supported. SimConnect only connects to MSFS running on this computer. Choosing another computer above is for X-Plane.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85
        });
        ask.Children.Add(new TextBlock
        {
            Text = "Install or update the MSFS add-on from Simulator plugins.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85
        });
        ask.Children.Add(_searchDetail);
        ask.Children.Add(new TextBlock { Text = "Network and firewall", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        ask.Children.Add(new TextBlock
        {
            Text = "Instruments can run on a second computer (another PC, a Mac, a Linux PC or a Raspberry Pi) while X-Plane runs on this one.\n\nOn the X-Plane computer: turn on \"Allow other computers to connect\" (here, or in X-Plane's Plugins > Simulation Instruments menu). If you answered Yes to \"Will you run instruments on other computers in your cockpit?\" when installing, this is already on and Windows Firewall is set up. Otherwise, when you turn it on here, Studio offers to add the Windows Firewall rules for you (Windows asks for permission): TCP ports 4730 and 4731 and UDP port 4732 in, on Private networks only. Turning it off offers to remove them again. Flight plans you load in Studio on the instrument computer are passed on to the X-Plane computer. Use this only on a home or other trusted network: any computer on it can then read and change the simulator.\n\nOn the instrument computer: pick the X-Plane computer from the list (it shows up within a few seconds), or type its name or IP address. If it never shows up, the network may block broadcasts; typing the IP address still works. The light turns green when it connects, and Studio or Panel reconnects by itself if X-Plane or the network restarts.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85
        });

        var details = ask;

        var content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                _xplane,
                _msfs,
                new TextBlock { Text = "X-Plane runs on", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) },
                _here,
                _other,
                _nameRow,
                _found,
                _search,
                _hint,
                new Expander
                {
                    Header = "Details",
                    IsExpanded = false,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    Content = details,
                },
                all
            }
        };

        // The scroll viewer caps content at 600 under the window's 640 maximum; horizontal
        // scrolling is disabled so long texts wrap to the window width.
        Content = new ScrollViewer { Content = content, MaxHeight = 600, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Shows the host name, followed by the local addresses in parentheses only when there is
        // at least one.
        _ips.Text = "This computer: " + System.Net.Dns.GetHostName()
            + (SimulatorHost.LocalAddresses().Count > 0 ? " (" + string.Join(", ", SimulatorHost.LocalAddresses()) + ")" : "");
        _timer.Tick += (_, _) => Refresh();
        Opened += (_, _) =>
        {
            // Also covers windows created directly rather than through ShowFor: one that finds
            // another window holding the gate raises that window and closes itself, and one that
            // finds the gate free claims it.
            if (Gate.IsOpen && !ReferenceEquals(Gate.Current, this))
            {
                if (Gate.Current is Window raced) WindowBringToFront.Apply(raced);
                Close();
                return;
            }
            if (!Gate.IsOpen) Gate.TryOpen(this);
            // Discovery is constructed with 4732, the same number as the UDP port in the firewall
            // offer.
            SimulatorComputerWindow._discovery ??= new SimulatorDiscovery(4732);
            SimulatorComputerWindow._discovery.Start();
            Refresh();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            // The timer stops before the gate is released, so no further Refresh runs on a closed
            // window.
            _timer.Stop();
            Gate.Closed(this);
        };
        // Runs once at the end so the initial visibility matches the preselected radio button.
        SyncChoice();
    }

    private void SyncChoice()
    {
        // In local mode the found list is hidden, and so is every search message except "Search
        // unavailable." For example, "Looking for X-Plane on the network…" shows only while
        // "Another computer" is checked. The found list also needs at least one item to appear.
        var local = _other.IsChecked != true;
        _nameRow.IsVisible = !local;
        _found.IsVisible = !local && _found.ItemCount > 0;
        var t = _search.Text ?? "";
        var showSearch = t == "Search unavailable.";
        _search.IsVisible = showSearch || (!local && t.Length > 0);
        if (local)
            _hint.IsVisible = false;
    }

    private void Apply()
    {
        // A null choice means this computer. A typed name that Normalize turns empty shows the
        // hint and saves nothing.
        var choice = _here.IsChecked == true ? null : _name.Text;
        if (choice != null && string.IsNullOrEmpty(SimulatorHost.Normalize(choice)))
        {
            _hint.Text = "Type the name or IP address of the computer running X-Plane.";
            _hint.IsVisible = true;
            return;
        }
        _hint.IsVisible = false;
        // The host is saved first, then the bus, if any, is pointed at SimulatorHost's effective
        // host and port. Without a bus the choice is only saved.
        SimulatorHost.Set(choice);
        _bus()?.Retarget(SimulatorHost.Effective, SimulatorHost.EffectivePort);
        Refresh();
    }
    /// <summary>Brings the status lines, the network switch and the found list up to date.</summary>
    private void Refresh()
    {
        var bus = _bus();
        _xplane.Text = bus?.StatusText ?? "X-Plane not connected";
        var sim = Live.Sim;
        // The product name reported by SimConnect is used when it is non-empty; the DLL-missing
        // message takes precedence over plain "not connected".
        _msfs.Text = sim.IsOpen
            ? (sim.SimProduct.Length > 0 ? sim.SimProduct : "Microsoft Flight Simulator") + " connected"
            : sim.DllMissing ? SimConnectLink.DllMissingMessage : "Microsoft Flight Simulator not connected";
        // When disconnected this shows the load error, or nothing; when connected it reports
        // whether the add-on answers and its version.
        _simConnect.Text = !sim.IsOpen ? sim.LoadError ?? ""
            : sim.WasmReady ? $"MSFS add-on {sim.AddonVersion} answering."
            : "The MSFS add-on is not answering: L: variables, H: events and calculator code are unavailable.";

        _syncing = true;
        try
        {
            // The checkbox is enabled only for an open local bus and is checked only when that bus
            // reports NetworkMode true.
            var local = bus is { IsOpen: true, IsRemote: false };
            _allow.IsEnabled = local;
            _allow.IsChecked = local && bus!.NetworkMode == true;

            var found = _discovery?.Found() ?? [];
            // The list is rebuilt only when the discovered labels differ from those shown, in
            // order, so an unchanged list isn't reset every 500 ms. For example, shown [A, B] with
            // found [A, B] stays untouched, while found [B] clears the list and refills it,
            // reselecting B if it was picked before, matched by Value.
            var shown = _found.Items.OfType<ComboBoxItem>().Select(i => ((DiscoveredSimulator)i.Tag!).Label).ToList();
            if (!shown.SequenceEqual(found.Select(f => f.Label)))
            {
                var picked = (_found.SelectedItem as ComboBoxItem)?.Tag as DiscoveredSimulator;
                _found.Items.Clear();
                foreach (var f in found)
                {
                    var item = new ComboBoxItem { Content = f.Label, Tag = f };
                    _found.Items.Add(item);
                    if (picked != null && f.Value == picked.Value) _found.SelectedItem = item;
                }
            }

            var error = _discovery?.Error;
            // An error wins over everything; no results means still looking; otherwise the text is
            // empty, which SyncChoice treats as hidden.
            _search.Text = error != null ? "Search unavailable."
                : found.Count == 0 ? "Looking for X-Plane on the network…" : "";
            _searchDetail.Text = error ?? "";
            _searchDetail.IsVisible = error != null;
        }
        finally { _syncing = false; }
        // Runs after the flag is cleared, so the found list's visibility uses the new item count
        // and search text.
        SyncChoice();
    }
}
