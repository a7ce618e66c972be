using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace InstrumentStudio.Core.Debug;

/// <summary>
/// Opens instruments in Visual Studio Code, manages the bundled extension and
/// attaches its debugger through a vscode:// deep link to the port the plugin
/// is listening on. Everything here is pure process/argument logic; the UI only
/// picks the button.
/// </summary>
public static class VsCodeLauncher
{
    public const string AttachUri = "vscode://peldalor.veltevik-lua/attach?port=";
    public const string ExtensionId = "peldalor.veltevik-lua";
    public const string LuaExtensionId = "sumneko.lua";

    /// <summary>Finds the code CLI from PATH (what the user normally has) with
    /// well-known install locations as fallback, so official installers
    /// work without the user resolving PATH.</summary>
    public static string FindCode(Func<string, string> env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        bool win = OperatingSystem.IsWindows();
        var names = win
            ? new[] { "code.cmd" }
            : new[] { "code" };
        foreach (var dir in (env("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
            {
                try
                {
                    // A malformed PATH entry must not stop the search.
                    var p = Path.Combine(dir.Trim().Trim('"'), name);
                    if (File.Exists(p)) return p;
                }
                catch (ArgumentException) { }
            }

        var known = new List<string>();
        if (win)
        {
            var la = env("LOCALAPPDATA");
            foreach (var pf in new[] { la != null ? Path.Combine(la, "Programs") : null,
                                       env("ProgramFiles"), env("ProgramFiles(x86)") })
                if (!string.IsNullOrEmpty(pf))
                    known.Add(Path.Combine(pf, "Microsoft VS Code", "bin", "code.cmd"));
        }
        else
        {
            known.Add("/usr/bin/code");
            known.Add("/usr/local/bin/code");
            known.Add("/snap/bin/code");
            known.Add("/Applications/Visual Studio Code.app/Contents/Resources/app/bin/code");
        }
        return known.FirstOrDefault(File.Exists);
    }

    static ProcessStartInfo Info(string code, string[] args)
    {
        var psi = new ProcessStartInfo(code) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Starts code and returns without waiting for it.</summary>
    static void Run(string code, params string[] args)
    {
        using var p = Process.Start(Info(code, args));
    }

    /// <summary>Runs code with captured output, killing it after timeoutMs so a
    /// VS Code that does not answer cannot hang the caller.</summary>
    static async Task<(int Code, string Output)> RunAndWait(string code, int timeoutMs, params string[] args)
    {
        var psi = Info(code, args);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + code);
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        var done = p.WaitForExitAsync();
        if (await Task.WhenAny(done, Task.Delay(timeoutMs)) != done)
        {
            try { p.Kill(true); } catch { }
            throw new TimeoutException("VS Code did not answer in time (" + string.Join(" ", args) + ").");
        }
        return (p.ExitCode, await stdout + await stderr);
    }

    /// <summary>Returns the installed Studio extension version, or null when absent.
    /// Parsing is split out so the empty-listing case is testable offline.</summary>
    public static Version ParseInstalledVersion(string listing)
    {
        foreach (var raw in listing.Split('\n'))
        {
            var line = raw.Trim();
            int at = line.IndexOf('@');
            if (at <= 0) continue;
            var id = line.Substring(0, at);
            if (!id.Equals(ExtensionId, StringComparison.OrdinalIgnoreCase)) continue;
            return Version.TryParse(line.Substring(at + 1), out var v) ? v : new Version(0, 0);
        }
        return null;
    }

    /// <summary>Extension ids (lower case, without version) from a --list-extensions listing.</summary>
    public static HashSet<string> ParseExtensions(string listing)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in listing.Split('\n'))
        {
            var id = raw.Trim();
            int at = id.IndexOf('@');
            if (at > 0) id = id.Substring(0, at);
            if (id.Length > 0 && id.Contains('.') && !id.Contains(' '))
                ids.Add(id.ToLowerInvariant());
        }
        return ids;
    }

    /// <summary>Installed extension ids, or null when VS Code could not be asked.</summary>
    public static async Task<HashSet<string>> InstalledExtensionsAsync(string code)
    {
        try
        {
            var r = await RunAndWait(code, 60_000, "--list-extensions", "--show-versions");
            return r.Code == 0 ? ParseExtensions(r.Output) : null;
        }
        catch { return null; }
    }

    /// <summary>Installs an extension by its marketplace id; returns null on success,
    /// otherwise VS Code's output.</summary>
    public static async Task<string> InstallByIdAsync(string code, string id)
    {
        var r = await RunAndWait(code, 180_000, "--install-extension", id);
        return r.Code == 0 ? null : r.Output.Trim();
    }

    public static void OpenFolder(string code, string folder) => Run(code, folder);

    /// <summary>Opens the instrument folder, with logic.lua when it exists.</summary>
    public static void OpenInstrument(string code, string folder)
    {
        WriteCurrent(folder, null);
        var logic = Path.Combine(folder, "logic.lua");
        if (File.Exists(logic))
        {
            Run(code, folder, logic);
            return;
        }
        Run(code, folder);
    }

    /// <summary>File telling the extension which instrument folder is open in the Studio.</summary>
    public static string CurrentPath =>
        Path.Combine(Path.GetTempPath(), "veltevik-vscode-current.json");

    public static void WriteCurrent(string folder, string path = null)
    {
        try
        {
            File.WriteAllText(path ?? CurrentPath,
                JsonSerializer.Serialize(new { folder = Path.GetFullPath(folder),
                                               stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                               pluginPid = Environment.ProcessId }));
        }
        catch { }
    }

    public static async Task<Version> InstalledVersionAsync(string code)
        => ParseInstalledVersion((await RunAndWait(code, 60_000, "--list-extensions", "--show-versions")).Output);

    /// <summary>The newest veltevik-lua vsix in the vscode folder next to the app.</summary>
    public static (string Path, Version Version)? BundledVsix(string dir = null)
    {
        dir ??= Path.Combine(AppContext.BaseDirectory, "vscode");
        if (!Directory.Exists(dir)) return null;
        (string Path, Version Version)? best = null;
        foreach (var f in Directory.GetFiles(dir, "veltevik-lua*.vsix"))
        {
            var v = VsixVersion(f);
            if (v != null && (best == null || v > best.Value.Version)) best = (f, v);
        }
        return best;
    }

    /// <summary>Reads the extension version out of the vsix package itself.</summary>
    public static Version VsixVersion(string vsix)
    {
        try
        {
            using var zip = ZipFile.OpenRead(vsix);
            var entry = zip.GetEntry("extension/package.json");
            if (entry == null) return null;
            using var stream = entry.Open();
            using var doc = JsonDocument.Parse(stream);
            return Version.TryParse(doc.RootElement.GetProperty("version").GetString(), out var v) ? v : null;
        }
        catch { return null; }
    }

    /// <summary>Handoff file the Studio writes to ask the extension to reload
    /// after an update.</summary>
    public static string ReloadRequestPath =>
        Path.Combine(Path.GetTempPath(), "veltevik-vscode-reload.json");

    public static void RequestReload(Version version)
    {
        try
        {
            File.WriteAllText(ReloadRequestPath,
                JsonSerializer.Serialize(new { toVersion = version.ToString(3),
                                               stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
        }
        catch { }
    }

    /// <summary>Wording for the message shown after updating the extension.</summary>
    public static string RestartNotice(Version from, Version to)
        => $"Updated the Studio extension from {from} to {to}. Restart VS Code to use the updated extension " +
           "(or run Developer: Reload Window in each VS Code window). Extension 0.3.3 and later reload on their own after future updates.";

    /// <summary>Installs a vsix already on disk. Force-reinstalls so the same
    /// version number with changed content still updates.</summary>
    public static async Task<string> InstallAsync(string code, string vsix)
    {
        var r = await RunAndWait(code, 180_000, "--install-extension", vsix, "--force");
        return r.Code == 0 ? null : r.Output.Trim();
    }

    /// <summary>Opens the folder, waits for VS Code to start, then sends the
    /// attach deep link repeatedly until the plugin reports attached or the
    /// timeout passes.</summary>
    public static async Task<bool> OpenAndAttachAsync(string code, string folder, int port,
        Func<bool> attached, int timeoutMs = 45_000)
    {
        WriteHandoff(folder, port);
        try
        {
            Run(code, folder);
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Give a starting VS Code time before the first attempt.
            await Task.Delay(1500);
            while (DateTime.UtcNow < deadline)
            {
                if (attached()) return true;
                Run(code, "--open-url", "--", AttachUri + port);
                // Poll for up to ~5s per attempt before sending the link again.
                for (int i = 0; i < 20 && DateTime.UtcNow < deadline; i++)
                {
                    if (attached()) return true;
                    await Task.Delay(250);
                }
            }
            return attached();
        }
        finally { ClearHandoff(); }
    }

    /// <summary>Handoff file with the port and folder to attach to, present while
    /// an attach is in progress.</summary>
    public static string HandoffPath =>
        Path.Combine(Path.GetTempPath(), "veltevik-studio-attach.json");

    public static void WriteHandoff(string folder, int port)
    {
        var json = JsonSerializer.Serialize(new
        {
            port,
            folder = Path.GetFullPath(folder),
            pluginPid = Environment.ProcessId,
            stamp = DateTime.UtcNow.ToString("o")
        });
        File.WriteAllText(HandoffPath, json);
    }

    public static void ClearHandoff() { try { File.Delete(HandoffPath); } catch { } }
}
