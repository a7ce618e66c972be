namespace InstrumentStudio.Core;

/// <summary>
/// Which window a launch opens with (see <see cref="StartupArgs"/>).
/// </summary>
public enum StartupMode
{
    Default,
    Panels,
    Studio,
    Tray,
}
