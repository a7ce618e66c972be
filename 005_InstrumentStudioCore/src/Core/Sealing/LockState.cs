namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// A catalog listing's padlock: none for anything that is not a protected package,
/// otherwise whether this computer holds a licence for it (see <see cref="SealedAccess"/>).
/// </summary>
public enum LockState
{
    None,
    Locked,
    Unlocked,
}
