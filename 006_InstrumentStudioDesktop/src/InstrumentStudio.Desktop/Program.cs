using System;
using Avalonia;
using InstrumentStudio.BleHost;
using InstrumentStudio.Core;
namespace InstrumentStudio.Desktop;

internal static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Encoder probe run: parse its arguments, run it and exit with its result.
        // No window, no Avalonia.
        if (Veltevik.Stream.EncoderProbe.TryParse(args,
                out var width, out var height, out var frameRate, out var error))
        {
            if (error is not null)
            {
                Console.Error.WriteLine(error);
                Environment.Exit(1);
            }
            Environment.Exit(Veltevik.Stream.EncoderProbe.Run(
                width, height, frameRate, Console.WriteLine));
        }

        // `--activate <package.sisx> --account <email> [--endpoint url]` — the
        // license-key screen's CLI twin. Verify+install without a window, print
        // where the license went, exit.
        var actPacAt = Array.IndexOf(args, "--activate");
        if (actPacAt >= 0)
        {
            try
            {
                if (actPacAt + 1 >= args.Length || Enc(args, "--account") is null)
                    throw new ArgumentException("usage: --activate <package.sisx> --account <email> [--endpoint url]");
                var pw = Environment.GetEnvironmentVariable("VELTEVIK_APP_PASSWORD");
                if (string.IsNullOrEmpty(pw))
                {
                    Console.Error.Write("App password: ");
                    pw = Console.ReadLine() ?? "";
                }
                var dir = InstrumentStudio.Core.Sealing.StoreActivation.ActivateAsync(
                    args[actPacAt + 1], Enc(args, "--account")!, pw, Enc(args, "--endpoint")).GetAwaiter().GetResult();
                Console.WriteLine("License saved: " + dir);
                Environment.Exit(0);
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Environment.Exit(1); }
            return;
        }
        // A `.closed/` folder → a sealed `.sisx` (supplier / scripted packing)
        var packAt = Array.IndexOf(args, "--pack-closed");
        if (packAt >= 0)
        {
            try
            {
                if (packAt + 1 >= args.Length) throw new ArgumentException("usage: --pack-closed <folder> [--out file.sisx]");
                var oAt = Array.IndexOf(args, "--out");
                Console.WriteLine(InstrumentStudio.Core.ClosedPacker.Pack(
                    args[packAt + 1], oAt >= 0 && oAt + 1 < args.Length ? args[oAt + 1] : null));
                Environment.Exit(0);
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Environment.Exit(1); }
            return;
        }

        // Launch flags; any other argv is treated as instrument folders to open
        var rest = new System.Collections.Generic.List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--debug") { LaunchOptions.DebugHold = true; continue; }
            if (args[i] == "--debug-port" && i + 1 < args.Length
                && int.TryParse(args[i + 1], out var p) && p is > 0 and < 65536)
            {
                InstrumentStudio.Core.LuaDebugHub.PreferredPort = p;
                i++;
                continue;
            }
            if (args[i] == "--instrument" && i + 1 < args.Length)
            { LaunchOptions.Instrument = args[++i]; continue; }
            if (args[i] == "--datarefs" && i + 1 < args.Length)
            { LaunchOptions.Instrument = args[++i]; LaunchOptions.OpenDatarefs = true; continue; }
            if (args[i] == "--stop") { LaunchOptions.Stop = true; continue; }
            if (args[i] == "--xplane-root" && i + 1 < args.Length)
            { LaunchOptions.XPlaneRoot = args[++i]; continue; }
            rest.Add(args[i]);
        }

        // Stream launch flags are taken out of the rest; a bad one ends the run.
        if (Veltevik.Stream.StreamLaunch.Consume(rest, out var streamError) && streamError is not null)
        {
            Console.Error.WriteLine(streamError);
            Environment.Exit(1);
        }

        // Bring up the Bluetooth LE host; a failure is not fatal.
        try { Console.Error.WriteLine("Bluetooth LE: " + BleHosts.Install()); } catch { }
        // Every BLE fact lands in the log file.
        BleLog.Sink = BleLogFile.Append;
        // Registered before StartWith, which returns only at exit
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ClosePeers();
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(rest.ToArray());
        }
        finally { ClosePeers(); }
    }

    /// <summary>Stops the tablet stream and closes every live peer before the
    /// process dies.</summary>
    static void ClosePeers() => Veltevik.Stream.WebRtcPeer.FinishProcess(() =>
    {
        try { InstrumentStudio.Core.Panel.TabletStreams.Current?.Stop(); } catch { }
    });

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    static string? Enc(string[] a, string n)
    {
        var i = Array.IndexOf(a, n);
        return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
    }
}
