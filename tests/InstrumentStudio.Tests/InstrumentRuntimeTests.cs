using InstrumentStudio.Core;
using SkiaSharp;

namespace InstrumentStudio.Tests;

public class InstrumentRuntimeTests
{
    [Fact]
    public void LogicLuaDrawsOnItsCanvasAndKeepsItsGlobals()
    {
        using var temp = new TempFolder();
        var root = TempFolder.Instrument(temp, "gauge", """
            drawn = 0
            local c = canvas_add(0, 0, 100, 100, function()
              drawn = drawn + 1
              _rect(0, 0, 100, 100)
              _fill("#ff0000")
            end)
            """);
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
        host.Load();

        using SKBitmap picture = host.Scene.Render();
        var pixel = picture.GetPixel(50, 50);
        Assert.Equal((byte)255, pixel.Red);
        Assert.Equal((byte)0, pixel.Green);
        Assert.True(host.Script.Globals.Get("drawn").Number >= 1);
    }

    // Text with no font of its own draws in the face Studio ships (BundledFonts, the output's Fonts folder).
    [Fact]
    public void TextWithoutAFontOfItsOwnDrawsInTheBundledFace()
    {
        using var temp = new TempFolder();
        var root = TempFolder.Instrument(temp, "label", """txt_add("88", "size:24; color:white", 0, 0, 100, 30)""");
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
        host.Load();

        using SKBitmap picture = host.Scene.Render();
        Assert.Contains(Enumerable.Range(0, 100 * 30), i => picture.GetPixel(i % 100, i / 100).Alpha > 0);
    }

    [Fact]
    public void NavCalcTakesTwoCoordinatePairs()
    {
        using var temp = new TempFolder();
        var root = TempFolder.Instrument(temp, "nav", "d = nav_calc_distance(10, 20, 10, 21)\nb = nav_calc_bearing(0, 0, 0, 1)");
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
        host.Load();

        Assert.Equal(90, host.Script.Globals.Get("b").Number, 3);
        Assert.InRange(host.Script.Globals.Get("d").Number, 58.5, 59.5);
    }

    [Fact]
    public void StaticDataLoadReadsOneRowPerCsvLine()
    {
        using var temp = new TempFolder();
        var root = TempFolder.Instrument(temp, "table", """rows = #static_data_load("data.csv")""");
        temp.Write("table/resources/data.csv", "a,b\nc,d\n");
        using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
        host.Load();

        Assert.Equal(2, host.Script.Globals.Get("rows").Number);
    }
}
