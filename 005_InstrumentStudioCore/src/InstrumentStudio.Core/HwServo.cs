namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// RC-servo math for the Hardware Bus's <c>SRV</c> verb (Arduino <c>Servo.h</c> +
/// the <c>simVars.interp</c> bake in veltevik-plugin <c>SimHardware.cpp</c>).
/// Standard hobby servos take a pulse every 20 ms: 1000 µs ≈ full "one wing", 2000 µs
/// the other, 1500 µs mid. 50 Hz is cadence only (Arduino mutes at 20 Hz); the pulse
/// width is the command.
/// </summary>
public static class HwServo
{
    /// <summary>One frame = one pulse (cadence; pulse width is the command).</summary>
    public const double Hz = 50.0;
    public const double DefaultMinUs = 1000.0;
    public const double DefaultMaxUs = 2000.0;
    /// <summary>Sane bounds (WindowsServo* constants) — also the plugin's clamp.</summary>
    public const double LimitMinUs = 400.0;
    public const double LimitMaxUs = 2600.0;

    /// <summary>Envelope clamped to the sane bounds (either ends may be inverted; order kept).</summary>
    public static (double MinUs, double MaxUs) Range(double minUs, double maxUs)
        => (Math.Clamp(minUs, LimitMinUs, LimitMaxUs), Math.Clamp(maxUs, LimitMinUs, LimitMaxUs));

    /// <summary>Position ratio 0..1 → µs, AwayFromZero rounding like the plugin's bake.</summary>
    public static int PulseUs(double position, double minUs = DefaultMinUs, double maxUs = DefaultMaxUs)
    {
        var (lo, hi) = Range(minUs, maxUs);
        double r = double.IsNaN(position) ? 0.5 : Math.Clamp(position, 0.0, 1.0);
        return (int)Math.Round(lo + (hi - lo) * r, MidpointRounding.AwayFromZero);
    }

    /// <summary>The wire command, invariant culture.</summary>
    public static string Line(string gpio, double position, double minUs = DefaultMinUs, double maxUs = DefaultMaxUs)
        => "SRV " + gpio + " "
         + PulseUs(position, minUs, maxUs).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
