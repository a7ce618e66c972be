using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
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
}
