namespace InstrumentStudio.Core.PanelStream;

/// <summary>What the stream host answers a tablet that asks to pair, whether a returning viewer may
/// resume without a code, and whether an approval admits the hello. Every answer refuses unless it is plain
/// that the viewer already proved itself.</summary>
public static class PairPrompt
{
    /// <summary>The asking viewer is the one this host paired, or the one it was told to let resume.</summary>
    public static bool SameViewer(string? viewerId, string? pairedViewer, string? resumeToken)
    {
        if (string.IsNullOrEmpty(viewerId)) return false;
        return string.Equals(viewerId, pairedViewer, StringComparison.Ordinal)
            || string.Equals(viewerId, resumeToken, StringComparison.Ordinal);
    }

    /// <summary>The reply word to a pairing request: a viewer already streaming is busy, the same viewer
    /// coming back resumes, anyone else is shown a code.</summary>
    public static string RequestReply(bool viewerLive, bool sameViewer, bool resume)
    {
        if (viewerLive) return "busy";
        if (sameViewer && resume) return "resume";
        return "code";
    }

    /// <summary>A resume hello is let in only for the viewer the host was told to resume, from the address
    /// it was told, and never for a second viewer once one has paired.</summary>
    public static bool ResumeHello(string? token, string? pairedViewer, string? resumeToken, bool samePeer)
    {
        if (!samePeer || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(resumeToken)) return false;
        if (!StreamPairing.TokenMatches(resumeToken, token)) return false;
        return string.IsNullOrEmpty(pairedViewer) || string.Equals(pairedViewer, token, StringComparison.Ordinal);
    }

    /// <summary>Null admits a hello that proved the token or the code; a refused prompt or any other kind is
    /// denied.</summary>
    public static string? Admit(string kind, bool refused)
    {
        if (refused) return "denied";
        return kind is "code" or "token" ? null : "denied";
    }
}
