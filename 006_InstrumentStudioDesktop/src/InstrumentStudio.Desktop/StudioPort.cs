using System.Net;
using System.Net.Sockets;
using InstrumentStudio.Core;

namespace InstrumentStudio.Desktop;

/// <summary>
/// The rules for Studio's own port (TCP 9740): which launches hold it, and when
/// it may be taken.
/// </summary>
internal static class StudioPort
{
    /// <summary>The tray only looks for a Studio; every window launch listens.</summary>
    public static bool ListenIn(StartupMode mode) => mode != StartupMode.Tray;

    /// <summary>Bind only when not bound already and no stream holds the port.</summary>
    public static bool ShouldBind(bool bound, bool streaming) => !bound && !streaming;

    /// <summary>A started listener on the port, or null with the reason.</summary>
    public static TcpListener? TryListen(int port, out string? why)
    {
        var listener = new TcpListener(IPAddress.Any, port) { ExclusiveAddressUse = true };
        try
        {
            listener.Start();
            why = null;
            return listener;
        }
        catch (SocketException ex)
        {
            why = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? "in use" : ex.Message;
            return null;
        }
    }
}
