using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading.Tasks;

namespace InstrumentStudio.Core.App;

/// <summary>
/// The "Send crash logs…" menu item. When Studio crashed without a dialog (a native
/// instrument can take the whole process down, and Windows then shows nothing), this
/// gathers Studio's log files and the process's own .NET events from Windows Event
/// Viewer into one zip, then opens the mail app aimed at support with the folder
/// showing so the zip can be attached by hand.
///
/// Pure pieces (<see cref="LogsDir"/>, <see cref="Body"/>, <see cref="MailtoUrl"/>,
/// <see cref="BuildZip"/>) stay testable without an event log or a machine. Only
/// <see cref="ExportWindowsEvents"/> touches PowerShell, and it is Windows only.
/// </summary>
public static class CrashLogs
{
    /// <summary>Where the logs and their answers go.</summary>
    public const string SupportEmail = "support@cydemex.com";

    /// <summary>The File-menu item.</summary>
    public const string MenuText = "Send crash logs…";

    /// <summary>A file inside the zip, so a read of it says what it was AND who made it.</summary>
    public const string EventsFileName = "event-viewer-veltevik.txt";

    public const string EventsNoteFileName = "event-viewer-NOTE.txt";

    /// <summary>
    /// What the menu item tells the person BEFORE anything is written or sent: who gets it,
    /// and what is in it. Studio leaves the zip on disk for them to look at before they send it.
    /// </summary>
    public const string PrivacyWarning =
        "Crash logs and Event Viewer entries are sent to CydeMex for troubleshooting only. "
        + "They can contain folder paths, your Windows user name, computer name or file names. "
        + "Do not send them if they contain private information (such as paths, emails or personal details). "
        + "Studio builds a zip you can open and check before you attach it.";

    public const string Subject = "Studio crash logs";

    public const string AttachInstructions =
        "Your mail app opens a message to " + SupportEmail + ". Mail links can't attach files by themselves, "
        + "so the folder with the zip is shown: drag the zip into the message (or use Attach) "
        + "before you send. Check the zip first and don't send it if it contains private information.";

    /// <summary>
    /// PowerShell for the events. Kept to 30 days and VELTEVIK.exe so the read stays small, and
    /// ended with a line that says so when nothing was found, so the zip is clear on its own.
    /// </summary>
    public const string EventScript =
        "$ErrorActionPreference='Stop'; " +
        "$e = Get-WinEvent -FilterHashtable @{LogName='Application'; ProviderName='Application Error','.NET Runtime','Windows Error Reporting','Application Hang'; StartTime=(Get-Date).AddDays(-30)} -ErrorAction SilentlyContinue | " +
        "Where-Object { $_.Message -match 'VELTEVIK\\.exe' } | Select-Object -First 50; " +
        "if (-not $e) { 'No Application Error / .NET Runtime events for VELTEVIK.exe in the last 30 days.' } else { $e | Format-List TimeCreated,ProviderName,Id,LevelDisplayName,Message | Out-String -Width 400 }";

    /// <summary>Where Studio writes its own logs: <c>%LocalAppData%\SimulationInstruments\logs</c> on Windows.</summary>
    public static string LogsDir()
    {
        if (OperatingSystem.IsMacOS())
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Library", "Logs", "CydeMex");
        return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CydeMex", "logs");
    }

    /// <summary>The email body Studio opens with. The version and OS say which update this happened on.</summary>
    public static string Body(string version, string zipPath)
    {
        string os = RuntimeInformation.OSDescription;
        return $"Hello CydeMex support,\r\n\r\n" +
               "Please describe what you were doing when the problem happened:\r\n\r\n\r\n" +
               $"Studio version: {version ?? "unknown"}\r\n" +
               $"OS: {os}\r\n\r\n" +
               "Please attach this zip: " + zipPath + "\r\n\r\n" +
               "Privacy: these logs are used for troubleshooting only. Do not send them if they contain private information.\r\n";
    }

    /// <summary>The <c>mailto:</c> URL, percent-encoded.</summary>
    public static string MailtoUrl(string version, string zipPath)
        => $"mailto:{SupportEmail}?subject={Uri.EscapeDataString($"{Subject} {version}".Trim())}&body={Uri.EscapeDataString(Body(version, zipPath))}";

    /// <summary>
    /// Writes the zip: every file Studio logs to, any extra files, plus the process's Event
    /// Viewer entries or a note saying why they are missing.
    /// </summary>
    public static string BuildZip(string outZip, string? logsDir = null, System.Func<string>? exportEvents = null,
        IEnumerable<string>? extraFiles = null)
    {
        logsDir ??= LogsDir();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outZip))!);
        if (File.Exists(outZip)) File.Delete(outZip);

        using var zip = ZipFile.Open(outZip, ZipArchiveMode.Create);
        int logs = 0;
        if (Directory.Exists(logsDir))
            foreach (var file in Directory.EnumerateFiles(logsDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(logsDir, file).Replace('\\', '/');
                if (TryAdd(zip, file, $"logs/{rel}")) logs++;
            }

        // Files outside Studio's own log folder.
        foreach (var file in extraFiles ?? Array.Empty<string>())
            if (File.Exists(file) && TryAdd(zip, file, "other/" + Path.GetFileName(file))) logs++;

        if (logs == 0)
            Text(zip, "logs/NO-LOGS.txt", $"No Studio log files were found in {logsDir}.");

        string? events = null;
        string? why = null;
        if (exportEvents is not null || OperatingSystem.IsWindows())
        {
            try { events = (exportEvents ?? ExportWindowsEvents)(); }
            catch (System.Exception ex) { why = ex.Message; }
        }
        else why = "Event Viewer is Windows only.";

        if (!string.IsNullOrWhiteSpace(events))
            Text(zip, EventsFileName, events!);
        else
            // No matching event, or the read itself failed: the zip explains it instead of going quiet.
            Text(zip, EventsNoteFileName,
                "The Event Viewer export for VELTEVIK.exe could not be included. "
                + (why ?? "No matching Application Error / .NET Runtime events for VELTEVIK.exe were found in the last 30 days, or the export failed."));

        return outZip;
    }

    static bool TryAdd(ZipArchive zip, string file, string name)
    {
        try
        {
            // Studio keeps appending to the active log, so read through another handle
            // instead of insisting on exclusive access: a locked file must still go in.
            using var read = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dest = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            read.CopyTo(dest);
            return true;
        }
        catch { return false; }
    }

    static void Text(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(text);
    }

    /// <summary>
    /// The VELTEVIK.exe .NET Runtime / Application Error events as PowerShell formats them.
    /// Throws when PowerShell cannot start, fails without output, or takes too long.
    /// </summary>
    public static string? ExportWindowsEvents()
    {
        if (!OperatingSystem.IsWindows()) throw new System.PlatformNotSupportedException("Event Viewer is Windows only.");

        using var proc = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", EventScript }
        }) ?? throw new InvalidOperationException("PowerShell did not start.");

        Task<string> stdoutTask = proc.StandardOutput.ReadToEndAsync();
        Task<string> stderrTask = proc.StandardError.ReadToEndAsync();

        if (!proc.WaitForExit(30_000))
        {
            try { proc.Kill(true); } catch { }
            throw new System.TimeoutException("The Event Viewer export took longer than 30 seconds.");
        }

        var stdout = stdoutTask.Result;
        var stderr = stderrTask.Result;

        if (proc.ExitCode != 0 && string.IsNullOrWhiteSpace(stdout))
            throw new InvalidOperationException("PowerShell export failed: " + stderr.Trim());

        return stdout;
    }

    /// <summary>A fresh temporary file path for the zip.</summary>
    public static string DefaultZipPath()
        => Path.Combine(Path.GetTempPath(), "CydeMex-support",
            $"studio-logs-{System.DateTime.Now:yyyyMMdd-HHmmss}.zip");
}
