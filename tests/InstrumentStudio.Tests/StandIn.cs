using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace InstrumentStudio.Tests;

/// <summary>A stand-in from stubs/ run as a process for one test, killed on dispose.</summary>
public sealed class StandIn : IDisposable
{
    public Process Process { get; }
    public string FirstLine { get; }

    public StandIn(string script, params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        info.ArgumentList.Add("-u");
        info.ArgumentList.Add(Path.Combine(RepoRoot, script));
        foreach (var a in args) info.ArgumentList.Add(a);
        Process = Process.Start(info)!;
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginErrorReadLine();
        var first = Process.StandardOutput.ReadLineAsync();
        if (!first.Wait(10000)) { Dispose(); throw new TimeoutException(script + " said nothing"); }
        FirstLine = first.Result ?? "";
        // Keep draining its output so it never blocks on a full pipe.
        var output = Process.StandardOutput;
        new Thread(() => { try { while (output.ReadLine() is not null) { } } catch (IOException) { } catch (ObjectDisposedException) { } })
            { IsBackground = true }.Start();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "InstrumentStudio.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("InstrumentStudio.sln");
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds or the time runs out.</summary>
    public static bool Until(Func<bool> done, int ms = 8000, Action? step = null)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            step?.Invoke();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return done();
    }

    public void Dispose()
    {
        try { Process.Kill(true); Process.WaitForExit(3000); } catch (InvalidOperationException) { }
        Process.Dispose();
    }
}
