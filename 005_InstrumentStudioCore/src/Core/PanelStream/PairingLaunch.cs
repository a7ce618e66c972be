namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// The toolbar button that starts a pairing: shown for the whole time the host is listening, and for the short
/// moment between it committing and the viewer dialog taking its place, since a command issued in that gap fails
/// with the host still stopped.
/// </summary>
public sealed class PairingLaunch
{
    /// <summary>Whether the host is currently accepting, as reported by its own state event.</summary>
    public bool Listening { get; private set; }

    /// <summary>Open lifts the button before anything is known, and the viewer's own open is a short gap the button
    /// should not flicker across; so the button tracks the dialog rather than a guess about its response.</summary>
    public bool DialogOpen { get; private set; }

    /// <summary>Distinguishes a dialog's response from a later run's, so a fast open then close does not carry one
    /// run's cancel into the next. Advanced on every open.</summary>
    public int Attempt { get; private set; }

    /// <summary>
    /// Whether a dialog's answer still applies to the run it raised: the attempt must match and the dialog must
    /// still be open.
    /// </summary>
    public bool IsCurrent(int attempt) => attempt == Attempt && DialogOpen;

    public int Opens { get; private set; }
    public int Stops { get; private set; }

    public bool ShowsStop => Listening || DialogOpen;

    /// <returns>False when a dialog is already open, so a second press cannot stack two of them over one host.</returns>
    public bool TryOpen()
    {
        if (DialogOpen)
        {
            return false;
        }
        DialogOpen = true;
        Attempt++;
        Opens++;
        return true;
    }

    public void MarkListening(bool listening) => Listening = listening;
    public void DismissWhileRunning() => DialogOpen = false;

    /// <summary>A host dying on its own must drop the button straight away, with no toolbar event to carry it.</summary>
    public void NoteHostEnded() => Listening = false;

    public void Stop()
    {
        if (Listening || DialogOpen)
        {
            Stops++;
        }
        Listening = false;
        DialogOpen = false;
    }
}
