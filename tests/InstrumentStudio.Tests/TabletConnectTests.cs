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
using InstrumentStudio.Desktop.Views;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class TabletConnectTests
{
    static PanelDocument PanelsViewDocument(MainWindow window) => ((SimulationPanel.Desktop.ViewModels.PanelViewModel)typeof(SimulationPanel.Desktop.Views.PanelsView)
        .GetField("_vm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window.Panels)!).Document;

    // Job 52: Connect Device from the Panels tab; a typed address is asked directly on the viewer
    // port, and the viewer that answers is listed by its name to pick; the picked row stays marked,
    // and Connect makes it the panel's tablet with the picture size chosen.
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
                Id = "tab-9", Name = "Cockpit tablet", UsableWidth = 1280, UsableHeight = 800,
                PhysicalWidth = 1280, PhysicalHeight = 800, Density = 1,
            }));
            viewer.Send(answer, from);

            Assert.True(Pump(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "127.0.0.1")));
            Button Row() => dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.DataContext is ViewerSight);
            Assert.Contains(Row().GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Cockpit_tablet");
            Click(Row());
            var chosen = ((Avalonia.Media.ISolidColorBrush)Row().Background!).Color;
            Pump(() => false, 2500);   // the list refreshes every 2 s
            Assert.Equal(chosen, (Row().Background as Avalonia.Media.ISolidColorBrush)?.Color);

            // Next, a picture size, Connect: the device is the panel's tablet and its stream is asked for.
            Click(Find<Button>(dialog, b => b.Content as string == "Next"));
            Find<RadioButton>(dialog, r => r.GroupName == "tablet-stream-size" && r.IsEnabled).IsChecked = true;
            Click(Find<Button>(dialog, b => b.Content as string == "Connect"));
            Assert.True(Pump(() => !dialog.IsVisible));
            var tablet = TabletLayout.Active(PanelsViewDocument(window));
            Assert.Equal(("tab-9", "max-resolution"), (tablet?.ViewerId, tablet?.StreamSize));
            Assert.NotEqual("Choose a device first.", window.Panels.FindControl<TextBlock>("StatusText")!.Text);
            window.Close();
            Dispatcher.UIThread.RunJobs();
        }
        finally { VeltevikSettings.FileOverride = null; }
    }
}
