/*
 * Times one Demo Flight session against a fixed 15-minute cap for tiers at or below Basic. Start
 * stores a UTC start time only for limited tiers, Elapsed, Remaining and HasExpired all read it,
 * and Stop clears it. The optional utcNow arguments let callers pass a fixed clock.
 */
namespace InstrumentStudio.Core.App;

/// <summary>
/// Tracks Basic-tier Demo Flight session length. Free tier is limited to
/// <see cref="FreeLimit"/> minutes per session; paid tiers are unlimited.
/// </summary>
public sealed class DemoFlightSession
{
    public static readonly TimeSpan FreeLimit = TimeSpan.FromMinutes(15);
    public const string EndedTitle = "Demo Flight session ended";
    public const string EndedMessage =
        "Your Basic Demo Flight session is over (15 minutes).\n\n" +
        "Activate a Builder or Publisher license for unlimited Demo Flight, " +
        "or turn Demo Flight on again later for another session.";

    private DateTime? _startedUtc;

    /// <summary>
    /// Depends on the enum's ordering: every value not above Basic counts as limited.
    /// </summary>
    public static bool IsLimited(StudioTier tier) => tier <= StudioTier.Basic;

    public void Start(StudioTier tier, DateTime? utcNow = null)
    {
        if (!IsLimited(tier))
        {
            // Starting with an unlimited tier also clears any running timer.
            _startedUtc = null;
            return;
        }

        _startedUtc = utcNow ?? DateTime.UtcNow;
    }

    public void Stop()
    {
        _startedUtc = null;
    }

    public TimeSpan Elapsed(DateTime? utcNow = null)
    {
        if (_startedUtc is null)
            return TimeSpan.Zero;

        var now = utcNow ?? DateTime.UtcNow;
        return now - _startedUtc.Value;
    }

    public TimeSpan Remaining(StudioTier tier, DateTime? utcNow = null)
    {
        if (!IsLimited(tier) || _startedUtc is null)
            return TimeSpan.MaxValue;

        var remaining = FreeLimit - Elapsed(utcNow);
        // Example: 20 minutes elapsed gives 15 − 20 = −5, which is clamped to zero.
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public bool HasExpired(StudioTier tier, DateTime? utcNow = null)
    {
        if (!IsLimited(tier) || _startedUtc is null)
            return false;

        return Elapsed(utcNow) >= FreeLimit;
    }
}
