namespace InstrumentStudio.Core.App;

/// <summary>Right-click context menu over an Instrument tab. The editor of instruments (Configure, Context, Color by, align, distribute, z-order) only shows over empty canvas or the HOST overlay; over a bound program control the menu is suppressed so a cross-platform instrument run stays run-like, everywhere and on every OS. Pure policy (the Avalonia host binds it to the canvas context menu).</summary>
public static class RunWindowMenu
{
    /// <summary>Whether the instrument's editing context menu should open: true anywhere except over a bound control of a live instrument (the Instrument tab, set to the instrument's Program mode).</summary>
    public static bool Allowed(bool onInstrument, bool overControl)
    {
        return !onInstrument || !overControl;
    }
}
