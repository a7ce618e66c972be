using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Desktop.ViewModels;

namespace InstrumentStudio.Desktop;

/// <summary>
/// A second Studio launch must hand its request to the Studio already running
/// instead of announcing twice and leaving a window on the user's desktop.
/// The tray is the same single-instance guard auto-launch uses
/// (<c>Local\SimulationPanelAutoLaunch</c>), and the named events below are the
/// same pair auto-launch signals. Signal/event-set names are part of the
/// installed contract: keep them in sync with SimulationPanels.
/// </summary>
public static class StudioHandoff
{
    public const string StudioEvent = @"Local\SimulationInstrumentsOpenStudio";
    public const string PanelsEvent = @"Local\SimulationInstrumentsOpenPanels";
    public const string CommandEvent = @"Local\SimulationInstrumentsStudioCommand";
    private static EventWaitHandle? _commandEvent;
    private static Mutex? _commandMark;

    public static bool TrayRunning()
    {
        try
        {
            if (!Mutex.TryOpenExisting(@"Local\SimulationPanelAutoLaunch", out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch { return false; }
    }

    public static bool TrySignal(bool studio)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(studio ? StudioEvent : PanelsEvent, out var evt)) return false;
            using (evt) evt.Set();
            return true;
        }
        catch (PlatformNotSupportedException) { return Ring(studio ? StudioEvent : PanelsEvent); }
        catch { return false; }
    }

    public static void Listen(Action<bool> open)
    {
        foreach (var studio in new[] { true, false })
        {
            EventWaitHandle ev;
            try { ev = new EventWaitHandle(false, EventResetMode.AutoReset, studio ? StudioEvent : PanelsEvent); }
            catch (PlatformNotSupportedException)
            {
                var rung = studio;
                OnRing(studio ? StudioEvent : PanelsEvent, () => Dispatcher.UIThread.Post(() =>
                {
                    try { open(rung); }
                    catch (Exception ex) { MainViewModel.ReportAppError("handoff", ex); }
                }));
                continue;
            }
            catch { continue; }
            var side = studio;
            new Thread(() =>
            {
                while (true)
                {
                    ev.WaitOne();
                    Dispatcher.UIThread.Post(() =>
                    {
                        try { open(side); }
                        catch (Exception ex) { MainViewModel.ReportAppError("handoff", ex); }
                    });
                }
            }) { IsBackground = true, Name = "StudioHandoff" }.Start();
        }
    }

    // No named events off Windows: as with the commands below, a named mutex marks the listener
    // and a file in its own folder of the inbox rings it.
    private static readonly List<Mutex> _marks = new();
    private static string Bell(string name) => Path.Combine(CommandDir, name[(name.IndexOf('\\') + 1)..]);

    /// <summary>Off Windows: rings the listener of <paramref name="name"/>; false when none listens.</summary>
    public static bool Ring(string name)
    {
        if (!Mutex.TryOpenExisting(name, out var mark)) return false;
        mark.Dispose();
        StudioCommandQueue.Write(Bell(name), "open", "");
        return true;
    }

    /// <summary>Off Windows: listens for <paramref name="name"/>, calling <paramref name="rung"/> on
    /// its own thread each time it is rung.</summary>
    public static void OnRing(string name, Action rung)
    {
        lock (_marks) _marks.Add(new Mutex(false, name));
        StudioCommandQueue.Take(Bell(name));   // rings from before this listener are dropped
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(250);
                if (StudioCommandQueue.Take(Bell(name)).Count > 0) rung();
            }
        }) { IsBackground = true, Name = "StudioHandoff" }.Start();
    }

    // ── Handing a *command* to the Studio that is already running ────────────
    // The StudioEvent/PanelsEvent pair above only raises the window; it cannot
    // say *which* source a second launch asked for. A command carries that.
    // Delivered as a private inbox, not argv, with the event kept as the doorbell.

    public static string CommandDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SimulationInstruments", "handoff");

    /// <summary>Formats a command the way the queue stores it.</summary>
    public static string FormatCommand(string verb, string arg)
        => StudioCommandQueue.Format(verb, arg);

    /// <summary>null for anything that is not one of our command files.</summary>
    public static (string Verb, string Arg)? ParseCommand(string text)
        => StudioCommandQueue.Parse(text);

    /// <summary>The hand-off a launch would make, if its argv asked for one: `--stop`,
    /// or an instrument to open (or open on its DataRefs).</summary>
    public static (string Verb, string Arg)? LaunchCommand()
    {
        if (LaunchOptions.Stop) return ("stop", "");
        return string.IsNullOrWhiteSpace(LaunchOptions.Instrument) || LaunchOptions.DebugHold
            ? null : (LaunchOptions.OpenDatarefs ? "datarefs" : "open", LaunchOptions.Instrument);
    }

    /// <summary>Write a command and ring the doorbell. False when nothing else is
    /// listening, so the caller can fall back to opening its own instance.</summary>
    public static bool TrySendCommand(string verb, string arg, string? dir = null)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(CommandEvent, out var evt)) return false;
            using (evt)
            {
                StudioCommandQueue.Write(dir ?? CommandDir, verb, arg);
                evt.Set();
                return true;
            }
        }
        catch (PlatformNotSupportedException)
        {
            // No named events off Windows: a named mutex marks the listener, which polls the queue.
            if (!Mutex.TryOpenExisting(CommandEvent, out var mark)) return false;
            mark.Dispose();
            StudioCommandQueue.Write(dir ?? CommandDir, verb, arg);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Consume and remove every queued command, oldest first.</summary>
    public static List<(string Verb, string Arg)> TakeCommands(string? dir = null)
        => StudioCommandQueue.Take(dir ?? CommandDir, null);

    /// <summary>Deliver each queued command to <paramref name="handle"/> on the UI
    /// thread. Registering the event is what makes this process the Studio a
    /// second launch hands off to.</summary>
    public static void ListenCommands(Action<string, string> handle)
    {
        if (_commandEvent is not null || _commandMark is not null) return;
        try { _commandEvent = new EventWaitHandle(false, EventResetMode.AutoReset, CommandEvent); }
        catch (PlatformNotSupportedException) { _commandMark = new Mutex(false, CommandEvent); }
        catch { return; }
        TakeCommands();   // commands queued before this listener are dropped
        var ev = _commandEvent;
        new Thread(() =>
        {
            while (true)
            {
                if (ev is null) Thread.Sleep(250); else ev.WaitOne();
                foreach (var c in TakeCommands())
                    Dispatcher.UIThread.Post(() => { try { handle(c.Verb, c.Arg); } catch (Exception ex) { MainViewModel.ReportAppError("handoff", ex); } });
            }
        }) { IsBackground = true, Name = "StudioCommands" }.Start();
    }
}
