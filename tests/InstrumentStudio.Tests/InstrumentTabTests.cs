using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.VELTEVIKApi;
using InstrumentStudio.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>The Instrument tab as --studio opens it: Run/Stop/Restart into the instrument window (11), the
/// DataRefs window against the X-Plane stand-in (16), Load in VS Code without VS Code (20), the address
/// dialog (55), About, shortcuts and the output log (60).</summary>
[Collection("process-wide")]
public class InstrumentTabTests
{
    const string Alt = "sim/cockpit2/gauges/indicators/altitude_ft_pilot";

    /// <summary>A --studio main window with settings and the per-user cache in a temp folder, and an
    /// instrument opened as a second launch hands it over; closed and restored on dispose.</summary>
    sealed class Studio : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly MainWindow Window;

        public Studio(string logic, string? settings = null)
        {
            VeltevikSettings.FileOverride = Temp.Write("settings.json", settings ?? "{}");
            LocalCache.RootOverride = Path.Combine(Temp.Path, "cache");
            Temp.Write("gauge/info.xml", "<pluginstrument><name>Gauge</name><type>Gauge</type><prefWidth>100</prefWidth>" +
                "<prefHeight>100</prefHeight><uuid>" + Guid.NewGuid() + "</uuid><version>1</version></pluginstrument>");
            Temp.Write("gauge/logic.lua", logic);
            Window = new MainWindow();
            Window.ShowInstrumentTab();
            Window.Show();
            Window.HandleStudioCommand("open", Path.Combine(Temp.Path, "gauge"));
        }

        public T Named<T>(string name) where T : Control => Window.FindControl<T>(name)!;

        public bool Until(Func<bool> done, int ms = 10000) => Pump(done, ms);

        public Window Owned(string title) => Ui.Owned(Window, title);

        public void Dispose()
        {
            foreach (var w in Window.OwnedWindows.ToList()) w.Close();
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            VeltevikSettings.FileOverride = null;
            LocalCache.RootOverride = null;
            Temp.Dispose();
        }
    }

    static string Texts(Window w) => string.Join("\n", w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    [AvaloniaFact]
    public void Run_draws_the_script_in_the_instrument_window_Restart_keeps_it_and_Stop_closes_it()
    {
        // each stop takes a moment, so the window's 20 Hz tick sees a restart stopped
        using var s = new Studio("instrument_on_unload(function() local t = os.clock() while os.clock() - t < 0.2 do end end)\n" +
            "canvas_add(0, 0, 100, 100, function() _rect(0, 0, 100, 100) _fill(\"red\") end)");
        var inst = s.Window.OwnedWindows.OfType<InstrumentWindow>().Single();
        var preview = inst.FindControl<Viewbox>("PreviewMark")!;
        Assert.True(preview.IsVisible);   // loaded, not running: the idle preview

        Click(s.Named<Button>("RunButton"));
        var view = inst.FindControl<Image>("View")!;
        Assert.True(s.Until(() => !preview.IsVisible && view.Source is WriteableBitmap b && Pixel(b, 50, 50) == 0xFFFF0000),
            "the script's red canvas never reached the instrument window");
        Assert.True(s.Until(() => s.Named<TextBlock>("RunStateText").Text == "Running"));

        bool shown() => s.Window.OwnedWindows.OfType<InstrumentWindow>().Any(w => w.IsVisible);
        var vm = (InstrumentStudio.Desktop.ViewModels.MainViewModel)s.Window.DataContext!;
        for (var i = 1; i <= 2; i++)
        {
            // a window that takes its time to close, as on a real display: the restart's Run lands meanwhile
            s.Window.OwnedWindows.OfType<InstrumentWindow>().Single(w => w.IsVisible).Closing +=
                (_, _) => SpinWait.SpinUntil(() => vm.IsRunning, 2000);
            Click(s.Named<Button>("RestartButton"));
            s.Until(() => false, 300);
            Assert.True(s.Until(() => s.Named<TextBlock>("StatusText").Text == "Running." && shown()), "lost at restart " + i);
        }

        Click(s.Named<Button>("StopButton"));
        Assert.True(s.Until(() => !shown() && s.Named<TextBlock>("RunStateText").Text == "Idle"));
        Assert.True(s.Named<Button>("RunButton").IsVisible);
    }

    [AvaloniaFact]
    public void The_datarefs_window_shows_sends_steps_and_converts_live_X_Plane_values()
    {
        int port = StandIn.FreePort();
        using var xplane = new StandIn("stubs/xplane/xplane_standin.py", "--port", port.ToString(), "--bind", "127.0.0.1",
            "--set", Alt + "=1234");
        using var s = new Studio($"xpl_dataref_subscribe(\"{Alt}\", \"FLOAT\", function(v) end)",
            "{\"simulatorComputer\": \"127.0.0.1:" + port + "\"}");
        Click(s.Named<Button>("DatarefsButton"));
        var win = s.Owned("Dataref conversions");
        Assert.Contains("1 datarefs subscribed", Texts(win));

        Click(win.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Add row"));
        var row = win.GetVisualDescendants().OfType<StackPanel>().Last(p => p.Children.OfType<AutoCompleteBox>().Any());
        var boxes = row.Children.OfType<TextBox>().ToList();   // value, live, count, element, send value
        TextBox live = boxes[1], send = boxes[4];
        row.Children.OfType<AutoCompleteBox>().Single().Text = Alt;
        Assert.True(s.Until(() => live.Text == "1234"), "live: " + live.Text);

        Button Btn(string text) => row.Children.OfType<Button>().First(b => b.Content as string == text);
        send.Text = "2000";
        Click(Btn("Send"));
        Assert.True(s.Until(() => live.Text == "2000"), "after Send: " + live.Text);
        Click(Btn("+"));
        Assert.True(s.Until(() => live.Text == "2001"), "after +: " + live.Text);

        var conversion = row.Children.OfType<ComboBox>().Last();
        conversion.SelectedIndex = Array.FindIndex(DatarefTable.Conversions, c => c.Item1 == "ft_m");
        Assert.True(s.Until(() => live.Text!.StartsWith("2001 → 609.9")), "converted: " + live.Text);

        // the stand-in gone: nowhere to deliver, so the send controls grey out
        xplane.Dispose();
        Assert.True(s.Until(() => !Btn("Send").IsEnabled), "Send stays enabled without X-Plane");
    }

    [AvaloniaFact]
    public void Load_in_VS_Code_without_VS_Code_says_where_to_get_it()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        using var s = new Studio("");
        Assert.Null(VsCodeLauncherFind(s.Temp.Path));   // this machine has no VS Code in its known places
        Environment.SetEnvironmentVariable("PATH", s.Temp.Path);
        try
        {
            Click(s.Named<Button>("DebugVsCodeButton"));
            Assert.Contains("VS Code was not found", Texts(s.Owned("VS Code not found")));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    static string? VsCodeLauncherFind(string pathDir) =>
        InstrumentStudio.Core.Debug.VsCodeLauncher.FindCode(n => n == "PATH" ? pathDir : null!);

    [AvaloniaFact]
    public void The_address_dialog_lists_this_computers_addresses_and_copies_them()
    {
        using var s = new Studio("");
        Click(s.Window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "LAN"));
        var dlg = s.Owned("This computer's address");
        var addresses = TrayAbout.LanAddresses();
        Assert.Contains(TrayAbout.LanLine(addresses), Texts(dlg));

        var copy = dlg.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Copy");
        Click(copy);
        Assert.True(s.Until(() => copy.Content as string == "Copied"));
        var expected = addresses.Count == 0 ? TrayAbout.LanLine(addresses) : string.Join(Environment.NewLine, addresses);
        Assert.Equal(expected, dlg.Clipboard!.GetTextAsync().Result);
    }

    [AvaloniaFact]
    public void Help_menu_About_and_shortcuts_open_from_the_instrument_tab_and_the_output_log_copies()
    {
        using var s = new Studio("txt_add(\"X\", \"font:NoSuchFace; size:20\", 0, 0, 100, 30)");
        var help = s.Named<MenuItem>("StudioHelpMenu").Items.OfType<MenuItem>().ToList();

        // About comes from the hosted Panels view, which --studio has not shown yet
        Click(help.First(i => i.Header as string == "About"));
        Assert.Contains("Lua engine:", Texts(s.Owned("About Simulation Instruments Studio")));

        Click(help.First(i => i.Header as string == "Keyboard Shortcuts"));
        var keys = Texts(s.Owned("Keyboard shortcuts: Instrument"));
        foreach (var (key, what) in ShortcutList.For("Instrument")) Assert.Contains(key + "\n" + what, keys);

        Click(s.Named<Button>("RunButton"));
        var output = s.Named<TextBox>("OutputBox");
        Assert.True(s.Until(() => (output.Text ?? "").Contains("ERROR - logic.lua:1: Font 'NoSuchFace' was not found")),
            "output: " + output.Text);
        var copy = s.Window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Copy output");
        Click(copy);
        Assert.True(s.Until(() => copy.Content as string == "Copied"));
        Assert.Equal(output.Text, s.Window.Clipboard!.GetTextAsync().Result);
    }
}
