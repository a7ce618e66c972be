using System.Net;
using Avalonia.Headless.XUnit;
using InstrumentStudio.Core.Panel;
using SimulationPanel.Desktop;

namespace InstrumentStudio.Tests;

public class TrayPairingTests
{
    [Fact]
    public void ATabletsPairOfferIsReadBackWithItsNameScreenAndResume()
    {
        var screen = new TabletScreenReport { UsableWidth = 2000, UsableHeight = 1200, PhysicalWidth = 2048, PhysicalHeight = 1280 };
        var line = TrayPairing.RequestLine("tab-01", "Cockpit iPad", resume: true, screen) + "\r";
        var peer = IPAddress.Parse("192.168.1.20");

        Assert.True(TrayPairing.TryParse(line, peer, out var request));
        Assert.Equal(("tab-01", "Cockpit iPad", true), (request.ViewerId, request.Name, request.Resume));
        Assert.Equal((2000, 1200, 2048), (request.Screen!.UsableWidth, request.Screen.UsableHeight, request.Screen.PhysicalWidth));

        Assert.True(TrayPairing.TryParse("VELTEVIK-STREAM/1 PAIR tab-02", peer, out var unnamed));
        Assert.Equal("192.168.1.20", unnamed.Name);
        Assert.False(TrayPairing.TryParse("VELTEVIK-STREAM/1 PAIR tab/../x Name", peer, out _));
        Assert.False(TrayPairing.TryParse("VELTEVIK-STREAM/1 PAIR tab-03 One Two", peer, out _));
        Assert.False(TrayPairing.TryParse("VELTEVIK-STREAM/1 HELLO tab-01 Name", peer, out _));
    }

    [Fact]
    public void OnlyOnePairingAtATimeAndALateCloseFromAnOlderAttemptKeepsTheNewerOpen()
    {
        var gate = new TrayPairGate();
        Assert.True(gate.TryOpen(out var first));
        Assert.False(gate.TryOpen(out _));
        gate.Close(first);
        Assert.True(gate.TryOpen(out var second));

        gate.Close(first);
        Assert.True(gate.IsCurrent(second));
        Assert.False(gate.IsCurrent(first));
        Assert.False(gate.TryOpen(out _));
        gate.Close(second);
        Assert.False(gate.IsCurrent(second));
    }
}

[Collection("process-wide")]
public class TrayPairingAskTests
{
    [Fact]
    public void AHandlerThatThrowsOrAnswersMoreThanOneWordDenies()
    {
        var request = new TrayPairRequest("tab-01", "iPad", null);
        try
        {
            TrayPairing.Handler = null;
            Assert.Equal(TrayPairing.Studio, TrayPairing.Ask(request, () => false));
            TrayPairing.Handler = (_, _) => throw new InvalidOperationException();
            Assert.Equal(TrayPairing.Denied, TrayPairing.Ask(request, () => false));
            TrayPairing.Handler = (_, _) => "two words";
            Assert.Equal(TrayPairing.Denied, TrayPairing.Ask(request, () => false));
            TrayPairing.Handler = (_, _) => TrayPairing.Busy;
            Assert.Equal(TrayPairing.Busy, TrayPairing.Ask(request, () => false));
        }
        finally { TrayPairing.Handler = null; }
    }

    // A tablet asks the tray to pair; once that pairing is done, the next "Stream to Device" code
    // window (a new stream start and its window, as the Panels tab opens them) is left open.
    [AvaloniaFact]
    public async Task AFinishedTrayPairingLeavesTheNextCodeWindowOpen()
    {
        using var temp = new TempFolder();
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", temp.Path);   // the device's remembered panel
        var stream = TabletStreams.Current!;
        try
        {
            var panel = Path.Combine(temp.Path, "six.sispanel");
            PanelDocumentIO.Save(panel, new PanelDocument { Name = "Six pack" });
            TabletPanelMemory.Remember("tab-7", panel);
            TabletTrayPairing.Install();
            var screen = new TabletScreenReport { UsableWidth = 1280, UsableHeight = 800, PhysicalWidth = 1280, PhysicalHeight = 800 };
            Assert.True(TrayPairing.TryParse(TrayPairing.RequestLine("tab-7", "iPad", false, screen), IPAddress.Loopback, out var request));
            var asked = Task.Run(() => TrayPairing.Ask(request, () => false));
            Assert.True(Pump(() => asked.IsCompleted && TabletPairWindow.IsOpen), "asked: " + (asked.IsCompleted ? asked.Result : "..."));
            TabletPairWindow.Completed();   // the device entered the code

            Assert.Null(stream.Start(new PanelDocument { Name = "Six pack" }, 1280, 800, TabletStreams.NewToken(), StandIn.FreePort()));
            TabletPairWindow.Open(new TabletPairPrompt { ViewerId = "tab-7", TabletName = "iPad", Code = stream.PairCode ?? "" }, () => { }, () => { });
            // awaiting hands the UI thread back, so the tray's watch ticks (once a second)
            for (var wait = 0; wait < 30 && TabletPairWindow.IsOpen; wait++) await Task.Delay(100);
            Assert.True(TabletPairWindow.IsOpen);
        }
        finally
        {
            TabletPairWindow.Dismiss();
            stream.Stop();
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
