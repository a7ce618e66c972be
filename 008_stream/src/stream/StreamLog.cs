using System.Runtime.InteropServices;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

/// <summary>
/// The stream's writer for its two log files: stream.log for events and stats.log for
/// measurements. Each line is time-stamped and the files are rotated by size.
/// </summary>
public static class StreamLog
{
  /// <summary>
  /// The folder the two files live in. Null means the panel's own logs folder. A test
  /// points this at a directory it owns so it never writes into the real logs folder.
  /// </summary>
  public static string? DirectoryOverride { get; set; }

  /// <summary>
  /// Where both logs are written: the override when set, otherwise the panel's logs folder.
  /// </summary>
  public static string Directory()
  {
    if (!string.IsNullOrWhiteSpace(DirectoryOverride)) return DirectoryOverride!;
    var d = CrashLogs.LogsDir();
    return d;
  }

  /// <summary>The path of the stream log, for whoever has to open it.</summary>
  public static string FilePath() => Path.Combine(Directory(), "stream.log");

  /// <summary>Writes one line to stream.log.</summary>
  public static void Note(string line)
  {
    Write("stream.log", line);
  }

  /// <summary>Writes one line to stats.log.</summary>
  public static void Stats(string line)
  {
    Write("stats.log", line);
  }

  private static void Write(string file, string line)
  {
    // A signaling line carries a viewer's candidate address, and it never belongs
    // in these files.
    if (line.Contains("VELTEVIK-STREAM/1 ", StringComparison.Ordinal)) return;
    try
    {
      string dir = Directory();
      System.IO.Directory.CreateDirectory(dir);
      RollingLog.Append(Path.Combine(dir, file), DateTime.UtcNow.ToString("o") + " " + line);
    }
    catch
    {
      // A failed log write must never take the stream down.
    }
  }
}

public static class EventTrace
{
  private static int _started;
  private static int _last = -1;
  private static int _lastSemaphores = -1;
  private static int _explainedEvents;
  private static int _explainedSemaphores;
  // Used only by the spot probe around bracketed loops.
  private static readonly object SpotGate = new();
  private static readonly Dictionary<string, (int Events, int Semaphores)> Open = new(StringComparer.Ordinal);
  private static Timer? _timer;

  public static int Level
  {
    get
    {
      string? value = Environment.GetEnvironmentVariable("VELTEVIK_EVENT_TRACE");
      if (value == "2") return 2;
      return value == "1" ? 1 : 0;
    }
  }

  public static bool Enabled => Level >= 1;

  static EventTrace()
  {
    PeriodicTrace.Install(Around, Begin, End);
  }

  public static void Start()
  {
    if (!Enabled || Interlocked.Exchange(ref _started, 1) != 0) return;
    _timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
  }

  public static string Line(int events, int previous, int connects, int encoders = 0, int peers = 0,
    int captures = 0, int semaphores = 0, int previousSemaphores = -1,
    int explainedEvents = 0, int explainedSemaphores = 0)
  {
    int delta = previous < 0 || events < 0 ? 0 : events - previous;
    int semDelta = previousSemaphores < 0 || semaphores < 0 ? 0 : semaphores - previousSemaphores;
    return "event-trace events=" + events
      + " delta=" + delta
      + " connects=" + connects
      + " encoders=" + encoders
      + " peers=" + peers
      + " captures=" + captures
      + " semaphores=" + semaphores
      + " semDelta=" + semDelta
      + " explained=" + explainedEvents
      + " explainedSemaphores=" + explainedSemaphores;
  }

  /// <summary>
  /// What one bracketed loop left behind, so the sample can say how much of an interval's
  /// delta is accounted for.
  /// </summary>
  public static string SpotLine(string name, int eventDelta, int semaphoreDelta) =>
    "event-spot loop=" + name + " events=" + eventDelta + " semaphores=" + semaphoreDelta;

  /// <summary>
  /// Runs a bracketed call. Below level 2 this is the bare call and nothing else.
  /// </summary>
  private static void Around(string name, Action work)
  {
    if (Level < 2) { work(); return; }
    Begin(name);
    try { work(); }
    finally { End(name); }
  }

  private static void Begin(string name)
  {
    if (Level < 2) return;
    int events = HandleTypes.Count("Event");
    int semaphores = HandleTypes.Count("Semaphore");
    lock (SpotGate) Open[name] = (events, semaphores);
  }

  private static void End(string name)
  {
    if (Level < 2) return;
    (int Events, int Semaphores) before;
    lock (SpotGate)
    {
      // An End with no open Begin for this name reports nothing.
      if (!Open.Remove(name, out before)) return;
    }
    int events = HandleTypes.Count("Event");
    int semaphores = HandleTypes.Count("Semaphore");
    int eventDelta = before.Events < 0 || events < 0 ? 0 : events - before.Events;
    int semaphoreDelta = before.Semaphores < 0 || semaphores < 0 ? 0 : semaphores - before.Semaphores;
    // An interval that changed nothing is not reported.
    if (eventDelta == 0 && semaphoreDelta == 0) return;
    Interlocked.Add(ref _explainedEvents, eventDelta);
    Interlocked.Add(ref _explainedSemaphores, semaphoreDelta);
    try { StreamLog.Stats(SpotLine(name, eventDelta, semaphoreDelta)); } catch { }
  }

  private static void Sample()
  {
    try
    {
      int events = HandleTypes.Count("Event");
      int semaphores = HandleTypes.Count("Semaphore");
      int explainedEvents = Interlocked.Exchange(ref _explainedEvents, 0);
      int explainedSemaphores = Interlocked.Exchange(ref _explainedSemaphores, 0);
      string line = Line(events, _last, InstrumentStudio.Core.XPlanePluginBus.ConnectAttempts,
        PanelStreamHost.LiveEncoders, WebRtcPeer.OpenCount,
        PopoutCaptureHub.SessionCount, semaphores, _lastSemaphores,
        explainedEvents, explainedSemaphores);
      _last = events;
      _lastSemaphores = semaphores;
      StreamLog.Stats(line);
    }
    catch
    {
      // Measurement must never become another source of the load it reports.
    }
  }
}

/// <summary>
/// This process's own handle, thread and memory counts, plus the handle breakdown by type
/// and the stream's allocation line, as one text line.
/// </summary>
public static class StreamResources
{
  [DllImport("kernel32.dll", EntryPoint = "GetProcessHandleCount")]
  private static extern bool GetProcessHandleCount(IntPtr process, out int count);

  /// <summary>The handle count, thread count, working set and private memory in megabytes.</summary>
  public static string Line()
  {
    try
    {
      using var process = System.Diagnostics.Process.GetCurrentProcess();
      process.Refresh();
      int handles = HandleCount(process);
      long workingSetMb = process.WorkingSet64 / 1024 / 1024;
      return "handles=" + handles
        + " threads=" + process.Threads.Count
        + " workingSetMB=" + workingSetMb
        + " privateMB=" + (process.PrivateMemorySize64 / 1024 / 1024)
        + " " + HandleTypes.Line()
        + " " + StreamAlloc.Line();
    }
    catch
    {
      return "handles=? threads=? workingSetMB=?";
    }
  }

  private static int HandleCount(System.Diagnostics.Process process) =>
    OperatingSystem.IsWindows() && GetProcessHandleCount(process.Handle, out int n) ? n : 0;
}

/// <summary>
/// Writes a session stage to the stream log, the capture trace and the launch timer. The
/// last two are guarded: a diagnostic must never be the thing that takes the work down.
/// </summary>
public static class StreamSessionLog
{
  /// <summary>
  /// One stage of a session's lifetime with its detail.
  /// </summary>
  public static void Line(string stage, string detail)
  {
    string text = stage + " " + detail;
    StreamLog.Note(text);
    try { CaptureTrace.Note(stage, detail); } catch { }
    try { LaunchTimer.Log(text); } catch { }
  }
}
