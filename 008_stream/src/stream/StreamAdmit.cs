using System.Net.Sockets;

namespace Veltevik.Stream;

/// <summary>
/// Decides what to do with a viewer's connection request, and whether its socket still
/// has a peer on the other end.
/// </summary>
public static class StreamAdmit
{
  /// <summary>The outcome of a connection request.</summary>
  public enum Decision
  {
    /// <summary>The viewer is gone before we read its request. Writing a deny into its closed socket is wasted work.</summary>
    Drop,
    /// <summary>The wrong key.</summary>
    Deny,
    /// <summary>Right key, but another session still owns the stream.</summary>
    Busy,
    /// <summary>The viewer is admitted.</summary>
    Ok,
  }

  /// <summary>
  /// Whether this socket no longer has a real peer: a null socket, one that is not
  /// connected, or one that polls readable with nothing to read (the peer hung up).
  /// A socket that throws while being asked is treated as closed.
  /// </summary>
  public static bool PeerClosed(Socket? socket)
  {
    if (socket is null) return true;
    try
    {
      if (!socket.Connected) return true;
      return socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0;
    }
    catch (SocketException) { return true; }
    catch (ObjectDisposedException) { return true; }
  }

  /// <summary>
  /// Key first, then closure, then busy.
  /// </summary>
  public static Decision Choose(bool approved, bool peerClosed, bool sessionOwned)
  {
    if (!approved) return Decision.Deny;
    if (peerClosed) return Decision.Drop;
    if (sessionOwned) return Decision.Busy;
    return Decision.Ok;
  }
}
