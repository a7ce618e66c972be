using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Publishing;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.Ui;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>The Publish tab, the licence windows, the simulator windows and the desktop tablet
/// stream, through the windows' own controls. The store stand-in refuses everything.</summary>
[Collection("process-wide")]
public class PublishTabTests : IClassFixture<StoreStandIn>
{
    readonly StoreStandIn _store;
    public PublishTabTests(StoreStandIn store) => _store = store;

    static Button ButtonOf(ILogical root, string content) => Find<Button>(root, b => b.Content as string == content);

    /// <summary>The program's main window on a settings file of its own, closed afterwards.</summary>
    static void WithMainWindow(Action<MainWindow> use)
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        var window = new MainWindow();
        try { window.Show(); use(window); }
        finally
        {
            foreach (var w in window.OwnedWindows.ToList()) w.Close();
            window.Close();
            Dispatcher.UIThread.RunJobs();
            VeltevikSettings.FileOverride = null;
        }
    }

    // The Publish tab keeps Package & protect shut without Publisher; asking for Publisher
    // goes to the store, which refuses, and the tab stays shut.
    [AvaloniaFact]
    public void ThePublishTabStaysShutWhenTheStoreRefusesPublisher() => WithMainWindow(window =>
    {
        Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", _store.Url);
        window.FindControl<TabControl>("MainTabs")!.SelectedItem = window.FindControl<TabItem>("PublishTab");
        var seal = window.FindControl<Button>("SealButton")!;
        Assert.False(seal.IsEnabled);
        Assert.False(window.FindControl<Button>("BulkSealButton")!.IsEnabled);

        Click(ButtonOf(window, "Activate Publisher..."));
        var dialog = Owned(window, "Studio tier on this computer");
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Packaging and protecting needs Publisher") == true);
        Find<TextBox>(dialog, t => t.Watermark == "Account email").Text = "pilot@example.com";
        Click(ButtonOf(dialog, "Email me a code"));
        Assert.True(Pump(() => dialog.GetLogicalDescendants().OfType<SelectableTextBlock>().Any(t => t.Text == "No Studio plan for this account.")));
        Click(ButtonOf(dialog, "Close"));
        Pump(() => !dialog.IsVisible);

        Assert.False(seal.IsEnabled);
        Assert.True(window.FindControl<Border>("PublisherInvite")!.IsVisible);
    });

    // Licenses > Studio tier: a sign-in code the store does not know activates nothing.
    [AvaloniaFact]
    public void TheStudioTierWindowShowsTheStoreRefusingACode() => WithMainWindow(window =>
    {
        Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", _store.Url);
        Click(Find<MenuItem>(window, m => m.Name == "StudioLicenseItem"));
        var dialog = Owned(window, "Studio tier on this computer");
        Find<TextBox>(dialog, t => t.Watermark == "Account email").Text = "pilot@example.com";
        Click(ButtonOf(dialog, "I already have the code"));
        Find<TextBox>(dialog, t => t.Watermark?.StartsWith("8-digit") == true).Text = "12345678";
        Click(ButtonOf(dialog, "Activate on this computer"));

        Assert.True(Pump(() => dialog.GetLogicalDescendants().OfType<SelectableTextBlock>().Any(t => t.Text is { Length: > 0 } s && s != "Working…")));
        var result = dialog.GetLogicalDescendants().OfType<SelectableTextBlock>().First(t => t.Text is { Length: > 0 }).Text!;
        Assert.DoesNotContain("Done.", result);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "This computer: Basic");
    });

    // Activating a sealed pack with a code goes to the licence server at the configured store,
    // which refuses; the window says so and stays open. A file that is not sealed cannot be activated.
    [AvaloniaFact]
    public void TheActivationCodeWindowShowsTheRefusalAndUnlocksNothing()
    {
        using var temp = new TempFolder();
        var sisx = Path.Combine(temp.Path, "gauge.sisx");
        SealedPackage.Seal(TempFolder.Instrument(temp, "gauge", "x = 1\n"), sisx, _ => RandomNumberGenerator.GetBytes(32));
        var plain = temp.Write("plain.zip", "not a pack");
        var owner = new Window();
        owner.Show();
        try
        {
            Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", _store.Url);
            var shown = ActivationCodeWindow.Show(owner, sisx);
            var box = Owned(owner, "Activate with code");
            Find<TextBox>(box, t => t.Name == "ActivationCodeBox").Text = "VELTEVIK-AAAA-BBBB-CCCC";
            var activate = Find<Button>(box, b => b.Name == "ActivateCodeConfirm");
            Click(activate);
            Assert.True(Pump(() => activate.IsEnabled));
            Assert.Contains(box.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("refuses to activate") == true);
            Click(ButtonOf(box, "Cancel"));
            Assert.True(Pump(() => shown.IsCompleted));
            Assert.False(shown.Result);

            _ = ActivationCodeWindow.Show(owner, plain);
            var refused = Owned(owner, "Activate with code");
            Assert.False(Find<Button>(refused, b => b.Name == "ActivateCodeConfirm").IsEnabled);
            refused.Close();
        }
        finally { owner.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    // A publisher file the trust root did not sign is refused, and Next stays put.
    [AvaloniaFact]
    public void ThePublishWizardRefusesAForgedPublisherFile()
    {
        using var temp = new TempFolder();
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var forger = ((Ed25519PrivateKeyParameters)gen.GenerateKeyPair().Private).GetEncoded();
        var forged = Path.Combine(temp.Path, "publisher-key.sislic");
        SealedLicense.Save(SealedLicense.IssuePublisherKey(forger, "pub@example.com", "acme",
            RandomNumberGenerator.GetBytes(32), [MachineId.Current()], "sispub_x"), forged);
        var model = new PublishWizard(WizardText.Load())
        {
            Pending = new PendingPublish(Path.Combine(temp.Path, "pending.json")),
            PacksFolder = Path.Combine(temp.Path, "packs"),
        };
        var window = new PublishWizardWindow(null!, model);
        window.Show();
        try
        {
            var path = Find<TextBox>(window, _ => true);
            path.Text = forged;
            path.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            Click(ButtonOf(window, "Next"));
            Assert.True(Pump(() => ButtonOf(window, "Next").IsEnabled));

            Assert.Equal(0, model.Index);
            Assert.Null(model.State.Publisher);
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("This publisher file cannot be used") == true);
        }
        finally { window.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    // Package & Protect Catalog finds the catalog's instruments, then will not go on to
    // seal without a publisher file.
    [AvaloniaFact]
    public void TheCatalogWindowFindsInstrumentsAndStopsWithoutAPublisherFile()
    {
        using var temp = new TempFolder();
        TempFolder.Instrument(temp, "gauge", "x = 1\n");
        TempFolder.Instrument(temp, "dial", "y = 2\n");
        var window = new BulkSealWindow(temp.Path);
        window.Show();
        try
        {
            Assert.Equal(temp.Path, Find<TextBox>(window, t => t.Watermark == "Catalog folder").Text);
            var next = ButtonOf(window, "Next");
            Click(next);
            Pump(() => next.IsEnabled);
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("2 instrument folders found") == true);
            Click(next);
            Pump(() => next.IsEnabled);
            Click(next);
            Pump(() => next.IsEnabled);

            Assert.Contains(window.GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Text == "No Publisher file loaded.");
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Choose your publisher file (.sislic) to start.");
        }
        finally { window.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    // The stream the program registers (DesktopTabletStream) starts on a loopback port with a
    // pair code, repoints a running stream instead of restarting it, and stops.
    [AvaloniaFact]
    public void TheDesktopStreamListensRepointsAndStops()
    {
        var stream = Assert.IsType<InstrumentStudio.Desktop.DesktopTabletStream>(TabletStreams.Current);
        var port = StandIn.FreePort();
        try
        {
            Assert.Null(stream.Start(new PanelDocument { Name = "one" }, 800, 480, "t0k3n", port));
            Assert.True(stream.Running);
            Assert.Matches("^[0-9]+$", stream.PairCode!);
            using (var client = new TcpClient()) client.Connect("127.0.0.1", port);

            Assert.Null(stream.Start(new PanelDocument { Name = "two" }, 800, 480, "other", StandIn.FreePort()));
            Assert.Equal(port, stream.Port);
        }
        finally { stream.Stop(); }
        Assert.False(stream.Running);
        Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
    }

    // Tools > Simulator Plugins opens the plugins window with its rows.
    [AvaloniaFact]
    public void TheSimulatorPluginsWindowOpensFromTheToolsMenu() => WithMainWindow(window =>
    {
        Click(Find<MenuItem>(window, m => m.Header as string == "Simulator Plugins..."));
        var plugins = Assert.IsType<SimulatorPluginsWindow>(Owned(window, "Simulator plugins"));
        Assert.Contains(plugins.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("X-Plane 12") == true);
        Assert.Contains(plugins.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("MSFS 2024") == true);
    });

    // Tools > Simulator Computer: another computer needs an
    // address; a typed one is saved for the simulator link, and This computer clears it again.
    [AvaloniaFact]
    public void TheSimulatorComputerWindowSavesATypedComputer() => WithMainWindow(window =>
    {
        Click(Find<MenuItem>(window, m => m.Header as string == "Simulator Computer..."));
        var sim = Owned(window, "Simulator computer");
        Find<RadioButton>(sim, r => r.Content as string == "Another computer").IsChecked = true;
        var connect = ButtonOf(sim, "Connect");
        Click(connect);
        Assert.Contains(sim.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text == "Type the name or IP address of the computer running X-Plane.");
        Assert.False(SimulatorHost.IsRemote);

        var port = StandIn.FreePort();
        Find<TextBox>(sim, t => t.Watermark == "Name or IP address").Text = "127.0.0.1:" + port;
        Click(connect);
        Assert.Equal("127.0.0.1:" + port, SimulatorHost.Saved);
        Assert.Equal(port, SimulatorHost.EffectivePort);

        Find<RadioButton>(sim, r => r.Content as string == "This computer").IsChecked = true;
        Assert.Equal("", SimulatorHost.Saved);
    });
}
