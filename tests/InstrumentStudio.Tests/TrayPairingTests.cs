using System.Net;
using InstrumentStudio.Core.Panel;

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
}
