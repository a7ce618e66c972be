using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Tests;

public class WizardAndMapTests
{
    // The MSFS variables window lists input events and L: variables (SimVariablePicker.Live
    // builds from the sim's names), filters by every typed word, and Inc/Dec use the _INC/_DEC partner.
    [Fact]
    public void MsfsVariablesAreListedFilteredAndSteppedThroughTheirPartners()
    {
        string[] inputs = ["AUTOPILOT_HDG_INC", "AUTOPILOT_HDG_DEC", "LIGHT_BEACON", "LIGHT_BEACON"];
        var all = SimVariablePicker.Build(inputs, ["XMLVAR_Baro1_Mode"]);

        Assert.Equal(["B:AUTOPILOT_HDG_DEC", "B:AUTOPILOT_HDG_INC", "B:LIGHT_BEACON", "L:XMLVAR_Baro1_Mode"], all.Select(i => i.Name));
        Assert.Equal("L: variable", all[3].Kind);
        Assert.Equal(["B:AUTOPILOT_HDG_INC"], SimVariablePicker.Filter(all, " hdg  inc ").Select(i => i.Name));
        Assert.Equal(4, SimVariablePicker.Filter(all, "").Count);

        Assert.Equal("B:AUTOPILOT_HDG_DEC", SimVariablePicker.StepPartner(inputs, "B:AUTOPILOT_HDG_INC", "DEC"));
        Assert.Null(SimVariablePicker.StepPartner(inputs, "B:LIGHT_BEACON", "INC"));
        Assert.Equal(3, MsfsInputEvents.StepTarget(2, 1));
        Assert.Null(MsfsInputEvents.StepTarget(null, 1));
    }

    // A controller added twice keeps one tray entry (PanelsView), a fixed encoder gets its setup
    // lines and learns its pins (DeviceConfigWindow), and the router only obeys its own controller.
    [Fact]
    public void AFixedEncoderIsSetUpLearnedAndRoutedOnlyFromItsOwnController()
    {
        var doc = new PanelDocument();
        var added = new AddedDevice { Prefix = "ARDUINO_UNO", Channel = "B", Board = "Arduino Uno", Port = "COM4" };
        PanelTray.AddDevice(doc, added, out var reused);
        PanelTray.AddDevice(doc, added, out var again);
        Assert.False(reused);
        Assert.True(again);
        Assert.Equal("ARDUINO_UNO_B", Assert.Single(doc.Tray).Device);

        var enc = new PanelDevice { Type = "encoder", Prefix = "ARDUINO_UNO", Channel = "B", PinA = 2, PinB = 3, PinPush = 4, TargetInstance = "hsi", TargetControl = 1 };
        Assert.Equal(["ENC 2 3", "IN 4"], FixedDeviceRouter.SetupLines(enc));

        var learner = new FixedDeviceRouter.Learner(encoder: true);
        foreach (var line in new[] { "BTN 2 1", "BTN 2 0", "BTN 3 1", "BTN 4 1" }) learner.Feed(line);
        Assert.True(learner.Done);
        Assert.Equal((2, 3, 4), (learner.A, learner.B, learner.Push));

        var router = new FixedDeviceRouter();
        router.Configure([enc]);
        Assert.Equal(new FixedAction("hsi", 1, "turn", -1), Assert.Single(router.Input("ARDUINO_UNO_B", "ENC 2 -3")));
        Assert.Equal(new FixedAction("hsi", 1, "push", 1), Assert.Single(router.Input("arduino_uno_b", "SW 4 1")));
        Assert.Empty(router.Input("ARDUINO_UNO_A", "ENC 2 1"));
    }

    // The add-controller wizard picks a board from the catalog and flashes it with this avrdude
    // command line (WriteHexAsync joins AvrdudeArgs with Quote); shipped firmware is found per channel.
    [Fact]
    public void TheWizardBuildsTheAvrdudeCommandForEachBoardAndFindsShippedFirmware()
    {
        string Command(string board, bool old) => string.Join(' ',
            DeviceFlasher.AvrdudeArgs(AddDeviceCatalog.All.First(b => b.Name == board), "COM5", "C:\\fw dir\\a.hex", old).Select(DeviceFlasher.Quote));

        Assert.Equal("-patmega328p -carduino -PCOM5 -b57600 -D \"-Uflash:w:C:\\fw dir\\a.hex:i\"", Command("Arduino Nano", old: true));
        Assert.Contains("-carduino -PCOM5 -b115200", Command("Arduino Uno", old: true));
        Assert.Contains("-patmega2560 -cwiring -PCOM5 -b115200", Command("Arduino MEGA 2560", old: false));
        Assert.Contains("-patmega32u4 -cavr109 -PCOM5 -b57600", Command("Arduino Leonardo", old: false));

        using var app = new TempFolder();
        var uf2 = app.Write("firmware/build/RPI_PICO_B.uf2", "uf2");
        var nice = app.Write("firmware/build/NICE.hex", "hex");
        var bin = Directory.CreateDirectory(Path.Combine(app.Path, "bin")).FullName;
        Assert.Equal(uf2, DeviceFlasher.PrebuiltFor(AddDeviceCatalog.Find("raspberry pi pico")!, " b", appDir: bin));
        var niceBoard = AddDeviceCatalog.All.Single(b => b.Nice);
        Assert.Equal(nice, DeviceFlasher.PrebuiltFor(niceBoard, "", steps: 3, appDir: bin));
        Assert.Null(DeviceFlasher.PrebuiltFor(niceBoard, "", reverse: true, appDir: bin));
        Assert.Null(DeviceFlasher.PrebuiltFor(AddDeviceCatalog.Find("ESP32")!, "A", appDir: bin));
    }
}
