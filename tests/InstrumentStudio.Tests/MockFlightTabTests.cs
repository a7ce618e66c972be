using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>The Mock Flight tab of a --studio main window driving a running instrument: sliders, radios,
/// GPS failed and the override switch (31), the dev map and its chart picker (32), a typed route (33).</summary>
[Collection("process-wide")]
public class MockFlightTabTests
{
    const string Ias = "sim/flightmodel/position/indicated_airspeed";

    /// <summary>A --studio window running an instrument that prints each listed dataref it is handed
    /// ("name value"), with the Mock Flight tab shown; closed and restored on dispose.</summary>
    sealed class Studio : IDisposable
    {
        readonly TempFolder _temp = new();
        public readonly MainWindow Window;

        public Studio(string settings, params (string Name, string Dataref, string Type)[] watch)
        {
            VeltevikSettings.FileOverride = _temp.Write("settings.json", settings);
            LocalCache.RootOverride = Path.Combine(_temp.Path, "cache");
            _temp.Write("gauge/info.xml", "<pluginstrument><name>Gauge</name><type>Gauge</type><prefWidth>100</prefWidth>" +
                "<prefHeight>100</prefHeight><uuid>" + Guid.NewGuid() + "</uuid><version>1</version></pluginstrument>");
            _temp.Write("gauge/logic.lua", string.Concat(watch.Select(w =>
                $"xpl_dataref_subscribe(\"{w.Dataref}\", \"{w.Type}\", function(v) print(\"{w.Name} \" .. v) end)\n")));
            Window = new MainWindow();
            Window.Show();
            Window.HandleStudioCommand("open", Path.Combine(_temp.Path, "gauge"));
            Click(Named<Button>("RunButton"));
            Assert.True(Until(() => Named<TextBlock>("RunStateText").Text == "Running"));   // subscribed before anything is sent
            Named<TabControl>("MainTabs").SelectedIndex = 2;   // View > Mock Flight
        }

        public T Named<T>(string name) where T : Control => Window.FindControl<T>(name)!;

        public bool Until(Func<bool> done, int ms = 20000) => Pump(done, ms);

        /// <summary>The value the instrument printed last for a name, or null.</summary>
        public double? Last(string name)
        {
            var line = (Named<TextBox>("OutputBox").Text ?? "").Split('\n').LastOrDefault(l => l.StartsWith(name + " "));
            return line is null ? null : double.Parse(line[(name.Length + 1)..], CultureInfo.InvariantCulture);
        }

        public bool Shows(string name, double value) => Until(() => Last(name) is { } v && Math.Abs(v - value) < 1e-6);

        public void Dispose()
        {
            foreach (var w in Window.OwnedWindows.ToList()) w.Close();
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            VeltevikSettings.FileOverride = null;
            LocalCache.RootOverride = null;
            _temp.Dispose();
        }
    }

    [AvaloniaFact]
    public void With_X_Plane_attached_the_override_hands_the_instrument_to_the_sliders_radios_and_GPS_failure_and_back()
    {
        int port = StandIn.FreePort();
        using var xplane = new StandIn("stubs/xplane/xplane_standin.py", "--port", port.ToString(), "--bind", "127.0.0.1",
            "--set", Ias + "=60");
        using var s = new Studio("{\"simulatorComputer\": \"127.0.0.1:" + port + "\"}",
            ("ias", Ias, "FLOAT"), ("gps", "sim/operation/failures/rel_gps", "INT"), ("com1rx", "sim/atc/com1_rx", "INT"));
        Assert.True(s.Shows("ias", 60), "the simulator's airspeed never reached the instrument: " + s.Last("ias"));

        s.Named<CheckBox>("OverrideBox").IsChecked = true;
        Assert.True(s.Shows("ias", 110), "Mock Flight on: the mock airspeed does not win");
        var panel = s.Named<StackPanel>("MockPanel");
        var label = panel.Children.OfType<Grid>().First(g => g.Children.OfType<TextBlock>().First().Text == "Airspeed");
        ((Slider)panel.Children[panel.Children.IndexOf(label) + 1]).Value = 200;
        Assert.True(s.Shows("ias", 200), "the Airspeed slider did not reach the instrument");
        CheckBox Box(string text) => panel.Children.OfType<CheckBox>().First(c => c.Content as string == text);
        Box("GPS failed").IsChecked = true;
        Box("COM1 receive").IsChecked = false;
        Assert.True(s.Shows("gps", 6) && s.Shows("com1rx", 0), $"gps {s.Last("gps")}, com1rx {s.Last("com1rx")}");

        s.Named<CheckBox>("OverrideBox").IsChecked = false;
        xplane.Process.StandardInput.WriteLine($"set {Ias} 80");
        Assert.True(s.Shows("ias", 80), "Mock Flight off: the simulator's airspeed does not come back");
    }

    [AvaloniaFact]
    public void A_click_on_the_dev_map_places_the_aircraft_and_the_chart_picker_switches_the_chart_set()
    {
        using var s = new Studio("{}", ("lat", "sim/flightmodel/position/latitude", "DOUBLE"),
            ("lon", "sim/flightmodel/position/longitude", "DOUBLE"));
        var route = s.Named<TextBox>("RouteBox");
        route.Text = "51.5/-0.1 52.2/0.3";   // frames the map over England, which no FAA chart covers
        route.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.True(s.Shows("lat", 51.5), "the route's first fix: " + s.Last("lat"));

        var map = s.Named<Image>("MapImage");
        Assert.True(s.Until(() => map.Source is not null && map.Bounds.Width > 0));
        var at = map.TranslatePoint(new Point(map.Bounds.Width * 0.1, map.Bounds.Height / 2), s.Window)!.Value;
        s.Window.MouseDown(at, MouseButton.Left);
        s.Window.MouseUp(at, MouseButton.Left);
        Assert.True(s.Until(() => s.Last("lon") < -0.2 && s.Last("lat") is > 51.5 and < 52.2),
            $"the click did not move the aircraft west of the route: {s.Last("lat")} {s.Last("lon")}");

        var was = Sectionals.Set;
        try
        {
            var picker = s.Named<ComboBox>("ChartPicker");
            Assert.Equal("Street map", (picker.SelectedItem as ComboBoxItem)?.Content);
            picker.SelectedIndex = 1;
            Assert.Equal(ChartSet.IfrLow, Sectionals.Set);
        }
        finally { Sectionals.Set = was; }
    }

    [AvaloniaFact]
    public void A_typed_route_reaches_the_instrument_and_an_unknown_name_is_refused_in_orange()
    {
        using var s = new Studio("{}", ("count", "veltevik/route/count", "INT"));
        var route = s.Named<TextBox>("RouteBox");
        var message = s.Named<TextBlock>("RouteMessage");
        void Enter(string text)
        {
            route.Text = text;
            route.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        }

        Enter("45.5/-122.6 46.2/-121.9 47.4/-122.3");
        Assert.True(s.Shows("count", 3), "route count: " + s.Last("count"));
        Assert.Equal("Route loaded: 3 points.", message.Text);
        Assert.Equal(s.Window.Foreground, message.Foreground);   // the normal text colour

        Enter("45.5/-122.6 NOWHERE");
        Assert.True(s.Until(() => message.Foreground == Brushes.OrangeRed), "message: " + message.Text);
        Assert.Contains("NOWHERE", message.Text);
        Assert.Equal(3, s.Last("count"));
    }
}
