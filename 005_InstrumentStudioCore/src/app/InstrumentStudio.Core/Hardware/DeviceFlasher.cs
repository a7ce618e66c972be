using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Text;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Flashes Studio firmware (VELTEVIK) onto an add-on controller. VELTEVIK is a normal Arduino sketch,
/// so "compile with the target board's FQBN and upload to its port" is all flashing takes.
///
/// Most controllers flash with pre-built firmware under <c>firmware\build\</c>
/// (<c>POLY_A.uf2</c>, <c>C60_B.hex</c>, ...), copied to the board or run through avrdude.
/// The Nice! Nano has NICE.hex instead of a per-channel build.
/// </summary>
public static class DeviceFlasher
{
    /// <summary>
    /// The avrdude the installer ships: it lives in the install folder, under
    /// tools\avrdude\win-x64\bin.
    /// </summary>
    public static string BundledAvrdudePath(string appDir) =>
        Path.Combine(appDir, "tools", "avrdude", "win-x64", "bin", "avrdude.exe");

    /// <summary>
    /// The bundled avrdude for a runtime identifier: the Windows copy for win-*, otherwise
    /// tools\avrdude\&lt;rid&gt;\bin\avrdude.
    /// </summary>
    public static string BundledAvrdudePath(string appDir, string rid)
    {
        if (!rid.StartsWith("win", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(appDir, "tools", "avrdude", rid, "bin", "avrdude");
        return BundledAvrdudePath(appDir);
    }

    /// <summary>
    /// Firmware shipped pre-built under firmware\build\, for a choice it has one for: a Prefix
    /// controller at a channel (not the Nice), or a Nice! Nano left un-reversed with the
    /// default step count (NICE.hex). Anything else compiles on the spot.
    /// </summary>
    public static string? PrebuiltFor(AddDeviceBoard board, string channel, bool reverse = false, bool reverseInner = false, int steps = 2, string? appDir = null)
    {
        // Nothing is pre-built for the ESP32.
        if (board.Flash == FlashMethod.Esptool) return null;
        string file;
        if (board.Nice)
        {
            // Only the plain Nice build is shipped; reversed rings or other step counts
            // are compiled.
            if (reverse || reverseInner || VeltevikProtocol.NiceSteps(steps) != 2) return null;
            file = "NICE.hex";
        }
        else
        {
            string ch = string.IsNullOrEmpty(channel) ? "A" : channel.Trim().ToUpperInvariant();
            file = $"{board.Prefix}_{ch}{(board.Flash == FlashMethod.Uf2 ? ".uf2" : ".hex")}";
        }

        var dir = new DirectoryInfo(appDir ?? AppContext.BaseDirectory);
        for (int i = 0; i < 9 && dir != null; i++, dir = dir.Parent)
        {
            foreach (string build in new[] { Path.Combine(dir.FullName, "firmware", "build"),
                                             Path.Combine(dir.FullName, "veltevik", "firmware", "build") })
            {
                string candidate = Path.Combine(build, file);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>Finds avrdude: the bundled copy first, then the Arduino IDE's, then PATH.</summary>
    public static string? FindAvrdude()
    {
        // The installer included its own, so no Arduino IDE is needed to flash.
        string bundled = BundledAvrdudePath(AppContext.BaseDirectory);
        if (File.Exists(bundled)) return bundled;
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows: the bundled build for this platform, then avrdude on PATH.
            string dlPortable = BundledAvrdudePath(AppContext.BaseDirectory, FirmwareFlasher.EsptoolRid());
            if (File.Exists(dlPortable)) return FirmwareFlasher.EnsureExecutable(dlPortable);
            foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                try { var c = Path.Combine(d.Trim(), "avrdude"); if (File.Exists(c)) return c; } catch { }
            }
            return null;
        }

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Arduino15", "packages", "arduino", "tools", "avrdude");
        if (Directory.Exists(root))
        {
            string? found = Directory.GetFiles(root, "avrdude.exe", SearchOption.AllDirectories)
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (found != null) return found;
        }
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try { var c = Path.Combine(d.Trim(), "avrdude.exe"); if (File.Exists(c)) return c; } catch { }
        }
        return null;
    }

    /// <summary>
    /// The avrdude.conf that goes with an avrdude: in ..\etc or beside it, or null when
    /// neither exists.
    /// </summary>
    public static string? ConfFor(string avrdude)
    {
        string dir = Path.GetDirectoryName(avrdude)!;
        foreach (var c in new[] { Path.Combine(dir, "..", "etc", "avrdude.conf"), Path.Combine(dir, "avrdude.conf") })
            if (File.Exists(c)) return Path.GetFullPath(c);
        return null;
    }

    /// <summary>Is this vendor's core installed? rp2040 for the Pico, arduino for the AVR boards.</summary>
    public static bool CoreInstalled(string vendor)
        => Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "Arduino15", "packages", vendor, "hardware"));

    /// <summary>The avrdude arguments for flashing a compiled hex, in order.</summary>
    public static List<string> AvrdudeArgs(AddDeviceBoard board, string port, string hex, bool oldBootloader, string? conf = null)
    {
        // avr109 for the 32u4 bootloader, wiring (STK500v2) for the ATmega2560, and the
        // arduino protocol otherwise.
        (string how, int baud) = board.Flash == FlashMethod.Avr109
            ? ("avr109", 57600)
            : board.Mcu == "atmega2560"
                ? ("wiring", 115200)
                : ("arduino", oldBootloader && board.HasOldBootloader ? board.OldBaud : board.Baud);
        var a = new List<string>();
        if (conf != null) a.Add("-C" + conf);
        a.AddRange(new[] { "-p" + board.Mcu, "-c" + how, "-P" + port,
                           "-b" + baud.ToString(CultureInfo.InvariantCulture), "-D", "-Uflash:w:" + hex + ":i" });
        return a;
    }

    /// <summary>Quotes an argument that is empty or holds a space, tab or quote.</summary>
    public static string Quote(string a) =>
        a.Length <= 0 || a.Any(c => c is ' ' or '\t' or '"')
            ? "\"" + a.Replace("\"", "\\\"") + "\""
            : a;

    /// <summary>Looks for firmware\folder\ino in the app folder and up to seven above it.</summary>
    public static string? FindSketch(string folder, string ino)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "firmware", folder, ino);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    // The cautions the UI shows, gathered here so they read the same wherever flashing
    // runs from and so what happens to a controller's own settings is spelled out everywhere.

    /// <summary>The caution before flashing, naming what is being overwritten.</summary>
    public static string FlashWarning(AddDeviceBoard b, string target)
        => $"This erases the program currently on the {b.Name} " +
           $"{(b.UsesComPort ? "on" : "on drive")} {target} and replaces it with Studio " +
           $"firmware. Anything stored on the controller, such as " +
           $"{(b.HasChannel ? "its channel setting" : "its settings")}, will be reset. Continue?";

    /// <summary>The message shown when flashing or saving a controller finishes.</summary>
    public static string DoneMessage(AddDeviceBoard b, string? port, string? drive, string channel, bool flashed)
        => $"{(flashed ? "Flash complete." : "Saved.")} The {b.Name} on " +
           $"{(port ?? (drive == null ? "its port" : "drive " + drive.TrimEnd('\\', '/')))}" +
           $"{(b.HasChannel && channel.Length > 0 ? $" (channel {channel})" : "")} is saved " +
           $"and ready to use. This window can be closed.";

    /// <summary>The button label: Flash when flashing, Save device otherwise.</summary>
    public static string AddButtonLabel(bool flash) => flash ? "Flash" : "Save device";

    /// <summary>The sketch folder and file for a controller kind.</summary>
    public static (string folder, string ino) SketchFor(AddDeviceBoard b) => b.Flash switch
    {
        FlashMethod.Uf2 => ("veltevik_pico", "veltevik_pico.ino"),
        FlashMethod.Esptool => ("veltevik-esp32", "veltevik_esp32.ino"),
        _ => ("veltevik_avr", "veltevik_avr.ino")
    };

    /// Can this board be flashed now? Does not change it.
    public static (bool ready, string text) Check(AddDeviceBoard board)
        => Check(board, "A", false);

    public static (bool ready, string text) Check(AddDeviceBoard board, string channel, bool reverse = false, bool reverseInner = false, int steps = 2)
    {
        if (board.Flash == FlashMethod.Esptool)
            return FirmwareFlasher.Check();
        if (PrebuiltFor(board, channel, reverse, reverseInner, steps) is { } prebuilt)
        {
            if (board.Flash == FlashMethod.Uf2) return (true, $"Firmware: included with Studio ({Path.GetFileName(prebuilt)}). It is copied to the Pico, no other tool is needed.");
            string? tool = FindAvrdude();
            return (tool != null, $"Firmware: included with Studio ({Path.GetFileName(prebuilt)}).\n"
                + (tool == null
                    ? "avrdude: not found. Reinstall Studio (it includes avrdude), or use Get tools."
                    : $"avrdude: {tool}"));
        }
        string? cli = FirmwareFlasher.FindArduinoCli();
        (string folder, string ino) = SketchFor(board);
        string? sketch = FindSketch(folder, ino);
        var lines = new List<string>
        {
            sketch == null ? $"Firmware: {ino} not found (firmware\\{folder})." : $"Firmware: {sketch}",
            cli == null ? "arduino-cli: not found. Install the Arduino IDE 2 (it includes arduino-cli)."
                        : $"arduino-cli: {cli}"
        };
        bool ready = cli != null && sketch != null;
        if (board.Flash == FlashMethod.Uf2)
        {
            bool pico = CoreInstalled("rp2040");
            lines.Add(pico
                ? "Pico core: installed"
                : "Pico core: not installed. Run firmware\\build-firmware.ps1 -InstallPicoCore once (downloads the Raspberry Pi Pico Arduino core, about 300 MB).");
            ready &= pico;
        }
        else
        {
            string? avr = FindAvrdude();
            lines.Add(avr == null
                ? "avrdude: not found. Install \"Arduino AVR Boards\" in the Arduino IDE."
                : "avrdude: " + avr);
            ready &= avr != null && CoreInstalled("arduino");
        }
        return (ready, string.Join("\n", lines));
    }

    /// <summary>
    /// Resets an AVR controller into its bootloader: 1200-baud touch, then waits for the one
    /// new port the bootloader runs on. Falls back to the original port when no new one
    /// appears, or null when that port is gone too.
    /// </summary>
    public static string? TouchReset(string port, Action<string> log)
    {
        string[] before = SerialPort.GetPortNames();
        try
        {
            using var sp = new SerialPort(port, 1200) { DtrEnable = true };
            sp.Open();
            Thread.Sleep(100);
            sp.DtrEnable = false;
            sp.Close();
        }
        catch (Exception ex) { log($"1200-baud reset on {port} failed: {ex.Message}"); }

        for (int i = 0; i < 40; i++)
        {
            Thread.Sleep(200);
            string[] now = SerialPort.GetPortNames();
            string? fresh = now.Except(before, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (fresh != null) { log("Bootloader port: " + fresh); return fresh; }
        }
        return SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase) ? port : null;
    }

    /// <summary>
    /// Compiles VELTEVIK for board and channel, then writes it. Returns false with the reason
    /// in the log when there is nothing to build with.
    /// </summary>
    public static async Task<bool> FlashAsync(AddDeviceBoard board, string target, string channel,
        bool oldBootloader, Action<string> log, CancellationToken cancel = default,
        bool reverse = false, int steps = 2, bool? reverseInner = null)
    {
        if (board.Flash == FlashMethod.Esptool)
            return await FirmwareFlasher.FlashAsync(target, log, cancel);

        bool inner = reverseInner ?? reverse;
        if (PrebuiltFor(board, channel, board.Nice && reverse, board.Nice && inner,
                        steps) is { } prebuilt)
            return await FlashPrebuiltAsync(board, target, prebuilt, oldBootloader, log, cancel);

        (bool ready, string status) = Check(board, channel, board.Nice && reverse, board.Nice && inner, steps);
        if (!ready)
        {
            log(status);
            return false;
        }

        string cli = FirmwareFlasher.FindArduinoCli()!;
        (string folder, string ino) = SketchFor(board);
        string sketch = FindSketch(folder, ino)!;
        string outDir = Path.Combine(Path.GetTempPath(), "veltevik-fw-build",
            $"{board.Prefix}_{channel}"
            + (board.Nice && (reverse || inner) ? $"_rev{(reverse ? "o" : "")}{(inner ? "i" : "")}" : "")
            + (board.Nice && VeltevikProtocol.NiceSteps(steps) != 2 ? $"_s{VeltevikProtocol.NiceSteps(steps)}" : ""));
        Directory.CreateDirectory(outDir);

        string rev = board.Nice && (reverse || inner)
            ? $", reversed{(reverse ? " outer" : "")}{(inner ? " inner" : "")}" : "";
        string st = board.Nice ? $", {VeltevikProtocol.NiceSteps(steps)} steps per detent" : "";
        log($"Compiling {ino} for {board.Name}, channel {channel}{rev}{st}...");
        string flags = VeltevikProtocol.CompilerFlags(board, channel, board.Nice && reverse, board.Nice && inner, steps);
        int built = await Run(cli,
            $"compile --fqbn {board.Fqbn} --build-property \"compiler.cpp.extra_flags={flags}\" " +
            $"--output-dir {Quote(outDir)} {Quote(Path.GetDirectoryName(sketch)!)}",
            log, cancel);
        if (built != 0) { log("Compile failed. See above."); return false; }

        if (board.Flash == FlashMethod.Uf2)
        {
            // The Pico shows up as a USB drive in its bootloader: copying the .uf2 onto it
            // flashes it.
            string uf2 = Path.Combine(outDir, ino + ".uf2");
            if (!File.Exists(uf2)) { log("Compile did not produce " + uf2); return false; }
            string dest = Path.Combine(target, "VELTEVIK.UF2");
            log($"Copying {Path.GetFileName(uf2)} to {target} ...");
            await Task.Run(() => File.Copy(uf2, dest, true), cancel);
            log("Copied. The Pico restarts with Studio firmware and shows up as a COM port.");
            return true;
        }
        else
        {
            string hex = Path.Combine(outDir, ino + ".hex");
            if (!File.Exists(hex)) { log("Compile did not produce " + hex); return false; }
            return await WriteHexAsync(board, target, hex, oldBootloader, log, cancel);
        }
    }

    // Flashing with the pre-built firmware: no arduino-cli at all, a .uf2 copied to the
    // board's drive or a .hex through avrdude.
    private static async Task<bool> FlashPrebuiltAsync(AddDeviceBoard board, string target,
        string file, bool oldBootloader, Action<string> log, CancellationToken cancel)
    {
        log("Using the firmware included with Studio: " + Path.GetFileName(file));
        if (board.Flash == FlashMethod.Uf2)
        {
            string dest = Path.Combine(target, "VELTEVIK.UF2");
            log($"Copying {Path.GetFileName(file)} to {target} ...");
            try { await Task.Run(() => File.Copy(file, dest, true), cancel); }
            catch (Exception ex) { log("Could not copy the firmware: " + ex.Message); return false; }
            log("Copied. The Pico restarts with Studio firmware and shows up as a COM port.");
            return true;
        }
        if (FindAvrdude() == null)
        {
            log("avrdude: not found. Reinstall Studio (it includes avrdude), or use Get tools.");
            return false;
        }
        return await WriteHexAsync(board, target, file, oldBootloader, log, cancel);
    }

    private static async Task<bool> WriteHexAsync(AddDeviceBoard board, string target, string hex,
        bool oldBootloader, Action<string> log, CancellationToken cancel)
    {
        string port = target;
        if (board.Flash == FlashMethod.Avr109)
        {
            // The 32u4 bootloader is reached with a 1200-baud touch and usually comes up on
            // a new port.
            log($"Resetting {board.Name} into its bootloader (1200-baud touch)...");
            if (await Task.Run(() => TouchReset(target, log), cancel) is { } bootPort) port = bootPort;
        }

        string avrdude = FindAvrdude()!;
        string? conf = ConfFor(avrdude);
        string allArgs = string.Join(' ', AvrdudeArgs(board, port, hex, oldBootloader, conf).Select(Quote));
        log($"avrdude {allArgs}");
        var output = new StringBuilder();
        int flashed = await Run(avrdude, allArgs, s => { output.AppendLine(s); log(s); }, cancel);
        log(flashed == 0 ? "Flashed."
            : $"avrdude failed (exit {flashed}). {AvrdudeAdvice(output.ToString(), board, oldBootloader, port)}");
        return flashed == 0;
    }

    /// <summary>
    /// Suggests what to change, from avrdude's own complaints: "can't open device" /
    /// "Access is denied" and the like point at a busy port, while "not in sync" means the
    /// controller did not answer - on boards with an old bootloader, often the wrong setting
    /// of the Old bootloader box.
    /// </summary>
    public static string AvrdudeAdvice(string output, AddDeviceBoard board, bool oldBootloader, string port)
    {
        if (output.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || output.Contains("can't open device", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Device or resource busy", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            return PortSafety.BusyMessage(port);
        if (output.Contains("not in sync", StringComparison.OrdinalIgnoreCase)
            || output.Contains("stk500_recv", StringComparison.OrdinalIgnoreCase)
            || output.Contains("stk500_getsync", StringComparison.OrdinalIgnoreCase))
        {
            if (!board.HasOldBootloader)
                return "The controller did not answer. Check the port is this controller and try again.";
            return oldBootloader
                ? "The controller did not answer. Try again with 'Use old bootloader' unticked, and check the port is this controller."
                : "The controller did not answer. Try again with 'Use old bootloader' ticked.";
        }
        return "See the avrdude lines above.";
    }

    // Runs a tool, passing each non-empty line of its output and errors to the log.
    // Returns its exit code, or -1 when cancelled (the tool is then killed).
    private static async Task<int> Run(string exe, string args, Action<string> log, CancellationToken cancel)
    {
        var info = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = new Process { StartInfo = info };
        p.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) log(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            await p.WaitForExitAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            log("Cancelled.");
            return -1;
        }
        return p.ExitCode;
    }
}
