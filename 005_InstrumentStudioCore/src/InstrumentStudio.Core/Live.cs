using System.Reflection;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core;

/// <summary>Process-wide live connections: the flight simulator, the on-disk navigation
/// database and the offline map cache. Gauges share one of each.</summary>
public static class Live
{
    public static AudioOut Audio { get; } = new();
    public static SimConnectLink Sim { get; } = new();
    public static NavStore Nav { get; } = new();
    public static TileCache Tiles { get; } = new();
    public static HardwareBus Hardware { get; } = new();
    public static FiBus Fi { get; } = new();
    public static ExtHub Ext { get; } = new();
    public static VideoBus Video { get; } = new();
    public static SceneBus Scenes { get; } = new();
    public static JoystickBus Joysticks { get; } = new();
    public static NiceBus Nice { get; } = new();

    static Live()
    {
        // OpenAL and SQLite go by a different file name on each platform, so the
        // requested name is mapped to that platform's library before loading.
        NativeLibrary.SetDllImportResolver(typeof(Live).Assembly, (name, _, _) =>
        {
            var file = name switch
            {
                "OpenAL32" when OperatingSystem.IsWindows() => "OpenAL32",
                "OpenAL32" when OperatingSystem.IsMacOS() => "libopenal.dylib",
                "OpenAL32" => "libopenal.so.1",
                "sqlite3" when OperatingSystem.IsWindows() => "sqlite3",
                "sqlite3" when OperatingSystem.IsMacOS() => "libsqlite3.dylib",
                "sqlite3" => "libsqlite3.so.0",
                _ => "",
            };
            return !string.IsNullOrEmpty(file) && NativeLibrary.TryLoad(file, out var handle) ? handle : 0;
        });
    }

    /// <summary>Drives every connection one step. Called from the engine's worker loop.</summary>
    public static void Pump()
    {
        Sim.TryPump();
        Hardware.Pump();
        Fi.Pump();
        Ext.Pump();
        Video.Pump();
        Joysticks.Pump();
        Nice.Pump();
    }
}
