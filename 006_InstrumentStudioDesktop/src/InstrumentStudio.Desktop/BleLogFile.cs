using System;
using System.IO;
using InstrumentStudio.Core;

namespace InstrumentStudio.Desktop;

/// <summary>
/// Studio-wide BLE log. One line per <see cref="BleLog"/> fact, opened and
/// closed per line so no process holds the file open. Past about 1 MB the file
/// is rolled once to a ".1" copy.
/// </summary>
internal static class BleLogFile
{
    private static readonly object Gate = new();

    public static string PathOf() => Path.Combine(
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Logs", "SimulationInstruments")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SimulationInstruments", "logs"),
        "studio-ble.log");

    public static void Append(string line)
    {
        try
        {
            lock (Gate)
            {
                var path = PathOf();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
                    File.Move(path, path + ".1", overwrite: true);   // one roll — never an unbounded file
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
        }
        catch { /* a log must never throw into its caller */ }
    }
}
