using System.Net;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// A tablet's pairing offer as read off the line: who it is, the name it shows, where it
/// called from, whether it resumes a session, and the screen it reported.
/// </summary>
public sealed record TrayPairRequest(string ViewerId, string Name, IPAddress? Peer,
    bool Resume = false, TabletScreenReport? Screen = null);
