/*
 * Places any date in a 28-day cycle by counting whole 28-day steps from a fixed anchor, and
 * converts cycles to and from a YYNN id (two-digit year, then order within that year) and date
 * text; Resolve turns override text, or today, into a cycle start.
 */
using System.Globalization;

namespace InstrumentStudio.Core.Aviation;

/// <summary>FAA 28-day cycle dates.</summary>
public static class FaaCycles
{
    public static readonly DateTime Anchor = new(2026, 10, 29);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static DateTime Start(DateTime date)
    {
        int index = (date.Date - Anchor).Days;
        // Math.Floor keeps dates before the anchor right: 32 days after gives step 1, while 1 day
        // before gives -1/28, floored to -1 rather than 0.
        return Anchor.AddDays(28 * (int)Math.Floor(index / 28.0));
    }

    public static string Id(DateTime date)
    {
        DateTime start = Start(date);
        int sequence = 1;
        // Counts earlier cycles that still begin in the same year, so the year's first cycle is
        // 01.
        for (DateTime cls = start.AddDays(-28); cls.Year == start.Year; cls = cls.AddDays(-28)) sequence++;
        return string.Create(Inv, $"{start.Year % 100:00}{sequence:00}");
    }

    public static string Iso(DateTime date) => Start(date).ToString("yyyy-MM-dd", Inv);
    public static string Stamp(DateTime date) => Start(date).ToString("dd_MMM_yyyy", Inv);

    public static DateTime? FromId(string id)
    {
        if (id.Length != 4 || !id.All(char.IsDigit)) return null;
        int year = 2000 + int.Parse(id[..2], Inv), sequence = int.Parse(id[2..], Inv);
        DateTime first = Start(new DateTime(year, 1, 1));
        // The cycle holding January 1 may have begun in December, so move to the next one.
        if (first.Year < year) first = first.AddDays(28);
        DateTime date = first.AddDays(28 * (sequence - 1));
        // Rejects sequence 00 and numbers past the year's last cycle.
        return sequence >= 1 && date.Year == year ? date : null;
    }

    public static DateTime Resolve(string overrideText, DateTime? today = null)
    {
        if (string.IsNullOrWhiteSpace(overrideText)) return Start(today ?? DateTime.UtcNow.Date);
        string text = overrideText.Trim();
        if (FromId(text) is DateTime byId) return byId;
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out DateTime date))
        {
            // A date that is not a cycle start is refused, not rounded.
            if (Start(date) != date.Date) throw new ArgumentException(text + " is not a 28-day cycle start (nearest " + Iso(date) + ").");
            return date.Date;
        }
        throw new ArgumentException("Cycle must be yyyy-mm-dd or YYNN: " + text);
    }
}
