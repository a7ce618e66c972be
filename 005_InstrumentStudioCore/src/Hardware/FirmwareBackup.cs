using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace InstrumentStudio.Core.Hardware;

/// A whole-flash backup of one controller: what chip it is, its unique MAC, how big it is, and the
/// checksum of the file it was written to. This is what makes a backup worth something - two boards
/// running the same program are otherwise indistinguishable.
public static class FirmwareBackup
{
    /// Where backups are kept unless another folder is chosen.
    public const string FolderName = "Firmware backups";

    /// Read and write speed, about four times faster than 115200.
    public const int Baud = 460800;

    /// Fastest first, falling back when a read fails or stalls; 115200 is the last resort.
    public static readonly int[] BackupBauds = { 921600, 460800, 115200 };

    /// How long a watched esptool may stay silent before it is stopped.
    public static TimeSpan StallLimit { get; set; } = TimeSpan.FromSeconds(20);

    /// StallLimit, widened by half for reads slower than Baud.
    public static TimeSpan StallLimitFor(int baud) => baud < Baud ? StallLimit * 1.5 : StallLimit;

    /// Runs the attempt at each baud in turn, stopping at the first that succeeds. A cancelled
    /// attempt is never retried at a slower baud. Returns the baud used, or 0 when every baud fails.
    public static async Task<int> WithFallbackAsync(IReadOnlyList<int> bauds, Func<int, Task<bool>> attempt,
        Action<string> log, CancellationToken cancel = default)
    {
        for (var i = 0; i < bauds.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (await attempt(bauds[i])) return bauds[i];
            if (cancel.IsCancellationRequested) return 0;
            if (i + 1 < bauds.Count)
                log($"Reading at {bauds[i]} baud failed or stalled; trying again at {bauds[i + 1]} baud...");
        }
        return 0;
    }

    public static string DefaultFolder() => Path.Combine(UserFolders.DefaultRoot(), FolderName);

    /// Normally esptool is a native .exe. As a .py it runs under the Python launcher.
    public static (string Exe, string Pre) Command(string esptool) =>
        esptool.EndsWith(".py", StringComparison.OrdinalIgnoreCase) ? ("py", DeviceFlasher.Quote(esptool) + " ") : (esptool, "");

    /// Arguments that make esptool report the chip, its MAC address and its flash size.
    public static string FlashIdArgs(string port) => "--port " + DeviceFlasher.Quote(port) + " flash_id";

    public static string ReadFlashArgs(string port, long size, string file, int baud = Baud) =>
        $"--port {DeviceFlasher.Quote(port)} --baud {baud} read_flash 0x0 {Hex(size)} {DeviceFlasher.Quote(file)}";

    public static string WriteFlashArgs(string port, string file, int baud = Baud) =>
        $"--port {DeviceFlasher.Quote(port)} --baud {baud} write_flash 0x0 {DeviceFlasher.Quote(file)}";

    public static string Hex(long v) => "0x" + v.ToString("X", CultureInfo.InvariantCulture);

    // --- esptool output ---------------------------------------------------

    /// "Detected flash size: 4MB" (ESP32-S3). Older output is "flash size: 4MB".
    public static long ParseFlashSize(string output)
    {
        var m = Regex.Match(output ?? "", @"(?:Detected\s+)?flash\s+size\s*:\s*(\d+)\s*(MB|KB)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var n = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value.Equals("MB", StringComparison.OrdinalIgnoreCase) ? n * 1024 * 1024 : n * 1024;
        }
        // Without a size line, the last byte of the flash device id is the size as a power of two.
        var d = Regex.Match(output ?? "", @"Device\s*:\s*([0-9a-fA-F]{4})\b");
        if (d.Success)
        {
            var code = Convert.ToInt32(d.Groups[1].Value.Substring(2, 2), 16);
            if (code is >= 0x13 and <= 0x19) return 1L << code;
        }
        return 0;
    }

    /// "MAC: 10:91:a8:23:9b:40" - the ESP32-S3 prints the full six-byte MAC.
    public static string ParseMac(string output)
    {
        var m = Regex.Match(output ?? "", @"MAC\s*:\s*((?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2})");
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
    }

    /// "Chip is ESP32-S3 (QFN56) (revision v0.2)" (esptool 5) or "Chip type:  ESP32-S3" (esptool 3/4).
    public static string ParseChip(string output)
    {
        var m = Regex.Match(output ?? "", @"Chip (?:is|type\s*:)\s*([^\r\n(]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    public static EspChipInfo ParseFlashId(string output) => new(ParseChip(output), ParseMac(output), ParseFlashSize(output));

    // --- The backup file --------------------------------------------------

    public static string FileName(string controller, string mac, DateTime when)
    {
        var name = Regex.Replace(string.IsNullOrWhiteSpace(controller) ? "controller" : controller.Trim(), @"[^A-Za-z0-9_.-]+", "_").Trim('_');
        var id = Regex.Replace(mac ?? "", @"[^0-9A-Fa-f]", "").ToLowerInvariant();
        return name + "-" + (id.Length == 0 ? "unknown" : id) + "-" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bin";
    }

    public static string SidecarPath(string bin) => Path.ChangeExtension(bin, ".json");

    public static FirmwareBackupInfo MakeInfo(string controller, string port, EspChipInfo chip, string bin, DateTimeOffset when) => new()
    {
        Controller = controller, Port = port,
        Chip = chip.Chip, Mac = chip.Mac,
        FlashSize = chip.FlashSize, FlashSizeHex = Hex(chip.FlashSize),
        Sha256 = Sha256Of(bin),
        Date = when.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        File = Path.GetFileName(bin),
    };

    public static void WriteSidecar(string bin, FirmwareBackupInfo info) =>
        File.WriteAllText(SidecarPath(bin), JsonSerializer.Serialize(info, Json));

    public static FirmwareBackupInfo? ReadSidecar(string bin)
    {
        try
        {
            var path = SidecarPath(bin);
            return File.Exists(path) ? JsonSerializer.Deserialize<FirmwareBackupInfo>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    public static string Sha256Of(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// Null when the file can be restored; otherwise why it cannot. A whole-flash backup is a whole
    /// number of 4 KB sectors, and its size and checksum match its record when it has one.
    public static string? CheckRestoreFile(string bin)
    {
        if (!File.Exists(bin)) return "File not found: " + bin;
        var len = new FileInfo(bin).Length;
        if (len == 0 || len % 4096 != 0) return "This file is not a whole-flash backup (size " + len + " bytes).";
        var info = ReadSidecar(bin);
        if (info is { })
        {
            if (info.FlashSize > 0 && info.FlashSize != len) return $"The file size ({len} bytes) does not match its record ({info.FlashSize} bytes).";
            if (info.Sha256.Length > 0 && !info.Sha256.Equals(Sha256Of(bin), StringComparison.OrdinalIgnoreCase))
                return "The file checksum does not match its record. The backup may be damaged.";
        }
        return null;
    }

    // --- esptool: identify ------------------------------------------------

    /// Reads the chip, its MAC address and its flash size. null means esptool could not reach it.
    public static async Task<EspChipInfo?> IdentifyAsync(string port, Action<string> log, CancellationToken cancel = default)
    {
        var esptool = FirmwareFlasher.FindEsptool();
        if (esptool is null)
        {
            log("esptool not found. In the Arduino IDE install the \"esp32 by Espressif\" boards package, or run: py -m pip install esptool");
            return null;
        }
        var (exe, pre) = Command(esptool);
        var output = new StringBuilder();
        var code = await Run(exe, pre + FlashIdArgs(port), l => { output.AppendLine(l); log(l); }, cancel);
        if (code != 0)
        {
            log($"esptool could not read the controller (exit {code}). " + Advice(port));
            return null;
        }
        return ParseFlashId(output.ToString());
    }

    /// A quick chip check: two connect attempts at 115200 baud, reading only the MAC.
    public static string ChipIdArgs(string port) =>
        "--port " + DeviceFlasher.Quote(port) + " --baud 115200 --connect-attempts 2 read_mac";

    /// Checks quickly whether an ESP32 answers on the port; null when none does.
    /// Throws IOException with the port named when the port is in use by another program.
    public static async Task<EspChipInfo?> ChipIdAsync(string port, CancellationToken cancel = default)
    {
        var esptool = FirmwareFlasher.FindEsptool();
        if (esptool is null) return null;
        var (exe, pre) = Command(esptool);
        var output = new StringBuilder();
        // Watched, so a port that never answers is given up after ChipIdLimit of silence.
        var code = await RunWatched(exe, pre + ChipIdArgs(port), l => { lock (output) output.AppendLine(l); }, cancel, ChipIdLimit);
        var text = output.ToString();
        if (code != 0 && PortBusy(text)) throw new IOException(port + " is in use by another program.");
        return ParseChipId(code, text);
    }

    /// The words esptool uses when another program holds the port.
    public static bool PortBusy(string output) =>
        output.Contains("could not open port", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("PermissionError", StringComparison.OrdinalIgnoreCase);

    /// Pure: a controller answered (exit 0) and esptool identified an ESP32. FlashSize is 0, since
    /// read_mac does not report it.
    public static EspChipInfo? ParseChipId(int exitCode, string output)
    {
        if (exitCode != 0) return null;
        var chip = ParseChip(output);
        return chip.StartsWith("ESP32", StringComparison.OrdinalIgnoreCase) ? new EspChipInfo(chip, ParseMac(output), 0) : null;
    }

    // --- esptool: backup & restore ----------------------------------------

    /// Reads the whole flash into a file in the backups folder. Returns the file's path, or null.
    /// Progress is live: every line esptool prints goes to the log as it comes.
    public static async Task<string?> BackupAsync(string controller, string port, Action<string> log,
        CancellationToken cancel = default, string? folder = null)
    {
        log("Reading the controller on " + port + "...");
        var identified = await IdentifyAsync(port, log, cancel);
        if (identified is not { } chip) return null;
        if (chip.FlashSize <= 0)
        {
            log("esptool did not report the flash size, so the backup was not made.");
            return null;
        }

        var dir = folder ?? DefaultFolder();
        Directory.CreateDirectory(dir);
        var stamp = DateTimeOffset.Now;
        var bin = Path.Combine(dir, FileName(controller, chip.Mac, stamp.DateTime));
        // esptool writes a .part beside the final path; it is moved into place only after a
        // complete read.
        var tmp = bin + ".part";
        log($"Backing up {chip.FlashSize / 1048576.0:0.#} MB of flash ({chip.Chip}, {chip.Mac}). This takes about a minute...");

        var (exe, pre) = Command(FirmwareFlasher.FindEsptool()!);
        var code = 0;
        var ok = await WithFallbackAsync(BackupBauds, async baud =>
            {
                try { File.Delete(tmp); } catch { }
                log("Reading at " + baud + " baud...");
                code = await Run(exe, pre + ReadFlashArgs(port, chip.FlashSize, tmp, baud), log, cancel,
                    StallLimitFor(baud));
                // A short .part is a failed read, whatever the exit code says.
                return code == 0 && File.Exists(tmp) && new FileInfo(tmp).Length == chip.FlashSize;
            }, log, cancel);
        if (ok == 0)
        {
            try { File.Delete(tmp); } catch { }
            log("Backup failed (exit " + code + "). " + Advice(port));
            return null;
        }
        File.Move(tmp, bin, true);

        var info = MakeInfo(controller, port, chip, bin, stamp);
        WriteSidecar(bin, info);
        log("Backup saved: " + bin + " (SHA-256 " + info.Sha256 + ").");
        return bin;
    }

    /// Writes a backup back over the whole flash. This replaces the boot partition, so the controller
    /// comes back with the firmware the backup was taken from.
    public static async Task<bool> RestoreAsync(string port, string bin, Action<string> log, CancellationToken cancel = default)
    {
        var problem = CheckRestoreFile(bin);
        if (problem is { }) { log(problem); return false; }

        var esptool = FirmwareFlasher.FindEsptool();
        if (esptool is null)
        {
            log("esptool not found. In the Arduino IDE install the \"esp32 by Espressif\" boards package, or run: py -m pip install esptool");
            return false;
        }
        var (exe, pre) = Command(esptool);
        log("Restoring " + Path.GetFileName(bin) + " to the controller on " + port + "...");
        var code = await Run(exe, pre + WriteFlashArgs(port, bin), log, cancel);
        log(code == 0 ? "Restored. The controller restarts with the firmware from the backup." : "Restore failed (exit " + code + "). " + Advice(port));
        return code == 0;
    }

    // --- esptool: flash firmware ------------------------------------------

    /// Whole-flash firmware images, looked for by these relative paths: the build folder first,
    /// then the bundled image.
    public static readonly string[] FirmwareImageNames =
        { Path.Combine("firmware", "build", "ESP32.merged.bin"), Path.Combine("firmware", "ESP32.merged.bin") };

    /// Nearest existing <see cref="FirmwareImageNames"/> hit walking up from <paramref name="start"/>
    /// (AppContext.BaseDirectory when null), also under a "veltevik" subfolder at each level; null when
    /// none is found.
    public static string? FindFirmwareImage(string? start = null)
    {
        var dir = new DirectoryInfo(start ?? AppContext.BaseDirectory);
        for (var level = 0; level < 9 && dir is not null; level++, dir = dir.Parent)
            foreach (var name in FirmwareImageNames)
            {
                var direct = Path.Combine(dir.FullName, name);
                if (File.Exists(direct)) return direct;
                var inVeltevik = Path.Combine(dir.FullName, "veltevik", name);
                if (File.Exists(inVeltevik)) return inVeltevik;
            }
        return null;
    }

    /// Null when the file may be flashed; otherwise why it may not. Under 32 KB is a truncated
    /// build, over 16 MB is no known ESP32 flash size.
    public static string? CheckFirmwareImage(string bin)
    {
        if (string.IsNullOrWhiteSpace(bin)) return "Choose a firmware file (.bin) first.";
        if (!File.Exists(bin)) return "File not found: " + bin;
        if (!bin.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) return "The firmware file must be a .bin image.";
        var len = new FileInfo(bin).Length;
        if (len < 32768) return "This file is too small to be a whole firmware image (size " + len + " bytes).";
        if (len > 16 * 1024 * 1024) return "This file is larger than any ESP32 flash (size " + len + " bytes).";
        return null;
    }

    /// Writes a firmware image over the whole flash at 0x0, as RestoreAsync does, once
    /// CheckFirmwareImage accepts the file.
    public static async Task<bool> FlashImageAsync(string port, string bin, Action<string> log, CancellationToken cancel = default)
    {
        var problem = CheckFirmwareImage(bin);
        if (problem is { }) { log(problem); return false; }

        var esptool = FirmwareFlasher.FindEsptool();
        if (esptool is null)
        {
            log("esptool not found. In the Arduino IDE install the \"esp32 by Espressif\" boards package, or run: py -m pip install esptool");
            return false;
        }
        var (exe, pre) = Command(esptool);
        log("Flashing " + Path.GetFileName(bin) + " to the controller on " + port + ". Do not unplug it until this finishes...");
        var code = await Run(exe, pre + WriteFlashArgs(port, bin), log, cancel);
        log(code == 0 ? "Flashed. The controller restarts and reconnects on its own." : "Flash failed (exit " + code + "). " + Advice(port));
        return code == 0;
    }

    /// Runs esptool and gives the exit code: -1 when it could not start or was cancelled, -2 when
    /// it printed nothing for longer than limit and was stopped. Output is read in raw chunks, so
    /// progress without line ends still counts as activity.
    public static async Task<int> RunWatched(string exe, string args, Action<string> log, CancellationToken cancel, TimeSpan limit)
    {
        var gate = new object();
        long last = Environment.TickCount64;
        void logSync(string s) { lock (gate) log(s); }
        async Task Pump(StreamReader reader, EsptoolOutput output)
        {
            var buf = new char[512];
            try
            {
                int n;
                while ((n = await reader.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    Interlocked.Exchange(ref last, Environment.TickCount64);
                    output.Feed(buf, n);
                }
            }
            catch { }
            output.Flush();
        }

        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = new Process { StartInfo = psi };
        try { p.Start(); }
        catch (Exception ex) { log("Could not start esptool: " + ex.Message); return -1; }
        var o1 = new EsptoolOutput(logSync);
        var o2 = new EsptoolOutput(logSync);
        var pumps = Task.WhenAll(Pump(p.StandardOutput, o1), Pump(p.StandardError, o2));
        try
        {
            while (!p.HasExited)
            {
                var exited = p.WaitForExitAsync(cancel);
                if (await Task.WhenAny(exited, Task.Delay(250, cancel)) == exited)
                {
                    await exited;
                    break;
                }
                if (Environment.TickCount64 - Interlocked.Read(ref last) > limit.TotalMilliseconds)
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    logSync("esptool stalled (no progress for " + (int)limit.TotalSeconds + " s); stopped it.");
                    return -2;
                }
            }
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            logSync("Cancelled.");
            return -1;
        }
        p.WaitForExit();
        // Let both pumps reach the end of their pipes, but not forever.
        await Task.WhenAny(pumps, Task.Delay(2000));
        return p.ExitCode;
    }

    private static string Advice(string port) =>
        "Hold BOOT on the controller while it connects, and close anything else using " + port + ".";

    /// Runs esptool and gives the exit code; with a stall limit the run is watched by RunWatched.
    private static async Task<int> Run(string exe, string args, Action<string> log, CancellationToken cancel, TimeSpan? stall = null)
    {
        if (stall is { } limit) return await RunWatched(exe, args, log, cancel, limit);
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        try { p.Start(); }
        catch (Exception ex) { log("Could not start esptool: " + ex.Message); return -1; }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            await p.WaitForExitAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            log("Cancelled.");
            return -1;
        }
        return p.ExitCode;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// How long a chip-id probe may stay silent before it counts as no controller.
    public static readonly TimeSpan ChipIdLimit = TimeSpan.FromSeconds(8);
}
