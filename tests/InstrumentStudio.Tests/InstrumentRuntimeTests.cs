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

    // A looping sound that the host's own player takes, as it takes a 24-bit wav, stops again on sound_stop.
    [Fact]
    public void ALoopingSoundTheHostsPlayerTakesStopsOnSoundStop()
    {
        using var temp = new TempFolder();
        var pidFile = Path.Combine(temp.Path, "player.pid");
        var player = temp.Write("bin/paplay", $"#!/bin/sh\necho $$ > '{pidFile}'\nexec sleep 60\n");
        File.SetUnixFileMode(player, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var root = TempFolder.Instrument(temp, "horn", """
            s = sound_add("horn.wav")
            sound_loop(s)
            button_add(nil, nil, 0, 0, 50, 50, function() sound_stop(s) end)
            """);
        var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            w.Write("RIFF"u8); w.Write(36 + 300); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(24000); w.Write((short)3); w.Write((short)24);
            w.Write("data"u8); w.Write(300); w.Write(new byte[300]);
        }
        File.WriteAllBytes(temp.Write("horn/resources/horn.wav", ""), wav.ToArray());
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(player) + ":" + path);
        try
        {
            using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
            host.Load();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).Trim().Length > 0, 5000), "the host's player never started");
            var pid = File.ReadAllText(pidFile).Trim();

            host.Pointer(10, 10, true);
            host.Pointer(10, 10, false);
            host.Pump();
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 5000), "the sound still plays");
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
