using System.Diagnostics;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The launch log: launch.log in Studio's logs folder. A panel launch begins a timer, and each step
/// of the launch marks how long it took; anything else worth a line afterwards is logged there too.
/// </summary>
public sealed class LaunchTimer
{
    private static readonly object Gate = new();
    private readonly string _label;
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private TimeSpan _last;

    private LaunchTimer(string label) => _label = label;

    /// <summary>The launch begun last, or null before any.</summary>
    public static LaunchTimer? Current { get; private set; }

    /// <summary>Starts timing the launch of <paramref name="label"/>; it becomes <see cref="Current"/>.</summary>
    public static LaunchTimer Begin(string label)
    {
        var timer = new LaunchTimer(label);
        Current = timer;
        Log($"launch  {label}");
        return timer;
    }

    /// <summary>One step done: its own time and the time since the launch began.</summary>
    public void Mark(string step)
    {
        var now = _watch.Elapsed;
        var took = now - _last;
        _last = now;
        Log($"  {_label}: {step}  {took.TotalMilliseconds:0} ms  (total {now.TotalMilliseconds:0} ms)");
    }

    /// <summary>Writes one time-stamped line to the launch log. A failed write is dropped.</summary>
    public static void Log(string line)
    {
        try
        {
            var dir = CrashLogs.LogsDir();
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launch.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch
        {
            // The launch log must never be the thing that stops a launch.
        }
    }
}
