using System;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// How the tray traces each turn of its own work. The tray is where every
/// stream stalled, so a delay there has to be *named* in the record rather
/// than guessed at. Nothing here records until the host installs it.
/// </summary>
public static class PeriodicTrace
{
    private static Action<string>? _begin;
    private static Action<string>? _end;

    /// <summary>Wrap one turn of the tray's work.</summary>
    public static Action<string, Action>? Around { get; set; }

    public static void Install(Action<string, Action>? around, Action<string>? begin, Action<string>? end)
    {
        Around = around;
        _begin = begin;
        _end = end;
    }

    public static void Run(string name, Action work)
    {
        var around = Around;
        if (around is null) { work(); return; }
        around(name, work);
    }

    public static void Begin(string name) => _begin?.Invoke(name);
    public static void End(string name) => _end?.Invoke(name);
}
