using InstrumentStudio.Core;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]   // Sectionals.Set is process-wide
public class DevMapTests
{
    const double Aspect = 800.0 / 420.0;   // the map raster MainViewModel passes

    // The dev map places the aircraft where the map is clicked, pans, zooms about the cursor
    // without moving the point under it, and picks the sectional chart covering a position.
    [Fact]
    public void TheDevMapPlacesPansAndZoomsAboutTheCursorAndPicksTheChart()
    {
        var map = new DevMap();
        map.CenterOn(45, -93);
        map.PlaceNormalized(0.5, 0.5, Aspect);
        Assert.Equal((45, -93), (Math.Round(map.Lat, 6), Math.Round(map.Lon, 6)));

        map.PlaceNormalized(0.75, 0.25, Aspect);
        var (lat, lon) = (map.Lat, map.Lon);
        Assert.True(lat > 45 && lon > -93);
        map.ZoomAt(0.5, 0.75, 0.25, Aspect);
        map.PlaceNormalized(0.75, 0.25, Aspect);   // the same screen point after the zoom
        Assert.Equal(lat, map.Lat, 6);
        Assert.Equal(lon, map.Lon, 6);

        var (span, center) = (map.SpanLon, map.CenterLon);
        map.Pan(0.1, 0, Aspect);   // dragging right brings the west into view
        Assert.Equal(center - 0.1 * span, map.CenterLon, 6);
        map.CenterOn(45, 179.9);
        map.Pan(-0.5, 0, Aspect);
        Assert.Equal(179.9 + 0.5 * span - 360, map.CenterLon, 6);   // wraps across the date line

        var was = Sectionals.Set;
        try
        {
            Sectionals.Set = ChartSet.Sectional;
            Assert.Equal("Twin_Cities", Sectionals.ChartFor(44.88, -93.22));
            Assert.Null(Sectionals.ChartFor(51.5, -0.1));
            map.CenterOn(51.5, -0.1);
            map.Tiles.UseSectional = true;
            map.ZoomBy(1e-6);
            Assert.Equal(0.02, map.SpanLon, 9);   // no chart there: the discovery-map floor
        }
        finally { Sectionals.Set = was; }
    }
}
