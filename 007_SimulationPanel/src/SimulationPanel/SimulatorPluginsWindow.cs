/*
 * Lists X-Plane 11, X-Plane 12, MSFS 2020 and MSFS 2024 as rows in one window, and installs the
 * bundled plugin or add-on package for whichever row the user picks. Refresh gathers simulator
 * roots, bundled paths and a snapshot of the live sim link, asks PluginDialog for the text of each
 * row, and pushes it onto the row widgets. Every install attempt goes through Run, which calls
 * Refresh again afterwards. Installs stop with a modal notice while the simulator is running, and
 * an X-Plane downgrade needs confirmation first. Gate allows only one instance: ShowFor and the
 * Opened handler both bring the existing window forward instead of opening a second one.
 */
using InstrumentStudio.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Call = InstrumentStudio.Core.PluginDialog.Sim;

namespace SimulationPanel.Desktop.Views;

public sealed partial class SimulatorPluginsWindow
{
    /// <summary>
    /// The reason text, when it is not blank, appears at the top in the alert colour. The three
    /// callbacks are kept for Refresh and for the row buttons.
    /// </summary>
    public SimulatorPluginsWindow(Func<string?> preferredRoot, Action? openFolders,
                                  string? reason, Action<string> report)
    {
        _preferredRoot = preferredRoot;
        _openFolders = openFolders;
        _report = report;

        Title      = "Simulator plugins";
        Width      = 560;
        MaxHeight  = 640;
        // The window grows to fit its rows up to MaxHeight. Beyond that, the ScrollViewer capped
        // at 600 takes the overflow.
        SizeToContent = SizeToContent.Height;
        CanResize  = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#1B1E24"));

        var stack = new StackPanel { Margin = new Thickness(16), Spacing = 12 };

        if (!string.IsNullOrWhiteSpace(reason))
            stack.Children.Add(new TextBlock
            {
                Text = reason,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Alert,
            });

        // Refresh pairs these rows by index with the list PluginDialog.Rows returns, so the two
        // orders have to line up.
        _rows = new[]
        {
            MakeRow(Call.XPlane11), MakeRow(Call.XPlane12),
            MakeRow(Call.Msfs2020), MakeRow(Call.Msfs2024),
        };
        foreach (var r in _rows)
            stack.Children.Add(r.Panel);

        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        stack.Children.Add(close);

        Content = new ScrollViewer
        {
            Content = stack,
            MaxHeight = 600,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };

        // Runs before the window is shown, so every row already has its label, button text and
        // status on first display.
        Refresh();

        // A window shown without going through ShowFor lands here. If another instance holds the
        // gate, this one raises that window and closes itself. Otherwise it claims the gate, and
        // Closed releases it.
        Opened += (_, _) =>
        {
            if (Gate.IsOpen && !ReferenceEquals(Gate.Current, this))
            {
                if (Gate.Current is Window existing) WindowBringToFront.Apply(existing);
                Close();
                return;
            }
            if (!Gate.IsOpen) Gate.TryOpen(this);
        };
        Closed += (_, _) => Gate.Closed(this);
    }

    /// <summary>Show this window, or bring the existing one forward.</summary>
    public static void ShowFor(Window owner, Func<string?> preferredRoot,
                               Action? openFolders, string? reason, Action<string> report)
    {
        // Showing the window again just raises the open instance and builds nothing new.
        if (Gate.IsOpen && Gate.Current is Window existing)
        {
            WindowBringToFront.Apply(existing);
            return;
        }

        var win = new SimulatorPluginsWindow(preferredRoot, openFolders, reason, report);
        // If the gate refuses the new window, it is closed before it is ever shown, and whichever
        // window holds the gate is raised instead.
        if (!Gate.TryOpen(win))
        {
            if (Gate.Current is Window again) WindowBringToFront.Apply(again);
            win.Close();
            return;
        }

        // A null owner still shows the window, only without owner centring.
        if (owner != null) win.Show(owner);
        else win.Show();
    }

    // --- Refresh: ask PluginDialog what to say, push it onto the widgets -----

    void Refresh()
    {
        (_xp11, _xp12) = PluginDialog.ChooseRoots(
            _preferredRoot?.Invoke() ?? VeltevikSettings.GetString("xplaneRoot"),
            PluginDialog.ReadInstallFiles(PluginDialog.PrefsDir()));
        // A null bundled path leaves InstallXPlane nothing to install, so it returns without any
        // message.
        _xpBundled = XPlanePluginInstaller.BundledPath();

        _msfs = MsfsCommunity.Discover();
        _msfsPackage = MsfsAddonInstaller.BundledPackage();

        // The snapshot includes whether the platform is Windows and the live link's open state,
        // product and load error, which PluginDialog.Rows uses to choose each row's wording.
        var sim = new PluginDialog.SimLink(
            OperatingSystem.IsWindows(), Live.Sim.IsOpen, Live.Sim.SimProduct, Live.Sim.LoadError);

        var rows = PluginDialog.Rows(_xp11, _xp12, _xpBundled, _msfs, _msfsPackage,
                                     OperatingSystem.IsWindows(), sim);
        // Apply sets the label, button text and status of each row from the matching entry of
        // rows.
        for (int i = 0; i < _rows.Length; i++)
            _rows[i].Apply(rows[i]);
    }

    // --- One simulator row ---------------------------------------------------

    RowUi MakeRow(Call sim)
    {
        var label = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        label.FontWeight = Avalonia.Media.FontWeight.SemiBold;

        // The button is created with no content; Apply fills it on each Refresh.
        var install = new Button { Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0, 0, 0) };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(label);
        Grid.SetColumn(install, 1);
        header.Children.Add(install);

        var status = new SelectableTextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Note };

        // The extra action for this row, if it has one. (secondary button below)
        var more = new Button { HorizontalAlignment = HorizontalAlignment.Left };

        // The status text and the secondary button sit inside a collapsed Details expander.
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(status);
        body.Children.Add(more);

        // X-Plane rows can additionally open the folders window.
        if (_openFolders != null && (sim == Call.XPlane11 || sim == Call.XPlane12))
        {
            // The folders button closes this window before calling the callback, so the two
            // windows are never open together.
            var folders = new Button { Content = "Folders…", HorizontalAlignment = HorizontalAlignment.Left };
            folders.Click += (_, _) => { Close(); _openFolders(); };
            body.Children.Add(folders);
        }

        var details = new Expander
        {
            Header = "Details",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = body,
        };

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(header);
        panel.Children.Add(details);

        // The install button always means a normal install. Only the secondary button can ask for
        // a downgrade, and only when Apply has put SecondaryAction.InstallOlder in its Tag.
        install.Click += async (_, _) => await Run(sim, downgrade: false);
        more.Click += async (_, _) =>
            // Tag carries which action this is; avoids a second handler that has
            // to guess from the label text.
            await Run(sim, downgrade: more.Tag is PluginDialog.SecondaryAction action &&
                                      action == PluginDialog.SecondaryAction.InstallOlder);

        // RowUi keeps references to the widgets so that Refresh can update them in place.
        return new RowUi(panel, label, install, details, status, more);
    }

    // --- Deciding once, then acting -----------------------------------------

    async Task Run(Call sim, bool downgrade)
    {
        // Both X-Plane rows go to the X-Plane installer, and every other row goes to the MSFS one.
        if (sim == Call.XPlane11 || sim == Call.XPlane12)
            await InstallXPlane(sim, downgrade);
        else
            await InstallMsfs(sim);

        // Refresh runs after every attempt, including cancelled or failed ones, so the status text
        // shows what is now on disk.
        Refresh();
    }

    async System.Threading.Tasks.Task InstallXPlane(Call sim, bool downgrade)
    {
        // A missing root for the chosen version, or a missing bundled plugin, ends the attempt
        // with no message.
        var root = sim == Call.XPlane11 ? _xp11 : _xp12;
        if (root == null || _xpBundled == null) return;

        // The plugin is never replaced while X-Plane is running; the user is told to quit it
        // first.
        if (XPlanePluginInstaller.XPlaneRunning(root))
        {
            await Ack(PluginDialog.QuitTitle(sim), PluginDialog.QuitPrompt(sim));
            return;
        }

        // Both plugin descriptions are shown side by side, and choosing to keep the installed one
        // ends the attempt.
        if (downgrade && !await ConfirmDowngrade(
                XPlanePluginInstaller.Describe(XPlanePluginInstaller.InstalledPath(root)),
                XPlanePluginInstaller.Describe(_xpBundled)))
            return;

        // A null return means success and a string is the error text, which is shown in a modal
        // notice; on success only the report callback hears about it.
        var err = XPlanePluginInstaller.Install(root, _xpBundled, null);

        if (err != null) await Ack("X-Plane plugin", err);
        else _report?.Invoke((sim == Call.XPlane11 ? "X-Plane 11" : "X-Plane 12")
                             + " plugin installed. Start X-Plane (or reload plugins) to use it.");
    }

    async System.Threading.Tasks.Task InstallMsfs(Call sim)
    {
        // Never write a package under a running sim; ask for a quit instead.
        // The running flag comes from the open sim link or the installer's own check.
        bool running = Live.Sim.IsOpen || MsfsAddonInstaller.SimulatorRunning();
        // Running is true if either the live link is open or the installer detects the simulator.
        if (running)
        {
            await Ack(PluginDialog.QuitTitle(sim), PluginDialog.QuitPrompt(sim));
            return;
        }

        // The simulatorRunning argument is always false here, because a running simulator has
        // already returned above.
        var result = MsfsAddonInstaller.Install(
            _msfs,
            sim == Call.Msfs2024 ? "MSFS 2024" : "MSFS 2020",
            simulatorRunning: running,
            bundledPackage: _msfsPackage);

        // The report callback gets the result as a single line with newlines turned into spaces. A
        // failure is also shown in full in a modal notice.
        _report?.Invoke(result.Text.Replace('\n', ' '));
        if (!result.Ok) await Ack("MSFS add-on", result.Text);
    }

    // --- Small bits of UI that are specific to this window ------------------

    /// <summary>An older plugin is installed; confirm before replacing it.</summary>
    async System.Threading.Tasks.Task<bool> ConfirmDowngrade(string? installed, string shipped)
    {
        var install = new Button { Content = "Install older plugin" };
        // Keep is both the default and the cancel button, so Enter, Escape or closing the dialog
        // all keep the installed plugin.
        var keep    = new Button { Content = "Keep installed", Classes = { "accent" }, IsDefault = true, IsCancel = true };

        var dlg = new Window
        {
            Title = "Install an older plugin?",
            Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "The plugin in X-Plane is newer than the one this Studio ships.\n\n"
                             + "Installed: " + installed + "\n"
                             + "Studio ships: " + shipped + "\n\n"
                             + "Installing replaces it with the older plugin.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = Ink,
                    },
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                        Children = { keep, install } },
                },
            },
        };

        // Result turns true only through the install button. Any other way of closing the dialog
        // returns false.
        bool result = false;
        install.Click += (_, _) => { result = true; dlg.Close(); };
        keep.Click    += (_, _) => dlg.Close();
        // The dialog is modal to this window and the caller waits until it closes.
        await dlg.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Shows a modal notice with one OK button and waits until it is dismissed.
    /// </summary>
    async Task Ack(string title, string text)
    {
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        var dlg = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 10,
                Children = { new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Ink }, ok },
            },
        };
        ok.Click += (_, _) => dlg.Close();
        await dlg.ShowDialog(this);
    }
}
