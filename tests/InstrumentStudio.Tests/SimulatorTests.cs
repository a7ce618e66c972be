using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class SimulatorTests
{
    const string Ias = "sim/cockpit2/gauges/indicators/airspeed_kts_pilot";

    /// <summary>An instrument whose script keeps the airspeed it is handed in <c>ias</c>.</summary>
    static string Airspeed(TempFolder temp) => TempFolder.Instrument(temp, "asi", $$"""
        ias = -1
        xpl_dataref_subscribe("{{Ias}}", "FLOAT", function(v) ias = v end)
        """);

    [Fact]
    public void TheLiveLinkReadsSetsAndCommandsXPlaneAtTheSavedSimulatorComputer()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            int port = StandIn.FreePort();
            using var xplane = new StandIn("stubs/xplane/xplane_standin.py", "--port", port.ToString(),
                "--bind", "127.0.0.1", "--icao", "C172", "--set", Ias + "=95");
            SimulatorHost.Set("127.0.0.1:" + port);
            using var bus = new XPlanePluginBus(null, 4730);   // as the main window builds it: follows the setting

            object? ias = null, icao = null;
            int flaps = 0;
            bus.SubscribeRemote(Ias, "float", v => ias = v);
            bus.SubscribeRemote("sim/aircraft/view/acf_ICAO", "byte[40]", v => icao = v);   // as AircraftWatcher reads it
            bus.WatchCommand("sim/flight_controls/flaps_down", _ => flaps++);

            Assert.True(StandIn.Until(() => ias is 95.0 && icao is not null, step: bus.Pump), $"ias={ias} icao={icao}");
            Assert.Equal("C172", icao as string);
            Assert.Equal(port, bus.Port);

            bus.Set(Ias, "float", 120.0);
            bus.CommandOnce("sim/flight_controls/flaps_down");
            Assert.True(StandIn.Until(() => ias is 120.0 && flaps == 1, step: bus.Pump), $"ias={ias} flaps={flaps}");
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    [Fact]
    public void WithNothingListeningTheLinkNeverCountsAsConnected()
    {
        using var bus = new XPlanePluginBus("127.0.0.1", StandIn.FreePort());
        Assert.False(StandIn.Until(() => bus.IsOpen, ms: 1500, step: () => Thread.Sleep(1)));
    }

    [Theory]
    [InlineData("", "127.0.0.1", 4730)]
    [InlineData("sim-pc:4740", "sim-pc", 4740)]
    [InlineData("http://sim-pc/", "sim-pc", 4730)]
    [InlineData("[::1]:4741", "::1", 4741)]
    [InlineData("fe80::1", "fe80::1", 4730)]
    [InlineData("sim-pc:99999", "sim-pc:99999", 4730)]
    public void TheSimulatorComputerSettingSplitsIntoHostAndPort(string saved, string host, int port)
        => Assert.Equal((host, port), SimulatorHost.Split(saved));

    [Fact]
    public void AnUnknownDatarefReadsZeroAndByteArraysArriveAsBytes()
    {
        using var bus = new XPlanePluginBus("127.0.0.1", 1);   // nothing listens: lines are fed by hand
        object? missing = null, bytes = null;
        int a = bus.SubscribeRaw("sim/nothing/here", "int[3]", v => missing = v);
        int b = bus.SubscribeRaw("sim/some/bytes", "byte[4]", v => bytes = v);
        bus.Receive($"ERR unknown dataref {a} sim/nothing/here");
        bus.Receive($"VAL {b} B 4142");
        bus.Apply();

        Assert.Equal(new int[3], missing);
        Assert.Equal(new[] { 0x41, 0x42 }, bytes);
    }

    [Fact]
    public void OnlyTheNewestValueOfADatarefIsDeliveredInOnePass()
    {
        using var bus = new XPlanePluginBus("127.0.0.1", 1);
        var seen = new List<object?>();
        int id = bus.SubscribeRaw(Ias, "float", seen.Add);
        bus.Receive($"VAL {id} F 80");
        bus.Receive($"VAL {id} F 81.5");
        bus.Apply();

        Assert.Equal(new object?[] { 81.5 }, seen);
    }

    [Fact]
    public void MockFlightValuesReachTheInstrumentsSubscribedDataref()
    {
        using var temp = new TempFolder();
        var root = Airspeed(temp);
        var bus = new SimBus();
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), bus);
        host.Load();
        var mock = new MockFlight { Clock = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc) };
        mock["ias"] = 140;

        mock.Publish(bus.Write);   // the Mock Flight tab's write when the override is off
        host.Api.PumpTimers();     // the engine's worker pass delivers to Lua

        Assert.Equal(140, host.Script.Globals.Get("ias").Number);
        Assert.Equal(140 * 0.514444, bus.Read("sim/flightmodel/position/true_airspeed"), 6);
    }

    [Fact]
    public void ADatarefRowsConversionReachesTheScript()
    {
        using var temp = new TempFolder();
        var root = Airspeed(temp);
        temp.Write("asi/datarefs.json", $$"""{"bindings": [{"dataref": "{{Ias}}", "conversion": "kt_mps"}]}""");
        var bus = new SimBus();
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), bus);
        host.Load();

        bus.Write(Ias, 100.0);
        host.Api.PumpTimers();

        Assert.Equal(100 * 1852d / 3600d, host.Script.Globals.Get("ias").Number, 6);
    }

    [Fact]
    public void ACalculatorStringKeepsTheSignOfANegativeNumber()
        => Assert.Equal(-2.0, Rpn.Eval("3 -5 +", new SimBus()));

    [Fact]
    public void WhileOverriddenTheSimulatorNoLongerMovesTheValue()
    {
        var bus = new SimBus();
        var mock = new MockFlight();
        mock["ias"] = 140;
        mock.Publish(bus.WriteOverride);

        bus.Write(Ias, 60.0);
        Assert.Equal(140, bus.Read(Ias));
        bus.ClearOverrides();
        bus.Write(Ias, 60.0);
        Assert.Equal(60, bus.Read(Ias));
    }

    [Fact]
    public void MockFlightFansOutHeadingEngineArraysAndTheGpsFailure()
    {
        var values = new Dictionary<string, object>();
        var mock = new MockFlight { GpsFailed = true, MagVarAuto = false };
        mock["hdg"] = 10;
        mock["magvar"] = 15;   // east variation: magnetic = true - 15
        mock.Publish((k, v) => values[k] = v);

        Assert.Equal(10.0, values["sim/flightmodel/position/true_psi"]);
        Assert.Equal(355.0, values["sim/flightmodel/position/mag_psi"]);
        Assert.Equal(8, ((double[])values["sim/cockpit2/engine/indicators/engine_speed_rpm"]).Length);
        Assert.Equal(6, values["sim/operation/failures/rel_gps"]);
        var egt = (double[])values["sim/cockpit2/engine/indicators/EGT_CYL_deg_C"];
        Assert.Equal((1350 - 15 - 32) * 5 / 9.0, egt[0], 6);
        Assert.Equal((1350 - 32) * 5 / 9.0, egt[7], 6);   // past the offsets: the average
    }

    [Fact]
    public void TheNiceKnobIsOnUntilSwitchedOffAndAnInstanceOverrideWins()
    {
        using var temp = new TempFolder();
        var saved = NiceKnobSetting.FilePath;
        NiceKnobSetting.FilePath = Path.Combine(temp.Path, "NiceKnob.json");
        try
        {
            const string uuid = "6f1c2d3e-0000-4000-8000-000000000003";
            Assert.True(NiceKnobSetting.Get(uuid));
            NiceKnobSetting.Set(uuid, false);
            Assert.False(NiceKnobSetting.Get(uuid.ToUpperInvariant()));
            Assert.True(NiceKnobSetting.Effective(uuid, true));
            NiceKnobSetting.Set(uuid, true);
            Assert.DoesNotContain(uuid, File.ReadAllText(NiceKnobSetting.FilePath));
            File.WriteAllText(NiceKnobSetting.FilePath, "{ damaged");
            Assert.True(NiceKnobSetting.Get(uuid));
        }
        finally { NiceKnobSetting.FilePath = saved; }
    }
}

public class AircraftPanelTests
{
    static readonly LoadedAircraft Skyhawk = new("X-Plane", "Cessna 172 SP", "C172", "",
        "Aircraft/Laminar Research/Cessna 172 SP/Cessna_172SP.acf");

    static (string, PanelDocument) Panel(TempFolder temp, string name, string? autoSelect, params PanelMatch[] rules)
    {
        var path = Path.Combine(temp.Path, name + ".sispanel");
        PanelDocumentIO.Save(path, new PanelDocument { Name = name, AutoSelect = autoSelect, Match = rules.ToList() });
        return (path, PanelDocumentIO.Load(path));   // read back as the panel list reads it
    }

    [Fact]
    public void TheMostSpecificPanelIsSuggestedForTheLoadedAircraft()
    {
        using var temp = new TempFolder();
        var any = Panel(temp, "Any single", null, new PanelMatch { Sim = "*", Aircraft = ["C1*"] });
        var skyhawk = Panel(temp, "Skyhawk", "switch", new PanelMatch { Sim = "X-Plane", Aircraft = ["Cessna_172SP"] });
        var msfs = Panel(temp, "MSFS only", null, new PanelMatch { Sim = "MSFS 2024", Aircraft = ["*"] });

        var pick = PanelSuggest.Pick(Skyhawk, [any, msfs, skyhawk]);

        Assert.NotNull(pick);
        Assert.Equal(skyhawk.Item1, pick.Path);
        Assert.Equal(PanelAutoMode.Switch, pick.Mode);
        Assert.Equal("Cessna 172 SP is loaded. The panel “Skyhawk” is set up for it.", pick.Message);
    }

    [Fact]
    public void NoSuggestionForAPanelOffAlreadyOpenOrWhenTheOpenDocumentMatches()
    {
        using var temp = new TempFolder();
        var off = Panel(temp, "Off", "off", new PanelMatch { Sim = "xpl", Aircraft = ["C172"] });
        var on = Panel(temp, "On", null, new PanelMatch { Sim = "xpl" });

        Assert.Null(PanelSuggest.Pick(Skyhawk, [off]));
        Assert.Equal(on.Item1, PanelSuggest.Pick(Skyhawk, [off, on])!.Path);
        Assert.Null(PanelSuggest.Pick(Skyhawk, [on], currentPath: on.Item1));
        Assert.Null(PanelSuggest.Pick(Skyhawk, [on], current: on.Item2));
        Assert.Equal(PanelAutoMode.Suggest, PanelSuggest.Pick(Skyhawk, [on])!.Mode);
    }

    [Theory]
    [InlineData("c17?", "C172", true)]
    [InlineData("*172*", "Cessna 172 SP", true)]
    [InlineData("C17", "C172", false)]
    [InlineData("*", "", false)]
    [InlineData("a*b*c", "aXbYbZc", true)]
    [InlineData("a*b", "aXbY", false)]
    public void AircraftPatternsMatchTheWholeTextIgnoringCase(string pattern, string text, bool hit)
        => Assert.Equal(hit, AircraftMatch.Glob(pattern, text));

    [Theory]
    [InlineData("fs", "MSFS 2024", true)]
    [InlineData("fs2020", "MSFS", true)]
    [InlineData("fs2020", "MSFS 2024", false)]
    [InlineData("xpl", "MSFS 2024", false)]
    public void ARuleForMsfsTakesEitherEdition(string ruleSim, string loadedSim, bool hit)
    {
        var doc = new PanelDocument { Match = [new PanelMatch { Sim = ruleSim }] };
        Assert.Equal(hit, AircraftMatch.PanelMatches(doc, Skyhawk with { Sim = loadedSim }));
    }

    [Fact]
    public void ALegacyRuleMatchesAnyOfItsGlobsOnTheCodeOrTheName()
    {
        Assert.True(AircraftMatch.LegacyRule(" PA28 , c17* ", "C172", ""));
        Assert.True(AircraftMatch.LegacyRule("*Skyhawk*", "", "Cessna Skyhawk"));
        Assert.False(AircraftMatch.LegacyRule("", "C172", "Cessna"));
    }
}
