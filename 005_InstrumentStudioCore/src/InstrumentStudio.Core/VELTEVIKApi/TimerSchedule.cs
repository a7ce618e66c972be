namespace InstrumentStudio.Core.VELTEVIKApi;

public static class TimerSchedule
{
    /// <summary>The next deadline after one firing at <paramref name="due"/>, evaluated at <paramref name="now"/>:
    /// one period after <paramref name="due"/>, or, if that is not after <paramref name="now"/>, one period
    /// after <paramref name="now"/>. A pump late by more than one period fires once and skips the missed
    /// ticks rather than bursting them back-to-back.</summary>
    public static DateTimeOffset Rearm(DateTimeOffset due, DateTimeOffset now, double periodMs)
    {
        var period = TimeSpan.FromMilliseconds(periodMs);
        var next = due + period;
        return next <= now ? now + period : next;
    }
}
