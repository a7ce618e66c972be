using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Desktop;
using InstrumentStudio.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>The Hardware tab (jobs 45, 46), the ESP32 hardware window (51) and the board catalogue behind them.</summary>
[Collection("process-wide")]
public class HardwareTabTests
{
    const string Logic = "hw_button_add('Push', function() end)\nhw_dial_add('Knob', function(d) end)\n";

    /// <summary>The program's start with --instrument, settings and hardware files in a temp folder,
    /// on the Hardware tab.</summary>
    sealed class Studio : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly MainWindow Window;
        readonly string _assignments = HwAssignmentSet.Folder;
        readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public Studio()
        {
            VeltevikSettings.FileOverride = Path.Combine(Temp.Path, "settings.json");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp.Path);   // HardwareProfile.Folder
            HwAssignmentSet.Folder = Path.Combine(Temp.Path, "Assignments");
            LaunchOptions.Instrument = TempFolder.Instrument(Temp, "Knobs", Logic);
            Window = new MainWindow();
            Window.Show();
            Dispatcher.UIThread.RunJobs();
            Window.FindControl<TabControl>("MainTabs")!.SelectedItem = Window.FindControl<TabItem>("HardwareTab");
            Dispatcher.UIThread.RunJobs();
        }

        public T Find<T>(string name) where T : Control => Window.FindControl<T>(name)!;
        public static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        public void Click(string content) =>
            Click(Find<TabItem>("HardwareTab").GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content));
        /// <summary>File > Save As by its shortcut: on the Hardware tab it saves the controller profile.</summary>
        public void SaveAs() => Window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);

        /// <summary>Chooses a controller for a function's row and clicks one of its pins (of its
        /// <paramref name="signal"/>th signal).</summary>
        public Button Wire(string function, string board, string pin, int signal = 0)
        {
            var row = Find<StackPanel>("HwFnRows").Children.OfType<Grid>()
                .First(g => g.Children.OfType<TextBlock>().First().Text == function);
            row.Children.OfType<ComboBox>().First().SelectedItem = board;
            var button = row.GetLogicalDescendants().OfType<WrapPanel>().ElementAt(signal).Children.OfType<Button>().First(b => b.Content as string == pin);
            Click(button);
            return button;
        }

        public void Dispose()
        {
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            LaunchOptions.Instrument = null;
            HwAssignmentSet.Folder = _assignments;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            VeltevikSettings.FileOverride = null;
            Temp.Dispose();
        }
    }

    // The tab lists the script's hw_* functions; a controller pin chosen for one is saved
    // under the instrument's UUID, and Save wiring asks for a controller name before sending.
    [AvaloniaFact]
    public void WiringAFunctionToAControllerPinIsSavedForTheInstrument()
    {
        using var s = new Studio();
        Assert.Equal(2, s.Find<StackPanel>("HwFnRows").Children.OfType<Grid>().Count());

        var pin = s.Wire("Push", "ESP32", "GPIO34");
        s.Click("Save Wiring");

        Assert.Equal("Can be: input, button, switch, dial\nInput only.", ToolTip.GetTip(pin));
        var saved = HwAssignmentSet.Load("6f1c2d3e-0000-4000-8000-000000000005").Find("Push")!;
        Assert.Equal(("ESP32", "GPIO34"), (saved.Board, saved.Pins["Pin"]));
        Assert.Contains("Pins not sent: Give the controller a name", s.Find<TextBox>("HwLog").Text);
    }

    // A dial has a pin choice for each of its two signals; both are saved and go to the controller as its DIAL line.
    [AvaloniaFact]
    public void BothPinsOfADialAreWiredAndSentAsItsSetupLine()
    {
        using var s = new Studio();
        s.Wire("Knob", "ESP32", "GPIO4");
        s.Wire("Knob", "ESP32", "GPIO5", signal: 1);
        s.Find<TextBox>("HwNameBox").Text = "ESP32";
        s.Click("Save Wiring");

        var saved = HwAssignmentSet.Load("6f1c2d3e-0000-4000-8000-000000000005").Find("Knob")!;
        Assert.Equal(("GPIO4", "GPIO5"), (saved.Pins["Pin A"], saved.Pins["Pin B"]));
        Assert.EndsWith("Sent 1 pin lines to ESP32:\nDIAL 4 5", s.Find<TextBox>("HwLog").Text);
    }

    // A new controller profile takes the pins wired to it and File > Save As keeps it
    // with its firmware lines; a saved profile holding a pin the firmware cannot take is refused.
    [AvaloniaFact]
    public void AControllerProfileKeepsThePinLinesWiredToIt()
    {
        using var s = new Studio();
        new HardwareProfile { Device = "Old", Pins = [new PinRow { Name = "Far", Kind = "BTN", Pins = "60" }] }.Save();
        s.Click("Refresh");
        var list = s.Find<ListBox>("HwDeviceList");
        list.SelectedItem = list.Items.Cast<object>().Single(e => e!.ToString()!.Contains("Old"));
        s.SaveAs();
        Assert.StartsWith("\"Far\" uses a pin the Studio firmware cannot take", s.Find<TextBox>("HwLog").Text);

        s.Wire("Push", "ESP32", "GPIO4");
        s.Click("New");
        s.Find<TextBox>("HwNameBox").Text = "Desk";
        s.SaveAs();

        Assert.Equal(["BTN 4"], HardwareProfile.LoadAll().Single(p => p.Device == "Desk").CfgLines());
        Assert.EndsWith("BTN 4", s.Find<TextBox>("HwLog").Text);
    }

    // The window builds the pin lines a controller takes, and a double tap removes one.
    [AvaloniaFact]
    public void TheHardwareWindowBuildsButtonSwitchAndEncoderLines()
    {
        var w = new HardwareWindow();
        w.Show();
        try
        {
            var buttons = w.GetLogicalDescendants().OfType<Button>().ToList();
            void Press(string content) => Studio.Click(buttons.First(b => b.Content as string == content));
            w.FindControl<TextBox>("PinA")!.Text = "5";
            w.FindControl<TextBox>("PinB")!.Text = "6";
            Press("Encoder");
            Press("Button");
            Press("Switch");
            w.FindControl<TextBox>("PinC")!.Text = "7";
            Press("Encoder");
            var list = w.FindControl<ListBox>("PinList")!;
            Assert.Equal(["DIAL 5 6", "BTN 5", "SW 5", "DIAL 5 6 7"], list.ItemsSource!.Cast<string>());

            list.SelectedItem = "SW 5";
            list.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
            Assert.Equal(["DIAL 5 6", "BTN 5", "DIAL 5 6 7"], list.ItemsSource!.Cast<string>());
        }
        finally { w.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    // The catalogue names every board and pin the wiring rows offer, so tooltips and ids resolve.
    [Fact]
    public void TheBoardCatalogueCoversEveryWirableBoardAndPin()
    {
        foreach (var b in HwBoards.All)
        {
            var entry = HwIdCatalog.FindBoard(b.Name);
            Assert.NotNull(entry);
            Assert.Equal((b.AmPrefix, b.HasChannel), (entry!.Prefix, entry.HasChannel));
            Assert.Equal(b.Pins.Select(p => (p.Label, p.Gpio.ToString())), entry.Pins.Select(p => (p.Label, p.Gpio!)));
        }
        Assert.All(AddDeviceCatalog.All, d => Assert.NotNull(HwIdCatalog.FindBoard(d.CatalogName)));
        Assert.Contains(HwIdCatalog.UsableIds("B"), u => u.id == "ARDUINO_MEGA2560_B_D22");
        Assert.Contains(HwIdCatalog.UsableIds(), u => u.id == "ESP32_GPIO4");
    }

    [Theory]
    [InlineData("ESP32", "GPIO34", "hw_button_add", true)]
    [InlineData("ESP32", "GPIO34", "hw_led_add", false)]
    [InlineData("Arduino Uno", "A0", "hw_adc_input_add", true)]
    [InlineData("Arduino Uno", "D2", "hw_adc_input_add", false)]
    [InlineData("Arduino Uno", "D99", "hw_led_add", true)]      // a pin the catalogue does not know is not refused
    [InlineData("ESP32", "GPIO4", "hw_message_port_add", true)] // a kind with no capability fits anywhere
    public void APinFitsAKindOnlyWhenItCarriesItsCapability(string board, string pin, string kind, bool fits)
        => Assert.Equal(fits, HwIdCatalog.Fits(board, pin, kind));
}
