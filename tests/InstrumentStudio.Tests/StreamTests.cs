using System.Net.Sockets;
using InstrumentStudio.Core.Panel;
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
}
