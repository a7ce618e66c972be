namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The pairing window's band in the stacking order, relative to the panel
/// instruments. Pure window policy.
/// </summary>
public static class PairWindowLayer
{
    /// <summary>
    /// Whether the pairing window is shown AT ALL. A silent reconnect (the agent
    /// restarting on its own) must not put a dialog on top of a live panel.
    /// </summary>
    public static bool ShowsWindow(bool silentReconnect) => !silentReconnect;

    /// <summary>
    /// Whether showing it may activate it: exactly when it is shown.
    /// </summary>
    public static bool TakesFocus(bool silentReconnect) => ShowsWindow(silentReconnect);

    /// <summary>
    /// The always-on-top flag each open panel window should have while the
    /// pairing window is shown, one per input flag. The caller applies each
    /// differing flag; the shown window itself is left untouched.
    /// </summary>
    public static bool[] Yield(IReadOnlyList<bool> panelTopmost)
    {
        var lowered = new bool[panelTopmost.Count];
        for (var i = 0; i < lowered.Length; i++)
            lowered[i] = panelTopmost[i];
        return lowered;
    }

    /// <summary>
    /// Whether a shown pairing window comes out above every panel instrument:
    /// only when it is topmost and no panel window is topmost while it is open.
    /// </summary>
    public static bool Above(bool pairingTopmost, bool panelTopmostWhileOpen) => pairingTopmost && !panelTopmostWhileOpen;
}
