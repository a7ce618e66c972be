using System.IO.Pipes;
using System.Text;
using InstrumentStudio.Core;

namespace InstrumentStudio.Desktop.Views;

/// <summary>
/// The Studio's end of the pipe a panel opened through Sim Link asks for its own connection on:
/// each request line is answered with the simulator host and port the Studio connects to.
/// </summary>
public static class StudioPanelPipe
{
    public const string PipeName = "veltevik-studio-panel";
    private static CancellationTokenSource? _stop;

    public static void StartServer()
    {
        if (_stop != null) return;
        var stop = _stop = new CancellationTokenSource();
        _ = Task.Run(() => Serve(stop.Token));
    }

    public static void StopServer()
    {
        _stop?.Cancel();
        _stop = null;
    }

    private static async Task Serve(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                await using var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                while (await reader.ReadLineAsync(token) is not null)
                    await writer.WriteLineAsync(SimulatorHost.Effective + ":" + SimulatorHost.EffectivePort);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(50, CancellationToken.None);
            }
        }
    }
}
