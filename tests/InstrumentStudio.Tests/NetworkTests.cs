using System.Net;
using System.Net.Sockets;
using System.Text;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.FlightPlans;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Tests;

public class NetworkTests
{
    [Fact]
    public async Task APlanSentToTheBridgeLandsInTheInboxAndARefusedOneIsKept()
    {
        using var temp = new TempFolder();
        var inbox = Path.Combine(temp.Path, "Inbox");
        using var bridge = new FlightPlanBridge();
        bridge.Store = (name, data) =>
        {
            try { return "OK " + FlightPlanBridge.SaveToInbox(inbox, name, data).Points.Count; }
            catch (InvalidDataException ex) { return "ERR " + bridge.Refuse(inbox, name, data, ex.Message); }
        };
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                using var client = await listener.AcceptTcpClientAsync();
                await bridge.HandleAsync(client.GetStream(), "ipad");
            }
        });
        try
        {
            var ok = await FlightPlanBridge.SendTo("127.0.0.1", "KSEA KPDX.fpl", Encoding.UTF8.GetBytes(AviationTests.Fpl), port);
            var refused = await FlightPlanBridge.SendTo("127.0.0.1", "../odd name.fpl", "not a plan"u8.ToArray(), port);
            await serve;

            Assert.Equal("OK 3", ok);
            Assert.True(File.Exists(Path.Combine(inbox, "KSEA-KPDX.fpl")));
            Assert.StartsWith("ERR Refused ../odd name.fpl", refused);
            var kept = Assert.Single(Directory.GetFiles(FlightPlanBridge.RefusedFolder(inbox)));
            Assert.EndsWith("-odd_name.fpl", kept);
            Assert.Equal("not a plan", File.ReadAllText(kept));
        }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData("FPL 12 a%20b.fpl", null, "FPL", 12, "a b.fpl")]
    [InlineData("TXT 3 r", null, "TXT", 3, "r")]
    [InlineData("FPL 0 x", "ERR bad length", "", 0, "")]
    [InlineData("FPL -3 x", "ERR bad length", "", 0, "")]
    [InlineData("FPL 1048577 x", "ERR too large (1048577 bytes; limit 1048576)", "", 0, "")]
    [InlineData("GETX 1 x", "ERR bad header (expected \"FPL <bytes> <name>\" or \"TXT <bytes> <name>\")", "", 0, "")]
    public void TheBridgeHeaderIsCheckedBeforeTheBody(string line, string? error, string kind, int len, string name)
    {
        Assert.Equal(error, FlightPlanBridge.ParseHeader(line, out var k, out var n, out var file));
        if (error is null) Assert.Equal((kind, len, name), (k, n, file));
    }

    [Fact]
    public async Task TheBridgeRefusesAnotherProtocolAndServesItsRouteOnlyOnce()
    {
        var bridge = new FlightPlanBridge(startSeq: 100);
        Assert.Equal("OK none 0", await Talk(bridge, "FPB/1\nGET 0\n"));
        bridge.SetRoute("KSEA KPDX", "<xml/>"u8.ToArray());
        var seq = bridge.Seq;

        Assert.Equal($"ROUTE {seq} 6 KSEA%20KPDX\n<xml/>", await Talk(bridge, "FPB/1\nGET 0\n"));
        Assert.Equal($"OK none {seq}", await Talk(bridge, $"FPB/1\nGET {seq}\n"));
        Assert.StartsWith("ERR unknown protocol \"HTTP/1.1\"", await Talk(bridge, "HTTP/1.1\n"));
        Assert.StartsWith("ERR a text route has no coordinates", await Talk(bridge, "FPB/1\nTXT 3 r\nabc"));
        bridge.RoutesEnabled = () => false;
        Assert.Equal("OK off", await Talk(bridge, "FPB/1\nGET 0\n"));
    }

    static async Task<string> Talk(FlightPlanBridge bridge, string request)
    {
        var stream = new DuplexStream(Encoding.UTF8.GetBytes(request));
        await bridge.HandleAsync(stream, "test");
        return Encoding.UTF8.GetString(stream.Written.ToArray()).TrimEnd('\n');
    }

    /// <summary>Reads the request, keeps what is written back.</summary>
    sealed class DuplexStream(byte[] request) : MemoryStream(request)
    {
        public MemoryStream Written { get; } = new();
        public override void Write(byte[] buffer, int offset, int count) => Written.Write(buffer, offset, count);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => Written.WriteAsync(buffer, ct);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => Written.WriteAsync(buffer, offset, count, ct);
    }

    [Fact]
    public void AViewersAnnouncementOnLoopbackIsParsed()
    {
        using var viewer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var studio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var announcement = ViewerBeacon.Format(new ViewerSight
        {
            Id = "tab-1", Name = "Pilot's iPad", UsableWidth = 2048, UsableHeight = 1536,
            PhysicalWidth = 2048, PhysicalHeight = 1536, Density = 2, InsetTop = 40, DecoderLong = 1080, DecoderShort = 1920, DecoderFps = 60,
        });
        viewer.Send(Encoding.UTF8.GetBytes(announcement), (IPEndPoint)studio.Client.LocalEndPoint!);

        var from = new IPEndPoint(IPAddress.Any, 0);
        studio.Client.ReceiveTimeout = 3000;
        Assert.True(ViewerBeacon.TryParse(Encoding.UTF8.GetString(studio.Receive(ref from)), out var sight));

        Assert.Equal(("tab-1", "Pilot_s_iPad"), (sight.Id, sight.Name));
        Assert.Equal((2048, 1536, 40), (sight.UsableWidth, sight.UsableHeight, sight.InsetTop));
        Assert.Equal((1920, 1080, 60), (sight.DecoderLong, sight.DecoderShort, sight.DecoderFps));
    }

    [Theory]
    [InlineData("VELTEVIK-VIEW/1 id=a usable=10x10 token=abc")]
    [InlineData("VELTEVIK-VIEW/1 id=a usable=0x10")]
    [InlineData("VELTEVIK-VIEW/1 id=a")]
    [InlineData("VELTEVIK-VIEW/2 id=a usable=10x10")]
    [InlineData("VELTEVIK-VIEW/1?")]
    public void AnAnnouncementWithoutAUsableSizeOrCarryingATokenIsIgnored(string text)
        => Assert.False(ViewerBeacon.TryParse(text, out _));

    [Fact]
    public void FmsAndPlnPlansLoadOntoTheMap()
    {
        using var temp = new TempFolder();
        var fms = FlightPlan.Load(temp.Write("trip.fms", """
            I
            1100 Version
            CYCLE 2601
            NUMENR 3
            1 KSEA ADEP 433.000000 47.449000 -122.309000
            3 BTG DRCT 0.000000 45.747000 -122.594000
            1 KPDX ADES 31.000000 45.588000 -122.597000
            """));
        var pln = FlightPlan.Load(temp.Write("trip.pln", """
            <ATCWaypoint id="KSEA"><WorldPosition>N47° 26' 56.40",W122° 18' 32.40",+000433.00</WorldPosition></ATCWaypoint>
            <ATCWaypoint id="KPDX"><WorldPosition>S45° 35' 16.80",E122° 35' 49.20",+000031.00</WorldPosition></ATCWaypoint>
            """));

        Assert.Equal(new[] { "KSEA", "BTG", "KPDX" }, fms.Fixes.Select(f => f.Ident));
        Assert.Equal(("trip", 45.747, -122.594), (fms.Name, fms.Fixes[1].Lat, fms.Fixes[1].Lon));
        Assert.Equal(47.449, pln.Fixes[0].Lat, 3);
        Assert.Equal(-122.309, pln.Fixes[0].Lon, 3);
        Assert.Equal((-45.588, 122.597), (Math.Round(pln.Fixes[1].Lat, 3), Math.Round(pln.Fixes[1].Lon, 3)));
        Assert.Throws<InvalidDataException>(() => FlightPlan.Load(temp.Write("empty.fms", "I\n1100 Version\n")));
    }

    [Fact]
    public void ATypedRouteResolvesFromXPlanesNavDataAndPicksTheNearbyTwin()
    {
        using var temp = new TempFolder();
        temp.Write("Custom Data/earth_aptmeta.dat", "KSEA 0 47.449 -122.309\nKPDX 0 45.588 -122.597\n");
        temp.Write("Resources/default data/earth_nav.dat", "3 45.747 -122.594 0 11660 130 19 BTG K1 ENRT BATTLE GROUND VORTAC\n3 10.0 10.0 0 11660 130 19 BTG XX ENRT FAR AWAY\n");
        temp.Write("Resources/default data/earth_fix.dat", "46.100 -122.500 OLM K1\n");

        var result = RouteText.Resolve("ksea dct BTG OLM 45.5/-122.6 KPDX", NavIndex.FromXPlane(temp.Path));

        Assert.True(result.Ok, result.Message);
        Assert.Equal(new[] { "KSEA", "BTG", "OLM", "45.5/-122.6", "KPDX" }, result.Plan.Fixes.Select(f => f.Ident));
        Assert.Equal(45.747, result.Plan.Fixes[1].Lat);
        Assert.Equal(-122.6, result.Plan.Fixes[3].Lon);
    }

    [Fact]
    public void UnknownFixesAndAirwaysAreReportedNotGuessed()
    {
        var result = RouteText.Resolve("KSEA J60 NOWHERE", new NavIndex());

        Assert.False(result.Ok);
        Assert.Equal(new[] { "KSEA", "NOWHERE" }, result.Unknown);
        Assert.Equal(new[] { "J60" }, result.Airways);
        Assert.Contains("No navigation data loaded", result.Message);
    }

    [Theory]
    [InlineData("N47.5/W122.25", 47.5, -122.25)]
    [InlineData("4730N12215W", 47.5, -122.25)]
    [InlineData("-33.9,151.2", -33.9, 151.2)]
    public void LatLonTokensAreRead(string token, double lat, double lon)
    {
        Assert.True(RouteText.TryLatLon(token, out var a, out var o));
        Assert.Equal((lat, lon), (Math.Round(a, 4), Math.Round(o, 4)));
    }

    [Fact]
    public async Task TheDataCycleNoticeSaysANewerCycleIsOutAndTheInstalledOneExpired()
    {
        using var temp = new TempFolder();
        temp.Write("data/nav/current.json", """{ "cycle": "2601" }""");   // 2026-01-22 to 2026-02-19
        var status = """{ "currentCycle": "2602", "currentEffective": "2026-02-19", "nextCycle": "2603", "nextEffective": "2026-03-19" }""";

        var notice = await DataCycleNotice.CheckAsync("http://store.invalid/", temp.Path, new Answer(status),
            new DateTimeOffset(2026, 2, 25, 12, 0, 0, TimeSpan.Zero));

        Assert.NotNull(notice);
        Assert.True(notice.Show);
        Assert.Equal("New aviation data available (cycle 2602)", notice.MenuText);
        Assert.Equal(DataCycleNotice.ExpiredLine("Feb 19") + " " + DataCycleNotice.NextLine("2603", "Mar 19"), notice.Banner);
        Assert.Null(await DataCycleNotice.CheckAsync("http://store.invalid/", temp.Path, new Answer(null)));
    }

    [Fact]
    public void TheNoticeIsQuietOnTheNewestCycleAndUsesTheStatusDatesOnlyForTheLiveCycle()
    {
        var now = new DateTimeOffset(2026, 2, 25, 12, 0, 0, TimeSpan.Zero);
        var live = new DataCycleNotice.Status("2602", null, "2026-02-20", null, null, null);

        Assert.Same(DataCycleNotice.Quiet, DataCycleNotice.Evaluate(live with { CurrentExpires = null }, [new("nav", "2602", null, null)], now));
        Assert.Equal(DataCycleNotice.ExpiredLine("Feb 20"), DataCycleNotice.Evaluate(live, [new("nav", "2602", null, null)], now).Banner);
        Assert.Same(DataCycleNotice.Quiet, DataCycleNotice.Evaluate(live, [new("nav", "2602", null, "2026-03-19")], now));
        Assert.False(DataCycleNotice.IsNewer("2602", "26.01"));
        Assert.False(DataCycleNotice.IsCycleId("2614"));
    }
}

/// <summary>A store that answers every request with <paramref name="body"/> (404 for null), for a test's own call.</summary>
sealed class Answer(string? body) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        => Task.FromResult(body is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
}
