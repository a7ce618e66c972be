namespace InstrumentStudio.Core.Panel;

/// <summary>How the pop-out tips are shown: a quiet line each, or a card when a running sim has no pop-out yet.</summary>
public enum PopoutTipMode
{
    Compact,
    Prominent
}
