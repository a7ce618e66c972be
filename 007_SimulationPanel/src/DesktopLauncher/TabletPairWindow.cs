using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>
/// The one pairing window: the code a tablet enters, the computer and network it must find,
/// and a status line. Opened from the tray or from Connect Device; every call lands on the UI thread.
/// </summary>
public static class TabletPairWindow
{
    static Window? _window;
    static TextBlock? _code, _status;
    static Action? _onClosed, _onRefresh;
    static bool _completed;

    /// <summary>Where the window's steps are written (the stream log).</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>The viewer the shown code belongs to.</summary>
    public static string? PairingViewer { get; set; }

    /// <summary>The code shown, or empty once the window closes (the tray's menu follows it).</summary>
    public static event Action<string>? CodeAnnounced;

    public static bool IsOpen => _window != null;

    /// <summary>The owner closed the window without the device completing.</summary>
    public static bool Refused { get; private set; }

    public static void OnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    public static T OnUi<T>(Func<T> read) =>
        Dispatcher.UIThread.CheckAccess() ? read() : Dispatcher.UIThread.Invoke(read);

    public static void Open(TabletPairPrompt prompt, Action onClosed, Action onRefresh)
    {
        if (_window != null) { _completed = true; _window.Close(); }
        Refused = false; _completed = false;
        PairingViewer = prompt.ViewerId;
        _onClosed = onClosed; _onRefresh = onRefresh;
        _code = new TextBlock { FontSize = 40, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        var refresh = new Button { Content = "New code" };
        refresh.Click += (_, _) => _onRefresh?.Invoke();
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => { Refused = true; _window?.Close(); };
        var body = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Enter this code on " + prompt.TabletName + ".", TextWrapping = TextWrapping.Wrap },
                _code,
                new TextBlock { Text = "Computer: " + prompt.Computer, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Network: " + prompt.Network, TextWrapping = TextWrapping.Wrap },
                _status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { refresh, cancel } },
            },
        };
        if (prompt.BasicNote)
            body.Children.Insert(4, new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8,
                Text = "Basic does not remember devices, so the code is asked on every connection." });
        _window = new Window
        {
            Title = "Connect " + prompt.TabletName, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = body,
        };
        var shown = _window;
        shown.Closed += (_, _) =>
        {
            if (_window != shown) return;
            _window = null;
            CodeAnnounced?.Invoke("");
            var closed = _onClosed;
            _onClosed = null; _onRefresh = null;
            if (!_completed) closed?.Invoke();
        };
        SetCode(prompt.Code);
        Log?.Invoke("pair window open viewer=" + prompt.ViewerId);
        shown.Show();
    }

    public static void SetCode(string code)
    {
        if (_code == null) return;
        _code.Text = TabletPairCopy.Spaced(code);
        CodeAnnounced?.Invoke(code);
    }

    public static void SetStatus(string text)
    {
        if (_status != null) _status.Text = text;
    }

    /// <summary>The stream now owns what closing and refreshing do.</summary>
    public static void SetActions(Action onClosed, Action onRefresh)
    {
        _onClosed = onClosed; _onRefresh = onRefresh;
    }

    public static void BringForward()
    {
        if (_window == null) return;
        _window.Show();
        _window.Activate();
    }

    /// <summary>The pairing is done: the window closes without running its close action.</summary>
    public static void Completed(string? reason = null)
    {
        Log?.Invoke("pair window completed" + (reason is null ? "" : " " + reason));
        _completed = true;
        _window?.Close();
    }

    /// <summary>Closes the window as when the owner closes it.</summary>
    public static void Dismiss() => _window?.Close();

    /// <summary>A plain message in place of the code.</summary>
    public static void ShowNotice(string? title, string text)
    {
        Log?.Invoke("pair notice: " + text);
        if (_window != null) { _completed = true; _window.Close(); }
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
        var notice = new Window
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Pairing" : title, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel { Margin = new Thickness(16), Spacing = 10,
                Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, ok } },
        };
        ok.Click += (_, _) => notice.Close();
        notice.Show();
    }
}
