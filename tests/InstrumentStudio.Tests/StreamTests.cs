using System.Net.Sockets;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using Veltevik.Stream;

namespace InstrumentStudio.Tests;

public class StreamTests
{
    [Fact]
    public void TheEncodeProbeEncodesWithOpenH264()
    {
        Assert.True(EncoderProbe.TryParse(["--encode-probe", "320", "240"], out var width, out var height, out var frames, out var error));
        Assert.Null(error);
        var lines = new List<string>();

        Assert.Equal(0, EncoderProbe.Run(width, height, frames, lines.Add));
    }

    [Fact]
    public void StreamLaunchStartsAHostForThePanelAndWantsAToken()
    {
        using var temp = new TempFolder();
        var panel = Path.Combine(temp.Path, "p.sispanel");
        PanelDocumentIO.Save(panel, new PanelDocument());
        int port = StandIn.FreePort();

        Assert.True(StreamLaunch.Consume(["--stream", panel], out var usage));
        Assert.StartsWith("usage:", usage);
        var rest = new List<string> { "--stream", panel, "--stream-token", "t0k3n", "--stream-port", port.ToString(), "--studio" };
        Assert.True(StreamLaunch.Consume(rest, out var error), error);
        try
        {
            Assert.Null(error);
            Assert.Equal(["--studio"], rest);
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
        }
        finally { StreamLaunch.Started?.Dispose(); }
    }

    [Fact]
    public void APeerFailsCleanlyAndTheExitPathStillCompletes()
    {
        var refused = Assert.Throws<InvalidOperationException>(() => new WebRtcPeer(offerer: true));
        bool stopped = false;

        WebRtcPeer.FinishProcess(() => stopped = true);

        Assert.Contains("could not create a peer connection", refused.Message);
        Assert.True(stopped);
        Assert.Equal(0, WebRtcPeer.OpenCount);
    }

    [Fact]
    public void AFrameScaledForA1080DecoderFitsIt()
    {
        var fit = StreamFrame.Of(2048, 1536, "max-fps", 1920, 1080);
        Assert.Equal((1440, 1072), (fit.Width, fit.Height));
    }

    [Fact]
    public void AClickOnALetterboxedStreamLandsWhereThePilotSawIt()
    {
        var doc = new PanelDocument();
        doc.Display.Width = 200; doc.Display.Height = 200;
        using var panel = new OffscreenPanel(doc, new SimBus(), 400, 200);
        var log = new List<string>();
        panel.TouchLog = log.Add;
        panel.TickOnce();
        panel.PostCommand(new StreamCommand { Kind = "pointer", X = 150, Y = 50, Down = true });
        Assert.Contains("x=50 y=50", log.Single());
    }

    [Fact]
    public void AWindowPressedThroughTheStreamGetsItsReleaseAfterADragOffIt()
    {
        var doc = new PanelDocument();
        doc.Display.Width = 200; doc.Display.Height = 200;
        doc.Captures = [new WindowCaptureLayer { Width = 100, Height = 100, SourceWidth = 100, SourceHeight = 100, LiveHandle = 7 }];
        using var panel = new OffscreenPanel(doc, new SimBus(), 200, 200);
        var sent = new List<bool>();
        CapturePointer.Send = (_, _, _, down) => sent.Add(down);
        try
        {
            panel.PostCommand(new StreamCommand { Kind = "pointer", X = 50, Y = 50, Down = true });
            panel.PostCommand(new StreamCommand { Kind = "pointer", X = 150, Y = 50, Down = true });
            panel.PostCommand(new StreamCommand { Kind = "pointer", X = 150, Y = 50, Down = false });
        }
        finally { CapturePointer.Send = null; }
        Assert.Equal([true, false], sent);
    }
}
