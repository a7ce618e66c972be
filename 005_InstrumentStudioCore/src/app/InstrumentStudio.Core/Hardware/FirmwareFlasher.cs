using System.Diagnostics;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Flashes Studio firmware onto an ESP32 controller with esptool, and finds the outside tools
/// flashing runs: esptool and arduino-cli. The whole-flash image under <c>firmware\build\</c>
/// (<c>ESP32.merged.bin</c>) is written when Studio has one; otherwise the sketch is compiled with
/// arduino-cli and its merged image written.
/// </summary>
public static class FirmwareFlasher
{
    /// <summary>This machine's runtime identifier, as the bundled tools' folders are named
    /// (win-x64, linux-arm64, osx-arm64, ...).</summary>
    public static string EsptoolRid()
    {
        string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        return os + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    }

    /// <summary>Gives a bundled tool its execute bit off Windows (a zip drops it); returns the path.</summary>
    public static string EnsureExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return path;
        try
        {
            var mode = File.GetUnixFileMode(path);
            const UnixFileMode exec = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
            if ((mode & UnixFileMode.UserExecute) == 0) File.SetUnixFileMode(path, mode | exec);
        }
        catch { }
        return path;
    }

    /// <summary>
    /// Finds esptool: the bundled copy (tools\esptool\&lt;rid&gt;), then the one the Arduino ESP32
    /// boards package installs, then esptool on PATH. Null when there is none.
    /// </summary>
    public static string? FindEsptool()
    {
        string exe = OperatingSystem.IsWindows() ? "esptool.exe" : "esptool";
        string bundled = Path.Combine(AppContext.BaseDirectory, "tools", "esptool", EsptoolRid(), exe);
        if (File.Exists(bundled)) return EnsureExecutable(bundled);

        string tools = Path.Combine(Arduino15(), "packages", "esp32", "tools");
        if (Directory.Exists(tools))
        {
            try
            {
                string? found = Directory.GetFiles(tools, exe, SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(tools, "esptool.py", SearchOption.AllDirectories))
                    .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (found != null) return found;
            }
            catch { }
        }
        return OnPath(exe) ?? OnPath("esptool.py");
    }

    /// <summary>
    /// Finds arduino-cli: on PATH, then the copy the Arduino IDE 2 ships. Null when there is none.
    /// </summary>
    public static string? FindArduinoCli()
    {
        string exe = OperatingSystem.IsWindows() ? "arduino-cli.exe" : "arduino-cli";
        if (OnPath(exe) is { } onPath) return onPath;
        var ides = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            ides.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Arduino IDE"));
            ides.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Arduino IDE"));
        }
        else if (OperatingSystem.IsMacOS())
            ides.Add(Path.Combine("/Applications", "Arduino IDE.app", "Contents", "Resources"));
        foreach (var ide in ides)
        {
            string c = Path.Combine(ide, "resources", "app", "lib", "backend", "resources", exe);
            if (File.Exists(c)) return c;
            c = Path.Combine(ide, "app", "lib", "backend", "resources", exe);
            if (File.Exists(c)) return c;
        }
        return null;
    }

    /// <summary>Can an ESP32 be flashed now? Does not change it.</summary>
    public static (bool ready, string text) Check()
    {
        string? esptool = FindEsptool();
        string? image = FirmwareBackup.FindFirmwareImage();
        var lines = new List<string>();
        bool ready = esptool != null;
        if (image != null)
            lines.Add($"Firmware: included with Studio ({Path.GetFileName(image)}).");
        else
        {
            string? cli = FindArduinoCli();
            (string folder, string ino) = DeviceFlasher.SketchFor(Esp32);
            string? sketch = DeviceFlasher.FindSketch(folder, ino);
            lines.Add(sketch == null ? $"Firmware: {ino} not found (firmware\\{folder})." : $"Firmware: {sketch}");
            lines.Add(cli == null ? "arduino-cli: not found. Install the Arduino IDE 2 (it includes arduino-cli)."
                                  : $"arduino-cli: {cli}");
            ready &= cli != null && sketch != null;
        }
        lines.Add(esptool == null
            ? "esptool: not found. In the Arduino IDE install the \"esp32 by Espressif\" boards package, or run: py -m pip install esptool"
            : $"esptool: {esptool}");
        return (ready, string.Join("\n", lines));
    }

    /// <summary>
    /// Writes Studio firmware onto the ESP32 on the port: the included image, else one compiled on
    /// the spot. False with the reason in the log when there is nothing to flash with.
    /// </summary>
    public static async Task<bool> FlashAsync(string port, Action<string> log, CancellationToken cancel = default)
    {
        (bool ready, string status) = Check();
        if (!ready) { log(status); return false; }

        if (FirmwareBackup.FindFirmwareImage() is { } image)
        {
            log("Using the firmware included with Studio: " + Path.GetFileName(image));
            return await FirmwareBackup.FlashImageAsync(port, image, log, cancel);
        }

        string cli = FindArduinoCli()!;
        (string folder, string ino) = DeviceFlasher.SketchFor(Esp32);
        string sketch = DeviceFlasher.FindSketch(folder, ino)!;
        string outDir = Path.Combine(Path.GetTempPath(), "veltevik-fw-build", Esp32.Prefix);
        Directory.CreateDirectory(outDir);
        log($"Compiling {ino} for {Esp32.Name}...");
        string flags = VeltevikProtocol.CompilerFlags(Esp32, "");
        int built = await Run(cli,
            $"compile --fqbn {Esp32.Fqbn} --build-property \"compiler.cpp.extra_flags={flags}\" " +
            $"--output-dir {DeviceFlasher.Quote(outDir)} {DeviceFlasher.Quote(Path.GetDirectoryName(sketch)!)}",
            log, cancel);
        if (built != 0) { log("Compile failed. See above."); return false; }
        string merged = Path.Combine(outDir, ino + ".merged.bin");
        if (!File.Exists(merged)) { log("Compile did not produce " + merged); return false; }
        return await FirmwareBackup.FlashImageAsync(port, merged, log, cancel);
    }

    private static AddDeviceBoard Esp32 => AddDeviceCatalog.All.First(b => b.Flash == FlashMethod.Esptool);

    // The Arduino IDE's data folder: %LOCALAPPDATA%\Arduino15, ~/Library/Arduino15 or ~/.arduino15.
    private static string Arduino15()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Arduino15") : Path.Combine(home, ".arduino15");
    }

    private static string? OnPath(string exe)
    {
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try { var c = Path.Combine(d.Trim(), exe); if (File.Exists(c)) return c; } catch { }
        }
        return null;
    }

    // Runs a tool, passing each non-empty line of its output and errors to the log.
    // Returns its exit code, or -1 when it could not start or was cancelled (the tool is then killed).
    private static async Task<int> Run(string exe, string args, Action<string> log, CancellationToken cancel)
    {
        var info = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        using var p = new Process { StartInfo = info };
        p.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        try { p.Start(); }
        catch (Exception ex) { log("Could not start " + Path.GetFileName(exe) + ": " + ex.Message); return -1; }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try { await p.WaitForExitAsync(cancel); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            log("Cancelled.");
            return -1;
        }
        return p.ExitCode;
    }
}
