using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.Views;
using SimulationPanel.Desktop;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>The Panels tab's design jobs (22-27), driven through PanelsView's own controls in the
/// program's main window, with HOME and the library list pointed at a temp folder.</summary>
[Collection("process-wide")]
public class PanelsViewTests
{
    sealed class Studio : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly string Instruments;
        readonly string? _home = Environment.GetEnvironmentVariable("HOME");
        public readonly MainWindow Window;
        public PanelsView View => Window.Panels;

        public Studio()
        {
            Environment.SetEnvironmentVariable("HOME", Temp.Path);
            VeltevikSettings.FileOverride = Path.Combine(Temp.Path, "settings.json");
            SharedLibrary.SharedPathOverride = Path.Combine(Temp.Path, "library-folders.json");
            Directory.CreateDirectory(Path.Combine(Temp.Path, "Documents"));
            Instruments = Path.Combine(Temp.Path, "Instruments");
            TempFolder.Instrument(Temp, "Instruments/gauge", "user_prop_add_integer(\"Brightness\", 0, 100, 70, \"Screen brightness\")\n"
                + "canvas_add(0, 0, 100, 100, function() _rect(0, 0, 100, 100) _fill(\"#ff0000\") end)\n");
            SharedLibrary.Save(new SharedLibrary.Data { Folders = [Instruments], InstallFolder = Instruments });
            Window = new MainWindow();
            Window.ShowPanelsTab();
            Window.Show();
            Pump(() => Library.ItemCount > 0);
        }

        public T Get<T>(string name) where T : Control => View.FindControl<T>(name)!;
        public ListBox Library => View.FindControl<InstrumentStudio.Ui.InstrumentPicker>("Picker")!.List;
        // The view keeps its panel in a private view model; the tests read it as the view does.
        public SimulationPanel.Desktop.ViewModels.PanelViewModel Vm => (SimulationPanel.Desktop.ViewModels.PanelViewModel)typeof(PanelsView)
            .GetField("_vm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(View)!;
        public PanelDocument Document => Vm.Document;
        public PanelInstrument Only => Assert.Single(Document.Instruments);

        public static void Pump(Func<bool> until)
        {
            for (var i = 0; i < 300 && !until(); i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
            Assert.True(until());
        }

        public Point OnCanvas(double x, double y) => Get<Canvas>("DesignCanvas").TranslatePoint(new Point(x, y), Window)!.Value;

        /// <summary>Drags the library's first instrument (or <paramref name="item"/>) onto the canvas at (x, y).</summary>
        public void DropInstrument(double x, double y, CatalogItem? item = null)
        {
            var data = new DataObject();
            data.Set("veltevik-catalog-id", (item ?? (CatalogItem)Library.Items[0]!).Id);
            foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                Window.DragDrop(OnCanvas(x, y), step, data, DragDropEffects.Copy);
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            PanelLauncher.CloseAll();
            foreach (var owned in Window.OwnedWindows.ToList()) owned.Close();
            Window.Close();   // an edited panel asks first: answer "Don't save"
            foreach (var ask in Window.OwnedWindows.ToList())
                Click(ask.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Don't save"));
            Dispatcher.UIThread.RunJobs();
            Assert.False(Window.IsVisible);
            VeltevikSettings.FileOverride = null;
            SharedLibrary.SharedPathOverride = null;
            Environment.SetEnvironmentVariable("HOME", _home);
            Temp.Dispose();
        }
    }


    // An instrument dragged in lands centred on the drop, is selected, moves with the
    // mouse (snapping to the panel edge), and undo/redo put it back and forth.
    [AvaloniaFact]
    public void An_instrument_dropped_on_the_canvas_moves_with_the_mouse_and_undo_puts_it_back()
    {
        using var s = new Studio();
        s.DropInstrument(300, 300);
        var inst = s.Only;
        Assert.Equal((250.0, 250.0), (inst.X, inst.Y));
        Assert.Equal("100 x 100 at 250, 250", s.Get<TextBlock>("SelectedText").Text);

        s.Window.MouseDown(s.OnCanvas(300, 300), MouseButton.Left);
        s.Window.MouseMove(s.OnCanvas(400, 350), RawInputModifiers.LeftMouseButton);
        s.Window.MouseUp(s.OnCanvas(400, 350), MouseButton.Left);
        Assert.Equal((350.0, 300.0), (inst.X, inst.Y));
        Assert.Equal("100 x 100 at 350, 300", s.Get<TextBlock>("SelectedText").Text);
        s.Window.MouseDown(s.OnCanvas(400, 350), MouseButton.Left);
        s.Window.MouseMove(s.OnCanvas(55, 98), RawInputModifiers.LeftMouseButton);
        s.Window.MouseUp(s.OnCanvas(55, 98), MouseButton.Left);
        Assert.Equal((0.0, 48.0), (inst.X, inst.Y));

        s.View.HostCommand("undo");
        Assert.Equal((350.0, 300.0), (s.Only.X, s.Only.Y));
        s.View.HostCommand("redo");
        Assert.Equal((0.0, 48.0), (s.Only.X, s.Only.Y));
    }

    // A packed instrument (the library tags it as a panel item) is placed like a folder one, not opened as a panel.
    [AvaloniaFact]
    public void A_packed_instrument_dropped_on_the_canvas_is_placed()
    {
        using var s = new Studio();
        var zip = Path.Combine(s.Instruments, "Packed.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(TempFolder.Instrument(s.Temp, "src/Packed", "print('hi')"), zip);
        s.View.ReloadLibraries();
        Studio.Pump(() => s.Library.ItemCount == 2);

        s.DropInstrument(300, 300, s.Library.Items.OfType<CatalogItem>().Single(i => i.LocalPath == zip));
        Assert.Equal(zip, s.Only.PackagePath);
    }

    // The panel library filters as soon as an aircraft is picked.
    [AvaloniaFact]
    public void Picking_an_aircraft_filters_the_panel_library()
    {
        using var s = new Studio();
        var folder = Directory.CreateDirectory(PanelsFolder.Current()).FullName;
        foreach (var (name, aircraft) in new[] { ("Skyhawk", "C172"), ("Boeing", "B738") })
            PanelDocumentIO.Save(Path.Combine(folder, name + ".sispanel"),
                new PanelDocument { Name = name, Match = [new PanelMatch { Sim = "xpl", Aircraft = [aircraft] }] });
        Click(s.Get<RadioButton>("LibModePanels"));
        var list = s.Get<ListBox>("PanelList");
        Studio.Pump(() => list.ItemCount == 2);

        s.View.PickPanelAircraft("C172");
        Assert.Equal(1, list.ItemCount);
    }

    // The selected instrument's own properties, its exact size (the aspect link keeps its
    // shape) and its NICE choice are written to this copy on the panel.
    [AvaloniaFact]
    public void The_selected_instruments_properties_size_and_nice_choice_are_kept_on_the_panel()
    {
        using var s = new Studio();
        s.DropInstrument(300, 300);
        var props = s.Get<StackPanel>("PropList");
        var brightness = props.GetVisualDescendants().OfType<TextBox>().Single(b => b.Text == "70");
        brightness.Text = "40";
        brightness.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("40", s.Only.Properties["Brightness"]);

        var width = s.Get<TextBox>("WidthBox");
        width.Text = "240";
        width.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal((240.0, 240.0), (s.Only.Width, s.Only.Height));
        width.Text = "10";
        width.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal((80.0, 80.0), (s.Only.Width, s.Only.Height));

        var nice = props.GetVisualDescendants().OfType<ComboBox>().Single();
        nice.SelectedIndex = 2;
        Assert.False(s.Only.NiceKnob);
    }

    // Launch opens the panel in its own window on the chosen display, on top as set;
    // the same button then closes it.
    [AvaloniaFact]
    public void Launch_opens_the_panel_on_its_display_and_the_button_then_closes_it()
    {
        using var s = new Studio();
        s.DropInstrument(300, 300);
        s.Get<CheckBox>("TopmostBox").IsChecked = true;
        Click(s.Get<Button>("LaunchButton"));

        var (_, win) = Assert.Single(PanelLauncher.Running);
        var screen = s.Window.Screens.All[0].Bounds;
        Assert.True(win.IsVisible && win.Topmost);
        Assert.Equal((screen.Position, (double)screen.Width), (win.Position, win.Width));
        Assert.True(s.Document.Display.AlwaysOnTop);
        Assert.Equal("Close panel", s.Get<TextBlock>("LaunchLabel").Text);

        Click(s.Get<Button>("LaunchButton"));
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(PanelLauncher.Running);
        Assert.Equal("Launch panel", s.Get<TextBlock>("LaunchLabel").Text);
    }

    // The window's background: "Solid colour" saves as solid, and the running panel shows that colour.
    [AvaloniaFact]
    public void A_solid_background_colour_is_saved_and_shown_by_the_running_panel()
    {
        using var s = new Studio();
        s.DropInstrument(300, 300);
        var colour = s.Get<TextBox>("BackgroundColorBox");
        colour.Text = "#300030";
        colour.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        var mode = s.Get<ComboBox>("BackgroundMode");
        mode.SelectedItem = mode.Items.OfType<ComboBoxItem>().Single(i => i.Content as string == "Solid colour");
        Assert.Equal(("solid", "#300030"), (s.Document.Display.BackgroundMode, s.Document.Display.BackgroundColor));

        Click(s.Get<Button>("LaunchButton"));
        var image = Assert.Single(PanelLauncher.Running).Win.GetVisualDescendants().OfType<Image>().Single();
        Studio.Pump(() => image.Source is Avalonia.Media.Imaging.WriteableBitmap);
        Assert.Equal(0xFF300030u, Pixel((Avalonia.Media.Imaging.WriteableBitmap)image.Source!, 0, 0));
    }

    // An installed panel opened from the instrument list brings its own window settings, as it
    // does opened from the Panels list, and the info box keeps no other panel's description.
    [AvaloniaFact]
    public void An_installed_panel_from_the_instrument_list_opens_with_its_own_window_settings()
    {
        using var s = new Studio();
        PanelDocumentIO.Save(Path.Combine(Directory.CreateDirectory(PanelsFolder.Current()).FullName, "Blue.sispanel"),
            new PanelDocument { Name = "Blue", Description = "Blue's own panel" });
        s.View.RefreshPanelList();
        s.Get<ListBox>("PanelList").SelectedIndex = 0;
        var colour = s.Get<TextBox>("BackgroundColorBox");
        colour.Text = "#123456";
        colour.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        var purple = new PanelDocument { Name = "Purple" };
        purple.Display.BackgroundColor = "#300030";
        var path = Path.Combine(s.Temp.Path, "purple.sispanel");
        PanelDocumentIO.Save(path, purple);
        var item = new CatalogItem { Id = "installed-purple", Name = "Purple", LocalPath = path };
        s.Vm.Library.Items.Add(item);
        LibraryHide.RaiseChanged();   // the instrument list shows it, and it is picked there
        Dispatcher.UIThread.RunJobs();
        s.Library.SelectedItem = item;

        s.DropInstrument(300, 300, item);
        Click(Find<Button>(Owned(s.Window, "Unsaved changes"), b => b.Content as string == "Don't save"));
        Studio.Pump(() => s.Document.Name == "Purple");
        Assert.Equal("#300030", colour.Text);
        Assert.DoesNotContain("Blue", s.Get<TextBlock>("DescText").Text);
    }

    // The end of a Demo Flight is announced in the running panel's window.
    [AvaloniaFact]
    public void The_end_of_a_demo_flight_shows_in_the_run_window()
    {
        var win = new PanelRunWindow(new PanelDocument());
        win.Show();
        try
        {
            var raise = (Action<string>)typeof(PanelRuntime).GetField(nameof(PanelRuntime.DemoFlightEnded),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(win.Runtime)!;
            raise(DemoFlightLimit.EndedNotice);
            Studio.Pump(() => win.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsVisible && t.Text == DemoFlightLimit.EndedNotice));
        }
        finally { win.Close(); }
    }

    // The hardware tray stands beside the editor with the NICE knob and the panel's devices; Remove takes one out.
    [AvaloniaFact]
    public void The_hardware_tray_lists_the_panels_devices_and_removes_one()
    {
        using var s = new Studio();
        PanelTray.AddDevice(s.Document, new InstrumentStudio.Core.Hardware.AddedDevice { Prefix = "ESP32", Board = "ESP32", Port = "/dev/ttyUSB0" });
        s.DropInstrument(300, 300);   // the editor redraws, the tray with it
        var tray = s.View.GetVisualDescendants().OfType<HardwareTrayView>().Single();
        Assert.Equal(["Hardware tray", "NICE knob", "Not connected", "ESP32", "ESP32 · channel A · /dev/ttyUSB0"],
            tray.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t is not ("Remove" or "Add hardware...")));

        Click(tray.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remove"));
        Assert.Empty(s.Document.Tray);
    }

    // A fixed device on the board stand-in: when the panel runs, the controller's press of its pin
    // presses the instrument control the device is bound to.
    [AvaloniaFact]
    public void A_fixed_devices_press_on_its_controller_presses_its_control_in_the_running_panel()
    {
        using var temp = new TempFolder();
        using var board = new StandIn("stubs/board/veltevik_board.py");
        Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", board.FirstLine.Trim());
        var doc = new PanelDocument();
        doc.Instruments.Add(new PanelInstrument { InstanceId = "switch", Width = 100, Height = 100, PackagePath = TempFolder.Instrument(temp, "switch",
            "button_add(nil, nil, 0, 0, 50, 50, function() xpl_dataref_write(\"test/pressed\", \"INT\", 1) end)") });
        doc.Hardware.Devices.Add(new PanelDevice { Prefix = "ESP32", Type = "button", PinA = 13, TargetInstance = "switch", TargetControl = 0 });
        var win = new PanelRunWindow(doc);
        win.Show();
        try
        {
            // each step as the run window's timer takes it
            bool Step(Func<bool> done) { win.Runtime.Pump(); return done(); }
            Assert.True(Pump(() => Step(() => InstrumentStudio.Core.Live.Hardware.Boards().Any(b => b.Name == "ESP32"))));
            board.Process.StandardInput.WriteLine("press 13");
            Assert.True(Pump(() => Step(() => win.Runtime.Bus.Read("test/pressed") == 1)));
        }
        finally
        {
            win.Close();
            Environment.SetEnvironmentVariable("VELTEVIK_HW_PORT", null);
        }
    }

    // File > Create desktop shortcut saves the panel under its name, then writes a
    // Linux .desktop entry that runs it without the designer.
    [AvaloniaFact]
    public void A_desktop_shortcut_saves_the_panel_and_runs_it_with_run()
    {
        using var s = new Studio();
        s.DropInstrument(300, 300);
        Directory.CreateDirectory(Path.Combine(s.Temp.Path, "Desktop"));   // GetFolderPath names only a folder that exists
        var saved = Path.Combine(PanelsFolder.Current(), "Six pack.sispanel");
        Directory.CreateDirectory(saved);                                   // a save that fails says why
        PanelsView.NamePromptOverride = _ => "Six pack";
        try
        {
            s.View.HostCommand("desktopshortcut");
            Studio.Pump(() => s.Get<TextBlock>("StatusText").Text?.Contains(saved) == true);
            Directory.Delete(saved);
            s.View.HostCommand("desktopshortcut");
            Studio.Pump(() => File.Exists(Path.Combine(s.Temp.Path, "Desktop", "Six pack.desktop")));
        }
        finally { PanelsView.NamePromptOverride = null; }
        Assert.Equal("Six pack", PanelDocumentIO.Load(saved).Name);
        var entry = File.ReadAllText(Path.Combine(s.Temp.Path, "Desktop", "Six pack.desktop"));
        Assert.Contains("\nName=Six pack\n", entry);
        Assert.EndsWith($"--run \"{saved}\"\nTerminal=false\n", entry);
    }
}
