using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace InstrumentStudio.Tests;

/// <summary>What the window tests do to the program's controls on the headless platform.</summary>
public static class Ui
{
    public static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>Runs the UI thread's queued work until <paramref name="done"/> holds or the time is up.</summary>
    public static bool Pump(Func<bool> done, int ms = 15000) => StandIn.Until(done, ms, () => Dispatcher.UIThread.RunJobs());

    public static T Find<T>(ILogical root, Func<T, bool> match) where T : ILogical =>
        root.GetLogicalDescendants().OfType<T>().First(match);

    public static Window Owned(Window owner, string title)
    {
        Assert.True(Pump(() => owner.OwnedWindows.Any(w => w.Title == title), 5000),
            "no window " + title + "; open: " + string.Join(", ", owner.OwnedWindows.Select(w => w.Title)));
        return owner.OwnedWindows.First(w => w.Title == title);
    }

    public static uint Pixel(Avalonia.Media.Imaging.WriteableBitmap bmp, int x, int y)
    {
        using var fb = bmp.Lock();
        return (uint)System.Runtime.InteropServices.Marshal.ReadInt32(fb.Address, y * fb.RowBytes + x * 4);
    }

    /// <summary>A file as the desktop hands it over (Avalonia's own file item; user code may not implement one).</summary>
    public static IStorageFile FileItem(string path) => (IStorageFile)Activator.CreateInstance(
        typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;

    /// <summary>From now on the window's open-file picker answers <paramref name="path"/>, as if the user
    /// chose it (the headless platform has no picker).</summary>
    public static void PickerChooses(TopLevel window, string path)
    {
        var picker = System.Reflection.DispatchProxy.Create<IStorageProvider, Picker>();
        ((Picker)(object)picker).Path = path;
        typeof(TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(window, picker);
    }

    /// <summary>The picker itself: user code may not implement IStorageProvider, so a proxy answers its calls.</summary>
    public class Picker : System.Reflection.DispatchProxy
    {
        public string Path = "";

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([FileItem(Path)]),
            _ when method.ReturnType == typeof(bool) => false,
            // every other call finds nothing
            _ => typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null]),
        };
    }
}
