using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Desktop.Views;
using SimulationPanel.Desktop;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class TabletConnectTests
{
    static PanelDocument PanelsViewDocument(MainWindow window) => ((SimulationPanel.Desktop.ViewModels.PanelViewModel)typeof(SimulationPanel.Desktop.Views.PanelsView)
        .GetField("_vm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window.Panels)!).Document;

    // Connect Device from the Panels tab; a typed address is asked directly on the viewer
    // port, and the viewer that answers is listed by its name to pick; the picked row stays marked,
    // and Connect makes it the panel's tablet with the picture size chosen. Back leaves Next to go on.
    [AvaloniaFact]
    public void ConnectDeviceAsksATypedAddressAndListsTheViewerThatAnswers()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        using var viewer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9741));
        try
        {
            var window = new MainWindow();
            window.ShowPanelsTab();
            window.Show();
            Click(Find<Button>(window.Panels, b => b.Content as string == "Connect Device..."));
            Dispatcher.UIThread.RunJobs();
            var dialog = Owned(window, "Connect Device");
            Find<TextBox>(dialog, t => t.Watermark?.StartsWith("Device address") == true).Text = "127.0.0.1";
            Click(Find<Button>(dialog, b => b.Content as string == "Search"));

            var from = new IPEndPoint(IPAddress.Any, 0);
            viewer.Client.ReceiveTimeout = 3000;
            string asked;
            do asked = Encoding.UTF8.GetString(viewer.Receive(ref from));
            while (!ViewerBeacon.IsQuery(asked));
            var answer = Encoding.UTF8.GetBytes(ViewerBeacon.Format(new ViewerSight
            {
                Id = "tab-9", Name = "Cockpit tablet", UsableWidth = 1920, UsableHeight = 1200,
                PhysicalWidth = 1920, PhysicalHeight = 1200, Density = 1,
            }));
            viewer.Send(answer, from);

            Assert.True(Pump(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "127.0.0.1")));
            Button Row() => dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.DataContext is ViewerSight);
            Assert.Contains(Row().GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Cockpit_tablet");
            Click(Row());
            var chosen = ((Avalonia.Media.ISolidColorBrush)Row().Background!).Color;
            Pump(() => false, 2500);   // the list refreshes every 2 s
            Assert.Equal(chosen, (Row().Background as Avalonia.Media.ISolidColorBrush)?.Color);

            // Next, Back, the device again, Next, the 30 fps size, Connect: the device is the
            // panel's tablet with that size and its stream is asked for.
            var next = Find<Button>(dialog, b => b.Content as string == "Next");
            Click(next);
            Click(Find<Button>(dialog, b => b.Content as string == "Back"));
            Click(Row());
            Assert.True(next.IsVisible && next.IsEnabled);
            Click(next);
            Find<RadioButton>(dialog, r => r.Content is string c && c.EndsWith("30 frames per second")).IsChecked = true;
            Click(Find<Button>(dialog, b => b.Content as string == "Connect"));
            Assert.True(Pump(() => !dialog.IsVisible));
            var tablet = TabletLayout.Active(PanelsViewDocument(window));
            Assert.Equal(("tab-9", "max-fps"), (tablet?.ViewerId, tablet?.StreamSize));
            Assert.NotEqual("Choose a device first.", window.Panels.FindControl<TextBlock>("StatusText")!.Text);
            window.Close();
            Dispatcher.UIThread.RunJobs();
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    // Stream to Device while the stream still waits on a code a tablet already used (a tablet
    // paired from its side, then went away): the code window shows a code the tablet's hello
    // is let in with.
    [AvaloniaFact]
    public void StreamToDeviceAfterAUsedCodeShowsACodeTheTabletCanUse()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        var shown = "";
        Action<string> announced = code => { if (code.Length > 0) shown = code; };
        TabletPairWindow.CodeAnnounced += announced;
        var window = new MainWindow();
        var stream = TabletStreams.Current!;
        try
        {
            window.ShowPanelsTab();
            window.Show();
            var tablet = new TabletTarget { ViewerId = "tab-28", Name = "iPad", Width = 1280, Height = 800 };
            var panel = new PanelDocument { Name = "Six pack", Tablets = [tablet], ActiveTabletId = tablet.Id };
            panel.Display.Placement = "tablet";
            window.Panels.ShowPrepared(panel, null, null);
            // A tablet paired from its side: the stream it paired with still listens, its code used.
            stream.UseApproval(null!);
            Assert.Null(stream.Start(new PanelDocument { Name = "Six pack" }, 1280, 800, TabletStreams.NewToken(), StandIn.FreePort()));
            Assert.Equal("VELTEVIK-STREAM/1 OK", Hello(stream.Port, stream.PairCode!));
            Assert.True(Pump(() => !stream.SessionOpen));

            Click(window.Panels.FindControl<Button>("LaunchButton")!);
            Assert.True(TabletPairWindow.IsOpen);
            var hello = Task.Run(() => Hello(stream.Port, shown));
            Assert.True(Pump(() => hello.IsCompleted));
            Assert.Equal("VELTEVIK-STREAM/1 OK", hello.Result);
            window.Close();
            Click(Find<Button>(Owned(window, "Unsaved changes"), b => b.Content as string == "Don't save"));
        }
        finally
        {
            TabletPairWindow.CodeAnnounced -= announced;
            TabletPairWindow.Dismiss();
            stream.Stop();
            VeltevikSettings.FileOverride = null;
        }
    }

    /// <summary>A tablet's hello with <paramref name="code"/>, and the stream's first answer.</summary>
    static string Hello(int port, string code)
    {
        using var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        var net = client.GetStream();
        net.Write(Encoding.ASCII.GetBytes(StreamPairing.Hello(code) + "\n"));
        return new StreamReader(net).ReadLine() ?? "";
    }
}
