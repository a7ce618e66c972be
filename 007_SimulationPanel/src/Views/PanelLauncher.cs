using System.Diagnostics;
using Avalonia.Controls;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>Owns the live panel windows. It opens definitions with one window per file, guarded
/// across processes by a per-file named mutex. It tracks them for the tray and manages the
/// desktop, start-menu and start-up shortcuts.</summary>
public static class PanelLauncher
{
public const string StartupName = "Simulation Instruments Studio auto-launch";
private const string LegacyStartupName = "Simulation Instruments Panel auto-launch";

public static readonly Dictionary<string, PanelRunWindow> Open
    = new(StringComparer.OrdinalIgnoreCase);

/// <summary>Running def panels, as (caption, window), for the tray icon's own list.</summary>
public static readonly List<(string Label, PanelRunWindow Win)> Running = [];

public static event Action? RunningChanged;

/// <summary>Track a panel window for the tray's own list, for as long as it's open.</summary>
public static void Track(PanelRunWindow win, string label)
{
    Running.Add((label, win));
    win.Closed += (_, _) =>
    {
        Running.RemoveAll(r => r.Win == win);
        LaunchTimer.Log($"panel closed  {label}");
        RunningChanged?.Invoke();
    };
    RunningChanged?.Invoke();
}

/// <summary>Run a panel on a point-in-time copy of <paramref name="doc"/>. Later changes to
/// either side neither show up in the other nor get written back.</summary>
public static PanelRunWindow RunSnapshot(PanelDocument doc, string label)
{
    LaunchTimer.Begin(label);
    var win = new PanelRunWindow(PanelDocumentIO.Clone(doc));
    Track(win, label);
    win.Show();
    return win;
}

/// <summary>Run a panel bound live to <paramref name="doc"/>. When a path is given, opening the
/// same file again activates the existing window. It is refused while another process holds
/// the file.</summary>
public static PanelRunWindow? RunLive(PanelDocument doc, string? path, string label)
{
    var key = path is null ? null : Path.GetFullPath(path);
    if (key is not null && Open.TryGetValue(key, out var existing))
    {
        existing.Activate();
        return existing;
    }
    LaunchTimer.Begin(label);
    Mutex? held = key is null ? null : TryLockPanel(key);
    if (key is not null && held is null)
    {
        LaunchTimer.Log($"refused: already running in another Studio process  {key}");
        return null;
    }
    var win = new PanelRunWindow(PanelDocumentIO.Clone(doc), live: doc);
    if (held is not null) HoldLock(win, held);
    if (key is not null)
    {
        Open[key] = win;
        win.Closed += (_, _) => { if (Open.TryGetValue(key, out var w) && w == win) Open.Remove(key); };
    }
    Track(win, label);
    win.Show();
    return win;
}

/// <summary>Close every running def panel (app shutdown path).</summary>
public static void CloseAll()
{
    foreach (var (_, win) in Running.ToList()) win.Close();
}

/// <summary>A <c>.sisset</c> set manifest names one def path per non-blank, non-# line (quotes around a
/// path are ignored); any other file loads as a single def as before.</summary>
public static List<string> Expand(string path)
{
    var full = Path.GetFullPath(path);
    if (!full.EndsWith(".sisset", StringComparison.OrdinalIgnoreCase)) return [full];
    var dir = Path.GetDirectoryName(full) ?? "";
    var list = new List<string>();
    foreach (var line in File.ReadAllLines(full))
    {
        var t = line.Trim().Trim('"');
        if (t.Length > 0 && !t.StartsWith('#')) list.Add(Path.GetFullPath(Path.Combine(dir, t)));
    }
    return list;
}

/// <summary>Native named mutex per panel file.</summary>
public static string PanelMutexName(string path)
{
    var bytes = System.Security.Cryptography.SHA1.HashData(
        System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
    return @"Local\SimulationInstrumentsPanel-" + Convert.ToHexString(bytes);
}

/// <summary>Non-null if this process may own the panel; null if another Studio already holds the file.</summary>
public static Mutex? TryLockPanel(string path)
{
    try
    {
        var mutex = new Mutex(true, PanelMutexName(path), out var created);
        if (created) return mutex;
        mutex.Dispose();
        return null;
    }
    catch (Exception ex)
    {
        LaunchTimer.Log($"panel lock {path}: {ex.Message}");
        return new Mutex(false); // allow weird environments to proceed as before
    }
}

/// <summary>True when another process holds the panel file (mutex exists, not opened here).</summary>
public static bool RunningElsewhere(string path)
{
    if (Open.ContainsKey(Path.GetFullPath(path))) return false;
    if (!Mutex.TryOpenExisting(PanelMutexName(path), out var m)) return false;
    m.Dispose();
    return true;
}

private static void HoldLock(PanelRunWindow win, Mutex m)
{
    win.Closed += (_, _) =>
    {
        try { m.ReleaseMutex(); }
        catch (Exception ex) { LaunchTimer.Log($"panel lock release: {ex.Message}"); }
        m.Dispose();
    };
}

public static PanelRunWindow Run(string path)
{
    path = Path.GetFullPath(path);
    if (Open.TryGetValue(path, out var existing)) { existing.Activate(); return existing; }
    var held = TryLockPanel(path)!;
    if (held is null)
    {
        LaunchTimer.Log($"refused: already running in another Studio process  {path}");
        return null!;
    }
    var timer = LaunchTimer.Begin(Path.GetFileNameWithoutExtension(path));
    PanelRunWindow win;
    try
    {
        var doc = PanelDocumentIO.Load(path);
        timer.Mark("load file");
        ResolvePackages(doc, Path.GetDirectoryName(path) ?? "");
        timer.Mark("resolve instruments");
        win = new PanelRunWindow(doc) { SavePath = path };
    }
    catch
    {
        held.ReleaseMutex();
        held.Dispose();
        throw;
    }
    HoldLock(win, held);
    Open[path] = win;
    win.Closed += (_, _) => Open.Remove(path);
    Track(win, Path.GetFileNameWithoutExtension(path));
    win.Show();
    return win;
}

public static void Close(string path)
{
    if (Open.TryGetValue(Path.GetFullPath(path), out var win)) win.Close();
}

/// <summary>A definition usually sits beside its packages, but not always. A relative
/// PackagePath is therefore resolved against the definition's own folder first. After that it is
/// tried against the app's own folder and the levels above it. The first existing file or
/// directory wins.</summary>
public static void ResolvePackages(PanelDocument doc, string panelDir)
{
    var candidates = new List<string> { panelDir };
    // The app folder and a few levels above it, so a manifest in its own folder can still find
    // the studio's packages.
    var probe = AppContext.BaseDirectory;
    for (var i = 0; i < 8; i++) { candidates.Add(probe); probe = Path.GetFullPath(Path.Combine(probe, "..")); }
    foreach (var i in doc.Instruments)
    {
        if (string.IsNullOrWhiteSpace(i.PackagePath) || Path.IsPathRooted(i.PackagePath)) continue;
        foreach (var dir in candidates)
        {
            var resolved = Path.GetFullPath(Path.Combine(dir, i.PackagePath));
            if (Directory.Exists(resolved) || File.Exists(resolved)) { i.PackagePath = resolved; break; }
        }
    }
}

public static string DesktopFolder =>
    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

public static string StartMenuFolder =>
    OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                       "Simulation Instruments Studio")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                       ".local", "share", "applications");

public static string? StartupFolderOverride { get; set; }

/// <summary>Windows per-user Startup folder (%AppData%\…\Startup); Linux: ~/.config/autostart.</summary>
public static string StartupFolder => StartupFolderOverride ??
    (OperatingSystem.IsWindows()
        ? Environment.GetFolderPath(Environment.SpecialFolder.Startup)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "autostart"));

private static (string Exe, string Prefix) Self()
{
    var exe = Environment.ProcessPath ?? "";
    if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        return (exe, Quote(Path.Combine(AppContext.BaseDirectory,
                   (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "VELTEVIK")
                   + ".dll")) + " ");
    return (exe, "");
}

public static string Quote(string s) => "\"" + s + "\"";

public static string CreateShortcut(string folder, string name, string args)
{
    Directory.CreateDirectory(folder);
    foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
    var (exe, prefix) = Self();
    if (OperatingSystem.IsWindows())
    {
        var lnk = Path.Combine(folder, name + ".lnk");
        // Native shell link (ShellLink.cs).
        ShellLink.Save(lnk, exe, prefix + args, AppContext.BaseDirectory, exe,
                       "Open " + name + " with Simulation Instruments Studio");
        return lnk;
    }
    var desk = Path.Combine(folder, name + ".desktop");
    File.WriteAllText(desk,
        $"[Desktop Entry]\nType=Application\nName={name}\nExec=\"{exe}\" {prefix}{args}\nTerminal=false\n");
    if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        File.SetUnixFileMode(desk, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
    return desk;
}

public static event Action<bool>? StartWithWindowsChanged;

/// <summary>The recorded start-with-the-OS preference, as set by <see cref="SetStartWithWindows"/>.
/// It is never read off the mere existence of a shortcut on disk.</summary>
public static bool StartWithWindows => AutoLaunchSettings.Load().StartWithWindows;

/// <summary>A started-with-Windows shortcut actually in the Startup folder right now (not the recorded
/// preference).</summary>
public static bool StartupShortcutExists =>
    new[] { ".lnk", ".desktop" }.Any(ext =>
        File.Exists(Path.Combine(StartupFolder, StartupName + ext)));

/// <summary>Checkbox default for Settings: the recorded choice, or on when no choice was made yet
/// and no panel rules exist.</summary>
public static bool StartupCheckDefault(AutoLaunchSettings settings, int panelRules) =>
    settings.StartWithWindows || (!settings.StartWithWindowsChosen && panelRules == 0);

/// <summary>Record the intended start-with-Windows state. Then (re)create or remove the actual
/// Startup-folder shortcut to match. Watchers are always notified, even when writing the
/// shortcut fails.</summary>
public static void SetStartWithWindows(bool on)
{
    var settings = AutoLaunchSettings.Load();
    settings.StartWithWindows = on;
    settings.StartWithWindowsChosen = true;
    settings.Save();
    try { WriteStartupShortcut(on); }
    finally { StartWithWindowsChanged?.Invoke(on); } // shortcut itself failing shouldn't stop the Settings cog from matching what was asked for
}

/// <summary>Deletes the current and legacy start-up shortcuts of either kind. It then writes the
/// current one only when turning it on.</summary>
private static void WriteStartupShortcut(bool on)
{
    foreach (var name in new[] { StartupName, LegacyStartupName })
        foreach (var ext in new[] { ".lnk", ".desktop" })
        {
            var path = Path.Combine(StartupFolder, name + ext);
            if (File.Exists(path)) File.Delete(path);
        }
    if (on) CreateShortcut(StartupFolder, StartupName, "--tray");
}

/// <summary>Rename only: a legacy-named start-up shortcut is replaced by the current one while
/// start-with-Windows is on.</summary>
public static void MigrateLegacyStartup()
{
    try
    {
        if (new[] { ".lnk", ".desktop" }.Any(ext => File.Exists(Path.Combine(StartupFolder, LegacyStartupName + ext))) &&
            AutoLaunchSettings.Load().StartWithWindows)
            SetStartWithWindows(true); // also removes the legacy-named one via WriteStartupShortcut
    }
    catch (Exception ex) { LaunchTimer.Log($"Start-with-Windows shortcut not updated: {ex.Message}"); } // never block startup
}

/// <summary>Captions of the def panels currently running.</summary>
public static List<string> RunningLabels() => Running.Select(r => r.Label).ToList();

/// <summary>Whether any panel listed in the auto-launch settings is flagged AutoLaunch. Each
/// definition is read fresh off disk; unreadable ones are skipped.</summary>
public static bool AnyAutoLaunch()
{
    try
    {
        foreach (var panel in AutoLaunchSettings.Load().Panels.Where(File.Exists))
        {
            try
            {
                if (PanelDocumentIO.Load(panel).AutoLaunch == true) return true;
            }
            catch { /* unreadable def - not this panel's fault */ }
        }
    }
    catch { /* no settings file yet */ }
    return false;
}

/// <summary>Rewrite the start-up shortcut when it points at a different executable than the
/// running one. This never changes whether start-up is enabled. A missing shortcut, or one that
/// already has the right target, is left alone. Returns whether anything was rewritten.</summary>
public static bool RepairStartupShortcut()
{
    var path = Path.Combine(StartupFolder, StartupName + ".lnk");
    if (!File.Exists(path)) return false;
    var current = ReadShortcutTarget(path);
    var wanted = Self().Exe;
    if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(wanted)) return false;
    if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(wanted), StringComparison.OrdinalIgnoreCase)) return false;
    File.Delete(path);
    CreateShortcut(StartupFolder, StartupName, "--tray");
    LaunchTimer.Log($"startup shortcut updated  {current} -> {wanted}");
    return true;
}

/// <summary>Startup housekeeping. It repairs a stale start-up shortcut. It then starts the
/// auto-launch helper when start-with-Windows or any panel's auto-launch asks for it. It is
/// skipped under a test host unless forced.</summary>
public static void StartupCheck(bool force = false)
{
    if (!force && (Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
                       .StartsWith("testhost", StringComparison.OrdinalIgnoreCase)))
        return;
    // Self-healing only (never enables a checkbox the user turned off): fix a stale shortcut target.
    try { RepairStartupShortcut(); }
    catch (Exception ex) { LaunchTimer.Log($"Start-with-Windows shortcut not updated: {ex.Message}"); }
    try
    {
        if (StartWithWindows || AnyAutoLaunch())
            StartTrayIfNeeded();
    }
    catch (Exception ex) { LaunchTimer.Log($"Auto-launch helper not started: {ex.Message}"); }
}

/// <summary>Make sure the keepalive/launcher helper process is running. This is a cheap no-op
/// when one already exists.</summary>
public static void StartTrayIfNeeded()
{
    if (IsTrayRunning()) return;
    LaunchTray();
}

/// <summary>Whether the keepalive/launcher helper process is already alive. It reads the named
/// mutex the helper itself creates.</summary>
public static Func<bool> IsTrayRunning { get; set; } = () =>
{
    if (!Mutex.TryOpenExisting(@"Local\SimulationPanelAutoLaunch", out var m)) return false;
    m.Dispose();
    return true;
};

/// <summary>Start the keepalive/launcher helper process in tray mode.</summary>
public static Action LaunchTray { get; set; } = () =>
{
    var (exe, prefix) = Self();
    Process.Start(new ProcessStartInfo(exe, prefix + "--tray") { UseShellExecute = false });
};

/// <summary>Stop a running keepalive/launcher helper by signalling its quit event.</summary>
public static Action StopTray { get; set; } = () =>
{
    try
    {
        if (EventWaitHandle.TryOpenExisting(@"Local\SimulationPanelAutoLaunchQuit", out var quit))
            using (quit) quit.Set();
    }
    catch (PlatformNotSupportedException) { InstrumentStudio.Desktop.StudioHandoff.Ring(@"Local\SimulationPanelAutoLaunchQuit"); }
};

/// <summary>Resolve the start-up .lnk's own target. Tests can override this without needing a
/// real .lnk in the live Startup folder.</summary>
public static Func<string, string?> ReadShortcutTarget { get; set; } = lnk =>
{
    if (!OperatingSystem.IsWindows()) return null;
    return ShellLink.ReadPath(lnk);
};
}
