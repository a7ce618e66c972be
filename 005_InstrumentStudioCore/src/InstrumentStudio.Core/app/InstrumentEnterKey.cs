namespace InstrumentStudio.Core.App;

/// <summary>
/// What Enter does while My Instruments has focus, pure so it is tested without booting
/// a window (no Avalonia here, so the tests need not either).
/// </summary>
public enum EnterAction
{
    /// <summary>Nothing to do here: no instrument, or something focused eats the key.</summary>
    None,

    /// <summary>
    /// Enter left an instrument property or control box while the panel is running: keep
    /// the value and restart the instrument on it.
    /// </summary>
    CommitAndRestart,

    /// <summary>
    /// Enter left an instrument property or control box while the panel is loaded but not
    /// running: keep the value and start the instrument on it.
    /// </summary>
    CommitAndPreview,

    /// <summary>
    /// A panel is loaded and running: stop, then start the same instrument.
    /// </summary>
    Restart,
}

public static class InstrumentEnterKey
{
    /// <param name="inPropertyField">Focus is in an instrument property or control box.</param>
    /// <param name="multiline">Focus is in a multi-line text area, where Enter takes a newline.</param>
    /// <param name="activatesControl">Focus is on a button or a link, which eats Enter.</param>
    /// <param name="loaded">An instrument is open in the panel at all.</param>
    /// <param name="running">The panel is running.</param>
    public static EnterAction Decide(bool inPropertyField, bool multiline, bool activatesControl, bool loaded, bool running)
        => !loaded ? EnterAction.None
         : inPropertyField ? (running ? EnterAction.CommitAndRestart : EnterAction.CommitAndPreview)
         : multiline || activatesControl ? EnterAction.None
         : running ? EnterAction.Restart
         : EnterAction.None;
}
