using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop;

namespace InstrumentStudio.Tests;

/// <summary>Jobs 47, 48, 50 (ports, add controller, flash) on the Hardware tab with the board
/// stand-in, and 54 (the tablet's panel choice window).</summary>
[Collection("process-wide")]
public class DeviceAndFolderWindowTests
{
    /// <summary>The program's plain start on the Hardware tab, the board stand-in on VELTEVIK_HW_PORT,
    /// settings and hardware files in a temp folder.</summary>
    sealed class Bench : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly StandIn Board = new("stubs/board/veltevik_board.py");
        public readonly string Port;
        public readonly MainWindow Window;
        readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public Bench()
        {
            Port = Board.FirstLine.Trim();
            VeltevikSettings.FileOverride = Path.Combine(Temp.Path, "settings.json");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp.Path);
            Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", Port);
            Window = new MainWindow();
            Window.Show();
            Window.FindControl<TabControl>("MainTabs")!.SelectedItem = Window.FindControl<TabItem>("HardwareTab");
            Dispatcher.UIThread.RunJobs();
            // Ports: the picker lists the board's port and names the controller on it.
            if (Pump(() =>
            {
                Click(Buttons(Window).First(b => b.Content as string == "Ports"));
                return Live.Hardware.UsbControllerPorts().TryGetValue(Port, out var name) && name == "ESP32"
                       && Window.FindControl<ComboBox>("HwPortBox")!.SelectedItem as string == Port;
            })) return;
            Dispose();
            Assert.Fail("the port picker did not find the board on " + Port);
        }

        public T Dialog<T>() where T : Window
        {
            T? found = null;
            Assert.True(Pump(() => (found = Window.OwnedWindows.OfType<T>().FirstOrDefault()) is not null));
            return found!;
        }

        public void Dispose()
        {
            foreach (var w in Window.OwnedWindows.ToList()) w.Close();
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            Board.Dispose();
            Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            VeltevikSettings.FileOverride = null;
            Temp.Dispose();
        }
    }

    static IEnumerable<Button> Buttons(ILogical root) => root.GetLogicalDescendants().OfType<Button>();

    // Jobs 47 and 50: Flash Firmware opens on the board's port; with no esptool on this machine the
    // flash fails cleanly and says why, and the port goes back to Studio.
    [AvaloniaFact]
    public void FlashFirmwareOpensOnTheBoardsPortAndFailsCleanlyWithoutEsptool()
    {
        if (FirmwareFlasher.FindEsptool() is not null) return;       // this checks the no-tool path
        using var bench = new Bench();
        var image = Path.Combine(bench.Temp.Path, "ESP32.merged.bin");
        File.WriteAllBytes(image, new byte[65536]);

        Click(Buttons(bench.Window).First(b => b.Content as string == "Flash Firmware..."));
        var flash = bench.Dialog<FlashFirmwareWindow>();
        Assert.Equal(bench.Port, flash.PortBox.SelectedItem);
        flash.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark == "Firmware file (.bin)").Text = image;
        flash.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = false;
        Click(Buttons(flash).First(b => b.Content as string == "Flash"));

        var texts = () => flash.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
        Assert.True(Pump(() => texts().Any(t => t.StartsWith("Flash failed."))), string.Join("\n", texts()));
        Assert.Contains("esptool not found", flash.GetLogicalDescendants().OfType<TextBox>().Last().Text);
        Assert.True(Pump(() => Live.Hardware.UsbControllerPorts().ContainsKey(bench.Port)), "the board was not taken back");
    }

    // Add controller on the Wiring tab offers the board's port; Flash without esptool says
    // why and adds nothing; Save device without flashing records the controller.
    [AvaloniaFact]
    public void AddControllerRefusesToFlashWithoutEsptoolAndSavesTheControllerWithoutFlashing()
    {
        if (FirmwareFlasher.FindEsptool() is not null) return;
        using var bench = new Bench();
        Click(Buttons(bench.Window).First(b => b.Content as string == "Add controller…"));
        var add = bench.Dialog<AddDeviceWindow>();
        Click(Buttons(add).First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "ESP32")));
        Dispatcher.UIThread.RunJobs();

        var ports = add.GetLogicalDescendants().OfType<ComboBox>().First();
        Assert.True(Pump(() => (ports.SelectedItem as SerialPortInfo)?.Port == bench.Port));
        var log = add.GetLogicalDescendants().OfType<TextBox>().Single();
        Click(Buttons(add).First(b => b.Content as string == "Flash"));
        Assert.True(Pump(() => log.Text?.Contains("esptool: not found") == true), log.Text);
        Assert.Null(add.Result);
        Assert.Empty(AddedDevices.Load());

        add.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Flash device").IsChecked = false;
        Click(Buttons(add).First(b => b.Content as string == "Save device"));
        Assert.True(Pump(() => add.Result is not null), log.Text);
        var saved = Assert.Single(AddedDevices.Load());
        Assert.Equal(("ESP32", bench.Port), (saved.Prefix, saved.Port));
    }

    // Restore firmware: a backup chosen and confirmed, with no esptool on this machine, says why and
    // never says it is done.
    [AvaloniaFact]
    public void AFailedFirmwareRestoreIsNotReportedDone()
    {
        if (FirmwareFlasher.FindEsptool() is not null) return;
        using var bench = new Bench();
        var bin = Path.Combine(bench.Temp.Path, "backup.bin");
        File.WriteAllBytes(bin, new byte[8192]);
        FirmwareBackup.WriteSidecar(bin, FirmwareBackup.MakeInfo("Desk", bench.Port,
            FirmwareBackup.ParseFlashId("Chip is ESP32 (revision v3.0)\nMAC: 10:91:a8:23:9b:40\n") with { FlashSize = 8192 }, bin, DateTimeOffset.Now));
        PickerChooses(bench.Window, bin);

        Click(Buttons(bench.Window).First(b => b.Content as string == "Restore"));
        Click(Buttons(Owned(bench.Window, "Restore firmware")).First(b => b.Content as string == "Restore"));
        var log = bench.Window.FindControl<TextBox>("HwLog")!;
        Assert.True(Pump(() => log.Text?.Contains("esptool not found") == true), log.Text);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("Done in", log.Text);
    }

    // A tablet's pairing asks for a panel in the choice window; the panel picked there is
    // the answer the pairing gets, and Cancel answers none.
    [AvaloniaFact]
    public void ThePanelChosenForATabletIsTheAnswerAndCancelIsNone()
    {
        var offers = TabletPanelChoice.Offers([("a.sispanel", "Six pack"), ("b.sispanel", "Radios")], includeBlank: true);
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        TabletPanelChoiceWindow.Result Ask(string button, string? row)
        {
            opened.Clear();
            var wait = Task.Run(() => TabletPanelChoiceWindow.Wait("iPad", offers, () => false, TimeSpan.FromSeconds(20)));
            Assert.True(Pump(() => opened.Any(x => x.Title == "Choose a panel")));
            var w = opened.Single(x => x.Title == "Choose a panel");
            if (row is not null) Click(Buttons(w).First(b => b.Content as string == row));
            Click(Buttons(w).First(b => b.Content as string == button));
            Assert.True(Pump(() => wait.IsCompleted));
            Dispatcher.UIThread.RunJobs();
            Assert.False(w.IsVisible);
            return wait.Result;
        }

        Assert.Equal("b.sispanel", Ask("Show this panel", "Radios").Offer?.Key);
        Assert.True(Ask("New blank panel", null).Offer?.Blank);
        var cancelled = Ask("Cancel", null);
        Assert.Null(cancelled.Offer);
        Assert.False(cancelled.TimedOut);
    }
}
