using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]   // VELTEVIK_HW_PORT is process-wide
public class HardwareTests
{
    [Fact]
    public void TheBoardOnTheConfiguredPortIsIdentifiedAndTakesItsPinRows()
    {
        using var board = new StandIn("stubs/board/veltevik_board.py");
        var pty = board.FirstLine.Trim();
        Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", pty);
        try
        {
            var bus = Live.Hardware;   // the program's one bus: a second would keep scanning the port after the test
            Assert.True(StandIn.Until(() => bus.Boards().Any(b => b.Name == "ESP32"), step: bus.Pump), "no board on " + pty);

            var rows = new[]
            {
                new PinRow { Name = "Push", Kind = "btn", Pins = "4" },
                new PinRow { Name = "Knob", Kind = "DIAL", Pins = "5 6" },
            };
            bus.PushConfig("ESP32", rows.Select(r => r.CfgLine()!).ToList());

            Assert.True(StandIn.Until(() => bus.Boards().Single().Pins.Count == 2, step: bus.Pump));
            Assert.Equal(new[] { "BTN 4", "DIAL 5 6" }, bus.Boards().Single().Pins);
        }
        finally { Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", null); }
    }

    [Fact]
    public void IdentifyingThePortNamesTheBoard()
    {
        using var board = new StandIn("stubs/board/veltevik_board.py", "--name", "ESP32");
        var pty = board.FirstLine.Trim();

        var id = PortIdentify.AskAsync(pty, PortIdentify.OpenSerial, esp32: true).GetAwaiter().GetResult();

        Assert.True(id.IsVeltevik, id.Summary);
        Assert.Equal("ESP32", id.Prefix);
        Assert.Equal("veltevik-stub-0.1", id.Firmware);
    }

    [Theory]
    [InlineData("SW", "48", "SW 48")]
    [InlineData("dial", "1 2 3", "DIAL 1 2 3")]
    [InlineData("SW", "49", null)]
    [InlineData("BTN", "4 5", null)]
    [InlineData("DIAL", "5", null)]
    [InlineData("BTN", "-1", null)]
    [InlineData("LED", "4", null)]
    public void APinRowBecomesAConfigLineOnlyWhenTheFirmwareTakesIt(string kind, string pins, string? line)
        => Assert.Equal(line, new PinRow { Kind = kind, Pins = pins }.CfgLine());

    [Theory]
    [InlineData("ID AM A", "AM", "A")]
    [InlineData("ID am", "AM", "")]
    [InlineData("HELLO NICE", "NICE", "")]
    [InlineData("ID AM AB", null, null)]
    [InlineData("ID AM 1", null, null)]
    [InlineData("PONG", null, null)]
    public void ABoardsIdentityLineIsParsed(string line, string? prefix, string? channel)
    {
        var id = VeltevikProtocol.ParseId(line);
        Assert.Equal(prefix, id?.Prefix);
        Assert.Equal(channel, id?.Channel);
    }

    [Fact]
    public void IdentifyLinesGiveFirmwareFromHelloOrInfo()
    {
        var esp = PortIdentify.Parse("/dev/ttyUSB0", ["HELLO BOOT veltevik-esp32-1.2"]);
        var nice = PortIdentify.Parse("COM3", ["HELLO NICE", "INFO NICE FW 0.9"]);
        var none = PortIdentify.Parse("COM4", ["garbage", ""]);

        Assert.Equal("ESP32", esp.Prefix);
        Assert.True(nice.IsNice);
        Assert.Equal(("", "0.9"), (nice.Channel, nice.Firmware));
        Assert.Equal("no Studio firmware", none.Summary);
    }

    [Theory]
    [InlineData("COM5", "Silicon Labs CP210x USB to UART Bridge (COM5)", @"USB\VID_10C4&PID_EA60\0001", null, SerialPortKind.LikelyEsp32, "COM5 — Silicon Labs CP210x USB to UART Bridge")]
    [InlineData("COM6", "Standard Serial over Bluetooth link (COM6)", @"BTHENUM\{0000}", null, SerialPortKind.NotController, "COM6 — Standard Serial over Bluetooth link (not a controller)")]
    [InlineData("COM7", "", @"USB\VID_2341&PID_0043\1", null, SerialPortKind.OtherUsb, "COM7 — USB serial device")]
    [InlineData("COM8", "", @"FTDIBUS\VID_0403+PID_6001", "COM8", SerialPortKind.VeltevikController, "COM8 — ESP32 (Studio controller)")]
    public void SerialPortsAreClassifiedAndLabelled(string port, string desc, string deviceId, string? controller,
        SerialPortKind kind, string label)
    {
        var entry = SerialPortCatalog.Classify(port, desc, deviceId, controller);
        Assert.Equal(kind, entry.Kind);
        Assert.Equal(label, SerialPortCatalog.LabelFor(entry));
    }
}
