using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.FlightPlans;

namespace InstrumentStudio.Tests;

public class AviationTests
{
    internal const string Fpl = """
        <?xml version="1.0" encoding="utf-8"?>
        <flight-plan xmlns="http://www8.garmin.com/xmlschemas/FlightPlan/v1">
          <waypoint-table>
            <waypoint><identifier>KSEA</identifier><type>AIRPORT</type><country-code>K1</country-code><lat>47.449</lat><lon>-122.309</lon></waypoint>
            <waypoint><identifier>BTG</identifier><type>VOR</type><country-code>K1</country-code><lat>45.747</lat><lon>-122.594</lon></waypoint>
            <waypoint><identifier>KPDX</identifier><type>AIRPORT</type><country-code>K1</country-code><lat>45.588</lat><lon>-122.597</lon></waypoint>
          </waypoint-table>
          <route>
            <route-name>KSEA KPDX</route-name>
            <route-point><waypoint-identifier>KSEA</waypoint-identifier><waypoint-type>AIRPORT</waypoint-type><waypoint-country-code>K1</waypoint-country-code></route-point>
            <route-point><waypoint-identifier>BTG</waypoint-identifier><waypoint-type>VOR</waypoint-type><waypoint-country-code>K1</waypoint-country-code></route-point>
            <route-point><waypoint-identifier>KPDX</waypoint-identifier><waypoint-type>AIRPORT</waypoint-type><waypoint-country-code>K1</waypoint-country-code></route-point>
          </route>
        </flight-plan>
        """;

    [Fact]
    public void AForeFlightPlanBecomesFmsAndPlnFiles()
    {
        using var temp = new TempFolder();
        var plan = GarminFpl.Load(temp.Write("KSEA-KPDX.fpl", Fpl));
        var xplane = Directory.CreateDirectory(Path.Combine(temp.Path, "X-Plane 12", "Output")).Parent!.FullName;
        var warnings = new List<string>();

        var fms = PlanExport.WriteFms(plan, xplane, warnings);
        var pln = PlnWriter.Write(plan, warnings);

        Assert.Equal(DestinationState.Written, fms.State);
        var text = File.ReadAllText(fms.Path!);
        int from = text.IndexOf("1 KSEA ADEP"), via = text.IndexOf("3 BTG DRCT"), to = text.IndexOf("1 KPDX ADES");
        Assert.True(from >= 0 && from < via && via < to, text);
        Assert.Contains("KPDX", pln);
    }

    [Fact]
    public void FmsIsRefusedWhereTheFolderIsNotXPlane()
    {
        using var temp = new TempFolder();
        var plan = GarminFpl.Load(temp.Write("p.fpl", Fpl));

        Assert.Equal(DestinationState.NotInstalled, PlanExport.WriteFms(plan, temp.Path, new List<string>()).State);
    }

    [Fact]
    public void TheNavDatabaseIsWrittenAndRead()
    {
        using var temp = new TempFolder();
        temp.Write("nasr/APT_BASE.csv", "ARPT_ID,ARPT_NAME,LAT_DECIMAL,LONG_DECIMAL\nSEA,SEATTLE-TACOMA INTL,47.449,-122.309\n");
        temp.Write("nasr/NAV_BASE.csv", "NAV_ID,NAV_NAME,LAT_DECIMAL,LONG_DECIMAL,FREQ\nBTG,BATTLE GROUND,45.747,-122.594,116.6\n");
        var sqlite = Path.Combine(temp.Path, "db", "nav.sqlite");
        Directory.CreateDirectory(Path.Combine(temp.Path, "json"));

        var build = NavDatabaseWriter.Build(Path.Combine(temp.Path, "nasr"), sqlite, Path.Combine(temp.Path, "json", "nav.json"));
        Environment.SetEnvironmentVariable("VELTEVIK_NAV_DB", sqlite);
        var store = new NavStore();

        Assert.Equal(1, build.Airports);
        Assert.True(store.TryIdent("BTG", out var lat, out var lon));
        Assert.Equal(45.747, lat, 3);
        Assert.Equal(-122.594, lon, 3);
        Assert.Equal("SEATTLE-TACOMA INTL", store.Lookup("APT", "ident", "SEA").Single()["name"]);
    }
}
