using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using PanelDoc = InstrumentStudio.Core.Panel.PanelDocument;

namespace Veltevik.Stream;

/// <summary>
/// Reads the --stream launch arguments and starts the stream host for the given panel
/// document.
/// </summary>
public static class StreamLaunch
{
  /// <summary>
  /// The host this process started from its launch arguments, or null when none was started.
  /// </summary>
  public static PanelStreamHost? Started { get; private set; }

  /// <summary>
  /// Reads the launch arguments. Returns false when they do not ask for a stream;
  /// otherwise true, with the started host in Started, or a message in
  /// <paramref name="error"/>.
  /// </summary>
  public static bool Consume(List<string> args, out string? error)
  {
    error = null;
    int i = args.IndexOf("--stream");
    if (i < 0) return false;
    string? path = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
      ? args[i + 1] : null;
    string? token = Flag("--stream-token");
    int port = 9740, width = 1920, height = 1080;
    string? portArg = Flag("--stream-port");
    if (portArg is not null && !int.TryParse(portArg, out port)) { error = "--stream-port is not a number."; return true; }
    string? widthArg = Flag("--stream-width");
    if (widthArg is not null && !int.TryParse(widthArg, out width)) { error = "--stream-width is not a number."; return true; }
    string? heightArg = Flag("--stream-height");
    if (heightArg is not null && !int.TryParse(heightArg, out height)) { error = "--stream-height is not a number."; return true; }
    if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(token))
    {
      error = "usage: --stream <panel.json> --stream-token <token> [--stream-port 9740] [--stream-width 1920] [--stream-height 1080]";
      return true;
    }

    // The stream arguments are spent here, so nothing started later from these arguments
    // tries to listen a second time.
    args.Remove("--stream");
    if (path is not null) args.Remove(path);
    RemovePair(args, "--stream-token");
    RemovePair(args, "--stream-port");
    RemovePair(args, "--stream-width");
    RemovePair(args, "--stream-height");

    PanelDoc doc;
    try { doc = PanelDocumentIO.Load(path); }
    catch (Exception ex) { error = "Could not load the panel: " + ex.Message; return true; }

    var host = new PanelStreamHost(doc, token, port, null, width, height,
      TabletStreamSize.For(TabletLayout.Active(doc)), null);
    string? err = host.TryStart();
    if (err is not null) { host.Dispose(); error = err; return true; }
    Started = host;
    Console.Error.WriteLine(
      $"VELTEVIK stream listening on {port}, {width}x{height} at 30 fps, encoder {host.EncoderName}.");
    return true;

    // A flag's value, or null when the flag is absent or has none.
    string? Flag(string name)
    {
      int j = args.IndexOf(name);
      return j < 0 || j + 1 >= args.Count ? null : args[j + 1];
    }
  }

  /// <summary>Removes the flag, the value that followed it, and nothing else.</summary>
  private static void RemovePair(List<string> args, string name)
  {
    int j = args.IndexOf(name);
    if (j < 0) return;
    args.RemoveAt(j);
    if (j < args.Count) args.RemoveAt(j);
  }
}
