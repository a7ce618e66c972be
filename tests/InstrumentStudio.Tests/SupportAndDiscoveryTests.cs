using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Tests;

public class CrashLogTests
{
    [Fact]
    public void TheCrashLogZipHoldsEveryLogAndTheExtrasAndSaysWhyEventsAreMissing()
    {
        using var dir = new TempFolder();
        dir.Write("logs/studio.log", "started");
        dir.Write("logs/old/2024.log", "older");
        var extra = dir.Write("elsewhere/bundle.txt", "extra");
        var zipPath = Path.Combine(dir.Path, "out", "send.zip");

        CrashLogs.BuildZip(zipPath, Path.Combine(dir.Path, "logs"),
            () => throw new InvalidOperationException("PowerShell did not start."), new[] { extra, Path.Combine(dir.Path, "gone.txt") });

        using (var zip = ZipFile.OpenRead(zipPath))
        {
            var names = zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { CrashLogs.EventsNoteFileName, "logs/old/2024.log", "logs/studio.log", "other/bundle.txt" }, names);
            using var note = new StreamReader(zip.GetEntry(CrashLogs.EventsNoteFileName)!.Open());
            Assert.Contains("PowerShell did not start.", note.ReadToEnd());
        }

        CrashLogs.BuildZip(zipPath, Path.Combine(dir.Path, "none"), () => "event text");
        using (var zip = ZipFile.OpenRead(zipPath))
            Assert.Equal(new[] { "event-viewer-veltevik.txt", "logs/NO-LOGS.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray());

        var url = CrashLogs.MailtoUrl("2.3.1", "/tmp/a b.zip");
        Assert.StartsWith("mailto:support@cydemex.com?subject=Studio%20crash%20logs%202.3.1&body=", url);
        Assert.Contains(Uri.EscapeDataString("/tmp/a b.zip"), url);
    }
}

public class SimulatorDiscoveryTests
{
    [Fact]
    public void AnnouncementsOnTheBeaconPortListTheComputerByNameAndOthersAreIgnored()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var discovery = new SimulatorDiscovery(port);
        discovery.Start();
        Assert.Null(discovery.Error);

        using var send = new UdpClient();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (discovery.Found().Count == 0 && DateTime.UtcNow < deadline)
        {
            foreach (var text in new[] { "SISSTREAM 1 4730 x", "SISXPL 1 70000 12.1", "SISXPL 1 4730 12.1.2 Hangar PC" })
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                send.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
            Thread.Sleep(100);
        }

        var found = Assert.Single(discovery.Found());
        Assert.Equal(("Hangar PC", "127.0.0.1", "12.1.2"), (found.Name, found.Value, found.Version));
        Assert.Empty(discovery.Found(DateTimeOffset.UtcNow + SimulatorDiscovery.Expiry + TimeSpan.FromSeconds(1)));
    }

    [Theory]
    [InlineData("SISXPL 1 4730 12.0", "10.0.0.5", "10.0.0.5")]
    [InlineData("SISXPL 1 49000 12.0 Sim", "10.0.0.5", "10.0.0.5:49000")]
    public void AnUnnamedComputerIsCalledByItsAddressAndTheDefaultPortIsLeftOut(string text, string from, string value)
    {
        var found = SimulatorDiscovery.Parse(text, from, DateTimeOffset.UtcNow)!;
        Assert.Equal(value, found.Value);
        Assert.Equal(text.Split(' ').Length == 5 ? "Sim" : from, found.Name);
    }
}
